// Stand-in for the .NET Framework's regasm tool (a host tool; there is no COM here). Takes
// "/codebase <assembly>" or "/unregister <assembly>", loads the assembly and, as registering it
// for COM does, calls every public static method marked [ComRegisterFunction] (or
// [ComUnregisterFunction]) on its COM-visible classes with that class's Type.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

static class Regasm
{
    static void Main(string[] args)
    {
        Type marker = args.Contains("/unregister") ? typeof(ComUnregisterFunctionAttribute) : typeof(ComRegisterFunctionAttribute);
        Assembly assembly = Assembly.LoadFrom(args.Last(arg => arg != "/codebase" && arg != "/unregister").Trim('"'));
        foreach (Type type in assembly.GetExportedTypes().Where(type => type.IsClass && ComVisible(type)))
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Static).Where(method => method.IsDefined(marker)))
            {
                method.Invoke(null, new object[] { type });
                Console.WriteLine((marker == typeof(ComRegisterFunctionAttribute) ? "Registered " : "Unregistered ") + type.FullName);
            }
    }

    // Mono does not implement Marshal.IsTypeVisibleFromCom: a public class is visible unless its
    // own ComVisible attribute, or else its assembly's, says false.
    static bool ComVisible(Type type)
    {
        ComVisibleAttribute visible = type.GetCustomAttribute<ComVisibleAttribute>() ?? type.Assembly.GetCustomAttribute<ComVisibleAttribute>();
        return visible == null || visible.Value;
    }
}
