// Does the installer's part: opens a session on the engine stand-in, sets each NAME=VALUE
// argument as a session property, then runs each other argument as the custom action of that name.
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Reflection;

namespace RequestSender
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Session session = Session.FromHandle((IntPtr)1, false);
            foreach (string arg in args)
            {
                int equals = arg.IndexOf('=');
                if (equals > 0)
                {
                    session[arg.Substring(0, equals)] = arg.Substring(equals + 1);
                    continue;
                }
                MethodInfo action = typeof(CustomActions).GetMethod(arg, BindingFlags.Public | BindingFlags.Static);
                if (action == null || !action.IsDefined(typeof(CustomActionAttribute), false))
                {
                    Console.Error.WriteLine("No custom action named " + arg);
                    return 1;
                }
                Console.WriteLine(arg + ": " + action.Invoke(null, new object[] { session }));
            }
            return 0;
        }
    }
}
