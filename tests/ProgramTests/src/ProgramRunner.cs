using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Text.RegularExpressions;
using System.Threading;

namespace OnlineSzamla.ProgramTests
{
    /// <summary>
    /// Starts a built program as a user would: its own copy of the program folder with the ini
    /// beside the exe (and the flavour's marker exe), a working folder, LANG=hu_HU.UTF-8 and no
    /// arguments; reads its output until a line appears, then stops it.
    /// </summary>
    public sealed class ProgramRunner : IDisposable
    {
        public string ProgramDirectory { get; }
        public string WorkDirectory { get; }

        /// <param name="project">the part's folder and exe name, e.g. "OnlineSzamla.Konzol.V2/OnlineSzamlaKonzolV2"</param>
        /// <param name="flavour">KerRend, TH_Szamla or Ber_Szamla</param>
        public ProgramRunner(string project, string database, string flavour = "KerRend")
        {
            string root = Path.Combine(Path.GetTempPath(), "oszt_" + Guid.NewGuid().ToString("N"));
            ProgramDirectory = Path.Combine(root, "bin");
            WorkDirectory = Path.Combine(root, "work");
            Directory.CreateDirectory(WorkDirectory);
            string built = Path.Combine(TestDatabase.RepoRoot, Path.GetDirectoryName(project), "bin", Configuration, "net48");
            CopyDirectory(built, ProgramDirectory);
            exePath = Path.Combine(ProgramDirectory, Path.GetFileName(project) + ".exe");
            if (flavour != "KerRend") File.WriteAllText(Path.Combine(ProgramDirectory, flavour.ToLower() + ".exe"), "");
            File.WriteAllText(Path.Combine(ProgramDirectory, flavour + ".ini"),
                $"[DataBase]\nHost={TestDatabase.Host}\nPort={TestDatabase.Port}\nDatabase={database}\nUser={TestDatabase.User}\nPassword={TestDatabase.Password}\n");
        }

        private readonly string exePath;

        /// <summary>Points the program's InfoCenter connection string (in its exe.config) at another central database.</summary>
        public void SetCentral(string connectionString)
        {
            string config = exePath + ".config";
            File.WriteAllText(config, Regex.Replace(File.ReadAllText(config), "connectionString=\"[^\"]*\"",
                $"connectionString=\"{SecurityElement.Escape(connectionString)}\""));
        }

        private static string Configuration =>
            new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;

        /// <summary>
        /// Runs the program until a line containing <paramref name="untilLine"/> has been printed
        /// (or <paramref name="until"/> holds, or the program ends, or the timeout passes), stops it
        /// and returns everything it printed.
        /// </summary>
        public string RunUntil(string untilLine, int timeoutSeconds = 60, bool display = false, Func<bool> until = null)
        {
            var psi = new ProcessStartInfo(display ? "xvfb-run" : "mono", (display ? "-a mono " : "") + $"\"{exePath}\"")
            {
                WorkingDirectory = WorkDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            psi.EnvironmentVariables["LANG"] = "hu_HU.UTF-8";
            var lines = new List<string>();
            var found = new ManualResetEventSlim();
            using (var process = new Process { StartInfo = psi })
            {
                DataReceivedEventHandler onLine = (s, e) =>
                {
                    if (e.Data == null) return;
                    lock (lines) lines.Add(e.Data);
                    if (e.Data.Contains(untilLine)) found.Set();
                };
                process.OutputDataReceived += onLine;
                process.ErrorDataReceived += onLine;
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                var deadline = DateTime.Now.AddSeconds(timeoutSeconds);
                while (!found.Wait(200) && !process.HasExited && !(until?.Invoke() ?? false) && DateTime.Now < deadline) { }
                if (!process.HasExited) Stop(process);
                process.WaitForExit();
            }
            lock (lines) return string.Join("\n", lines);
        }

        private static void Stop(Process process)
        {
            // xvfb-run's children (Xvfb, mono) go first.
            Process.Start("pkill", $"-TERM -P {process.Id}")?.WaitForExit();
            try { process.Kill(); } catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Clicks at (x, y) in the running program's window named <paramref name="window"/>, on the
        /// display xvfb-run gave it (read from the program's environment); false while it has none.
        /// </summary>
        public bool Click(string window, int x, int y)
        {
            var pgrep = Process.Start(new ProcessStartInfo("pgrep", $"-f -n \"^mono {exePath}\"") { UseShellExecute = false, RedirectStandardOutput = true });
            string pid = pgrep.StandardOutput.ReadToEnd().Trim();
            if (pid == "") return false;
            var xdotool = new ProcessStartInfo("xdotool", $"search --sync --name \"{window}\" mousemove --window %1 {x} {y} click 1") { UseShellExecute = false };
            foreach (string variable in File.ReadAllText($"/proc/{pid}/environ").Split('\0'))
                if (variable.StartsWith("DISPLAY=") || variable.StartsWith("XAUTHORITY="))
                    xdotool.EnvironmentVariables[variable.Split('=')[0]] = variable.Substring(variable.IndexOf('=') + 1);
            var click = Process.Start(xdotool);
            click.WaitForExit();
            return click.ExitCode == 0;
        }

        public string[] XmlWorkFiles(string pattern) =>
            Directory.Exists(Path.Combine(WorkDirectory, "XmlWork"))
                ? Directory.GetFiles(Path.Combine(WorkDirectory, "XmlWork"), pattern, SearchOption.AllDirectories)
                : new string[0];

        private static void CopyDirectory(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        }

        public void Dispose()
        {
            try { Directory.Delete(Path.GetDirectoryName(WorkDirectory), true); } catch (IOException) { }
        }
    }
}
