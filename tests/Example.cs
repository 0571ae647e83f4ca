using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ScrollCounter.Tests
{
    /// <summary>Runs the start, as its user does, on a scenario in a working folder of its own.</summary>
    sealed class Example
    {
        public readonly string Folder = Directory.CreateTempSubdirectory("scrollcounter").FullName;
        public string Output { get; private set; }
        /// <summary>The config file's "key = value" lines.</summary>
        public string[] Settings => Regex.Matches(Config, @"^\w+ = .*$", RegexOptions.Multiline).Select(m => m.Value).ToArray();
        public string Config => File.ReadAllText(Path.Combine(Folder, "BepInEx", "config", "SpellBrigade.ScrollCounter.cfg"));

        public Example Run(string scenario)
        {
            File.WriteAllText(Path.Combine(Folder, "test.scenario"), scenario);
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = Folder, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ScrollCounter.Example.dll"));
            start.ArgumentList.Add("test.scenario");
            using var p = Process.Start(start);
            var error = p.StandardError.ReadToEndAsync();
            Output = p.StandardOutput.ReadToEnd() + error.Result;
            p.WaitForExit();
            return this;
        }

        public static Example Play(string scenario) => new Example().Run(scenario);

        /// <summary>Each counter line as "time text", or "time hidden text" while it is hidden.</summary>
        public string[] Counts => Regex.Matches(Output, @"\[\s*([\d.]+)\] cycle \d+: (shown|hidden) ""([^""]*)""")
            .Select(m => m.Groups[1].Value + (m.Groups[2].Value == "hidden" ? " hidden " : " ") + m.Groups[3].Value).ToArray();
    }
}
