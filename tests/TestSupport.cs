using System;
using System.IO;
using Xunit;

// The stand-ins read $SECURITY_STUBS_HOME and the programs share static state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    static class TestSupport
    {
        /// <summary>Points the stand-ins at a new empty state folder and returns it.</summary>
        public static string FreshStubsHome()
        {
            string dir = Path.Combine(Path.GetTempPath(), "stubs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("SECURITY_STUBS_HOME", dir);
            return dir;
        }

        /// <summary>Runs a program's entry point in this process and returns what it printed.</summary>
        public static string RunMain(Type program, params string[] args)
        {
            TextWriter old = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                program.GetMethod("Main", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                    .Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(old);
            }
            return output.ToString();
        }
    }
}
