/*
 * Reads commands line by line from the named file or from standard input and runs each one on a
 * single Host. Errors from bad input are printed with a leading "! " and the run goes on; at end
 * of input the plug-in is unloaded.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DynamicPressure.Example
{
    /// <summary>Runs the host's commands from the file named on the command line, or from standard input.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            TextReader input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
            Host host = new Host();
            string line;
            while ((line = input.ReadLine()) != null)
            {
                // Only the exception types that bad commands produce are caught, so any other
                // exception ends the program.
                try
                {
                    host.Run(line);
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidOperationException || e is IndexOutOfRangeException || e is KeyNotFoundException || e is OverflowException)
                {
                    Console.WriteLine("! " + line.Trim() + ": " + e.Message);
                }
            }
            // Unloads the plug-in once all input is read, which closes any open recording.
            host.Stop();
            return 0;
        }
    }
}
