using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Example;
using Xunit;

// The host, the settings page and the Harmony patch are process-wide: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EmissiveFX.Tests
{
    // One example host in a fresh game folder, with the plug-in loaded; its output is kept.
    public sealed class Game : IDisposable
    {
        private readonly StringWriter _out = new StringWriter();
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "emissivefx-" + Guid.NewGuid().ToString("N"));
        private readonly GameHost _host;

        // `config` is written to the .cfg before the plug-in loads, as a user edits it.
        public Game(string config = null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CfgPath));
            if (config != null) File.WriteAllText(CfgPath, config);
            _host = new GameHost(_dir, _out);
        }

        public string CfgPath => Path.Combine(_dir, "BepInEx", "config", "gtfoskin.emissivefx.cfg");
        public string Cfg => File.ReadAllText(CfgPath);
        public string Log => _out.ToString();

        // A setting's value as the .cfg on disk has it.
        public string Setting(string section, string key)
        {
            string block = Cfg.Split("[" + section + "]")[1].Split("\n[")[0];
            return block.Split('\n').Select(l => l.Trim()).Single(l => l.StartsWith(key + " = ")).Substring(key.Length + 3);
        }

        // Runs the commands and gives back what they printed.
        public string Run(params string[] commands)
        {
            int start = _out.GetStringBuilder().Length;
            foreach (string c in commands) _host.Execute(c);
            return _out.ToString().Substring(start);
        }

        public string[] Show(string kind) => Run("show").Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.StartsWith(kind + " ")).ToArray();

        // The colour a gear part shows now, e.g. Gear("Rifle/Stock").
        public float[] Gear(string part) => Numbers(Show("gear").Single(l => l.StartsWith("gear " + part + " ")).Substring(6 + part.Length));

        public static float[] Numbers(string text) =>
            text.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();

        public static void Near(float[] expected, float[] actual, float tolerance = 0.002f)
        {
            Assert.Equal(expected.Length, actual.Length);
            for (int i = 0; i < expected.Length; i++)
                Assert.True(Math.Abs(expected[i] - actual[i]) <= tolerance, $"[{i}] expected {string.Join(" ", expected)} got {string.Join(" ", actual)}");
        }

        public void Dispose()
        {
            _host.Dispose();
            BepInEx.Logging.Logger.Output = Console.Out;
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }
    }
}
