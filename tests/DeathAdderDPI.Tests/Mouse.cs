using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace DeathAdderDPI.Tests
{
    /// <summary>A mouse file of the test's own for the stand-in (stubs/hidstub.c), made from stubs/mouse.txt.</summary>
    sealed class Mouse
    {
        static readonly string OutputFolder = AppDomain.CurrentDomain.BaseDirectory;

        public readonly string FileName = Path.GetTempFileName();

        /// <param name="edit">Changes each line of the sample mouse; null leaves a line out.</param>
        public Mouse(Func<string, string> edit = null)
        {
            File.WriteAllLines(FileName, File.ReadAllLines(Path.Combine(OutputFolder, "mouse.txt"))
                .Select(edit ?? (line => line)).Where(line => line != null));
        }

        /// <summary>The sample mouse less its lines that contain the text.</summary>
        public static Mouse Without(string text)
        {
            return new Mouse(line => line.Contains(text) ? null : line);
        }

        public string Dpi { get { return File.ReadAllLines(FileName).Single(line => line.StartsWith("dpi ")); } }

        /// <summary>Runs DeathAdderDPI.exe under Mono as a user would, with this mouse plugged in.</summary>
        public (int Code, string Output, string Error) Run(params string[] args)
        {
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(OutputFolder, "DeathAdderDPI.exe") + "\" " + string.Join(" ", args))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(OutputFolder, "libhid.so");
            start.EnvironmentVariables["DEATHADDER_MOUSE"] = FileName;
            using (Process process = Process.Start(start))
            {
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output, error.Result);
            }
        }
    }
}
