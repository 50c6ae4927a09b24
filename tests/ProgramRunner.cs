using System;
using System.Diagnostics;
using System.IO;

namespace Tests
{
    /// <summary>
    /// Runs a built program as its users do, under mono, with its own HOME so that the per-user
    /// registry and certificate store are the test's own.
    /// </summary>
    internal static class ProgramRunner
    {
        /// <summary>The checkout's root folder, the one that holds Pilot.sln.</summary>
        public static string RepoRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Pilot.sln")))
                dir = dir.Parent;
            return dir.FullName;
        }

        public static string NewHome()
        {
            var home = Path.Combine(Path.GetTempPath(), "pilot-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "classes"));
            return home;
        }

        public static string Run(string home, string exeName, params string[] args)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exeName);
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            info.EnvironmentVariables["HOME"] = home;
            using (var process = Process.Start(info))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output.Replace("\r", "");
            }
        }
    }
}
