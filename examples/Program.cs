using System;
using System.Linq;
using System.Reflection;

namespace Examples
{
    /// <summary>
    /// Plays the host (a COM client, an installer, another program) for the libraries that
    /// nothing in the repo calls: <c>./run Examples COMMAND [ARGS...]</c>. Each part's commands
    /// are the public static methods of <see cref="Commands"/> in that part's file.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            MethodInfo command = args.Length == 0 ? null : typeof(Commands).GetMethod(args[0],
                BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
            if (command == null)
            {
                Console.WriteLine("usage: Examples COMMAND [ARGS...]; commands:");
                foreach (MethodInfo m in typeof(Commands).GetMethods(BindingFlags.Public | BindingFlags.Static).OrderBy(m => m.Name))
                    Console.WriteLine("  " + m.Name);
                return 2;
            }
            return (int)command.Invoke(null, new object[] { args.Skip(1).ToArray() });
        }
    }

    public static partial class Commands
    {
    }
}
