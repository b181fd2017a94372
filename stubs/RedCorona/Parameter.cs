// Stand-in for the RedCorona library's message parameters, as the server's ReadMessage uses them.
using System.Text;

namespace RedCorona
{
    public class Parameter
    {
        public byte[] content;
        public byte Type;

        public Parameter(byte[] content, byte type)
        {
            this.content = content;
            Type = type;
        }
    }

    public static class ByteBuilder
    {
        public static string FormatParameter(Parameter p)
        {
            return Encoding.UTF8.GetString(p.content);
        }
    }
}
