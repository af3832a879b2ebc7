using System;
using System.IO;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StpToolkit.Tests
{
    // Drives StpFileConverter's own static methods in-process, as Main does before its progress loop.
    static class Converter
    {
        /// <summary>
        /// The class and its statics are found by name, so renaming any of them breaks these tests
        /// only at run time.
        /// </summary>
        static readonly Type T = typeof(StpToXml.Waveform).Assembly.GetType("StpToXml.StpFileConverter");

        public static object Call(string name, params object[] args)
        {
            return T.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static).Invoke(null, args);
        }

        public static object Get(string field)
        {
            // Only non-public static fields are looked up; any other field makes GetField return
            // null and this line throw.
            return T.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        public static void Load(params string[] args)
        {
            // InitVariables runs first so that options from an earlier test do not carry over. The
            // state is static and shared, which is why tests run one at a time.
            Call("InitVariables");
            Call("LoadArguments", (object)args);
        }

        // Runs the action with the console captured; returns what it printed.
        public static string Printed(Action action)
        {
            TextWriter old = Console.Out;
            StringWriter sw = new StringWriter();
            Console.SetOut(sw);
            try
            {
                action();
            }
            finally
            {
                // Restored in finally so that a failing action does not leave later tests writing
                // into this buffer.
                Console.SetOut(old);
            }
            return sw.ToString();
        }

        // Converts one file as Main does; returns the output file's path and what the run printed.
        public static string Run(out string console, params string[] args)
        {
            string output = null;
            console = Printed(() =>
            {
                Load(args);
                // Read after LoadArguments, which derives the output path from the options.
                output = (string)Get("OutputFile");
                Call("ProcessingThread", Get("InputStpFile"), output);
            });
            return output;
        }

        public static string Run(params string[] args)
        {
            string console;
            return Run(out console, args);
        }
    }
}
