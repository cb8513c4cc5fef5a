/*
 * Each Play owns a temporary folder, made the process's current directory, and a Host started
 * there, so relative paths such as the BepInEx config land inside it. Run captures everything
 * printed while its commands run, and Dispose stops the host and removes the folder.
 */
using System;
using System.IO;
using DynamicPressure.Example;
using Xunit;

// The stand-ins keep static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DynamicPressure.Tests
{
    /// <summary>Runs host commands in a fresh game folder and returns what was printed.</summary>
    internal sealed class Play : IDisposable
    {
        public Play()
        {
            Folder = Path.Combine(Path.GetTempPath(), "dp-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            // The host resolves its files against the current directory, which is why tests must
            // not run in parallel.
            Directory.SetCurrentDirectory(Folder);
            Host = new Host();
        }

        public string Folder { get; }
        public Host Host { get; }
        public string ConfigFile { get { return Path.Combine(Folder, "BepInEx", "config", "com.branedor.sulfur.dynamicpressure.cfg"); } }

        public string Run(params string[] lines)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                foreach (string line in lines) Host.Run(line);
            }
            finally
            {
                // Restoring the writer in finally means a throwing command does not leave later
                // output captured.
                Console.SetOut(console);
            }
            return output.ToString();
        }

        public void Dispose()
        {
            Run();
            Host.Stop();
            // Leaving the folder first lets it be deleted; a failed delete is ignored and leaves
            // the folder behind.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
