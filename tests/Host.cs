// Runs the example host as a player does: a fresh process per run, the commands on its standard
// input, and what it printed back.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Portaler.Tests
{
    internal static class Host
    {
        /// <summary>A new, empty data folder for one test.</summary>
        public static string NewData()
        {
            string dir = Path.Combine(Path.GetTempPath(), "portaler-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string Run(string data, string commands, params string[] args)
        {
            var info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                WorkingDirectory = AppContext.BaseDirectory,
            };
            foreach (string a in new[] { Path.Combine(AppContext.BaseDirectory, "example.dll"), "--data", data }) info.ArgumentList.Add(a);
            foreach (string a in args) info.ArgumentList.Add(a);
            using Process p = Process.Start(info);
            p.StandardInput.Write(commands.Replace("; ", "\n") + "\nquit\n");
            p.StandardInput.Close();
            var err = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd();
            if (!p.WaitForExit(120000)) { p.Kill(); throw new TimeoutException(output); }
            return output + err.Result;
        }

        /// <summary>The server's data file beside the world's save file.</summary>
        public static string DataFile(string data) => Path.Combine(data, "worlds", "World.portaler.txt");

        /// <summary>What the host printed after each command that starts with the given text, in order.</summary>
        public static string[] After(string output, string command) =>
            output.Split("\n> ").Where(s => s.StartsWith(command)).ToArray();

        /// <summary>Each text is found in the screen, each after the one before.</summary>
        public static void InOrder(string screen, params string[] texts)
        {
            int at = -1;
            foreach (string t in texts)
            {
                int next = screen.IndexOf(t, at + 1);
                Assert.True(next > at, "\"" + t + "\" not after the text before it in:\n" + screen);
                at = next;
            }
        }

        /// <summary>Sets one entry of the plugin's config file, as a player edits it.</summary>
        public static void Setting(string data, string key, string value)
        {
            string path = Path.Combine(data, "BepInEx", "config", "lanvario.Portaler.cfg");
            string[] lines = File.Exists(path) ? File.ReadAllLines(path) : new string[0];
            int i = Array.FindIndex(lines, l => l.StartsWith(key + " ="));
            if (i < 0) throw new ArgumentException("no setting " + key);
            lines[i] = key + " = " + value;
            File.WriteAllLines(path, lines);
        }
    }
}
