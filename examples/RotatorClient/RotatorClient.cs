// An astronomy program's part, and no more: creates the driver, then for each line typed on
// standard input calls the driver member it names ("MoveAbsolute 90", "Position", "Reverse true",
// "Action Home """) and prints "> " and the result, or "! " and the exception's message.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

static class RotatorClient
{
    static void Main()
    {
        var rotator = new ASCOM.PyxisUniversal.Rotator();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] words = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Cast<Match>()
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();
            if (words.Length == 0)
                continue;
            try
            {
                Console.WriteLine("> " + Call(rotator, words[0], words.Skip(1).ToArray()));
            }
            catch (Exception ex)
            {
                Console.WriteLine("! " + (ex is TargetInvocationException ? ex.InnerException : ex).Message);
            }
        }
    }

    static object Call(object target, string member, string[] args)
    {
        PropertyInfo property = target.GetType().GetProperty(member);
        if (property != null && args.Length == 0)
            return property.GetValue(target);
        if (property != null)
        {
            property.SetValue(target, Convert.ChangeType(args[0], property.PropertyType, CultureInfo.InvariantCulture));
            return "done";
        }
        MethodInfo method = target.GetType().GetMethods().First(m => m.Name == member && m.GetParameters().Length == args.Length);
        object result = method.Invoke(target, method.GetParameters()
            .Select((parameter, i) => Convert.ChangeType(args[i], parameter.ParameterType, CultureInfo.InvariantCulture)).ToArray());
        return method.ReturnType == typeof(void) ? "done" : result;
    }
}
