using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(MaxParallelThreads = 2)]

namespace UniversalIVAEditor.Tests
{
    /// <summary>
    /// Plays the game as a player would, through the host example: a fresh game root holding a copy
    /// of the repository's GameData, the commands on standard input, the printed output back.
    /// </summary>
    public sealed class HostSession
    {
        static readonly string Bin = Path.GetDirectoryName(new Uri(typeof(HostSession).Assembly.CodeBase).LocalPath);
        public static readonly string Repo = FindRepo();
        static readonly string Temp = Path.Combine(Path.GetTempPath(), "uiva-tests");
        public readonly string Root = Path.Combine(Temp, Process.GetCurrentProcess().Id.ToString(), Guid.NewGuid().ToString("N"));
        readonly string addons;

        public HostSession(string addons = "")
        {
            this.addons = addons;
            Copy(Path.Combine(Repo, "GameData"), Path.Combine(Root, "GameData"));
        }

        /// <summary>Removes the game roots of test runs whose process has ended.</summary>
        static HostSession()
        {
            if (!Directory.Exists(Temp)) return;
            foreach (string dir in Directory.GetDirectories(Temp))
            {
                try { if (int.TryParse(Path.GetFileName(dir), out int pid) && !Process.GetProcessById(pid).HasExited) continue; }
                catch (ArgumentException) { }
                Directory.Delete(dir, true);
            }
        }

        static string FindRepo()
        {
            string dir = Bin;
            while (!File.Exists(Path.Combine(dir, "UniversalIVAEditor.slnx"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        static void Copy(string from, string to)
        {
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string relative = file.Substring(from.Length + 1);
                if (relative.Split('/', '\\').Any(p => p == "UserPresets" || p == "PluginData")) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(to, relative)));
                File.Copy(file, Path.Combine(to, relative));
            }
        }

        /// <summary>The window printouts of the session's `show` commands, in order.</summary>
        public static string[] Shows(string output) => After(output, "show");

        /// <summary>What the session printed from each use of this command on, in order.</summary>
        public static string[] After(string output, string command) => output.Split(new[] { "> " + command }, StringSplitOptions.None).Skip(1).ToArray();

        /// <summary>Writes a file under the game root, e.g. a preset or a patched cfg.</summary>
        public void Write(string relative, string text)
        {
            string path = Path.Combine(Root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        public string Read(string relative) => File.ReadAllText(Path.Combine(Root, relative));

        /// <summary>Runs one host session with these command lines and returns all it printed.</summary>
        public string Run(params string[] lines)
        {
            string host = Path.Combine(Repo, "example/Host/bin", Path.GetFileName(Path.GetDirectoryName(Bin)), "net48/Host.exe");
            var info = new ProcessStartInfo("mono", "\"" + host + "\" --root \"" + Root + "\"" + (addons == "" ? "" : " --addons " + addons))
            { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            using (var process = Process.Start(info))
            {
                var error = process.StandardError.ReadToEndAsync();
                process.StandardInput.Write(string.Join("\n", lines) + "\nquit\n");
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(120000), "host did not finish");
                return output + error.Result;
            }
        }
    }
}
