/*
 * Loads the plug-in with no config and checks that it writes all five sections with their defaults
 * and logs that its patches and tracer are ready.
 */
using Xunit;

namespace EmissiveFX.Tests
{
    public class PluginLoadTests
    {
        [Fact]
        public void LoadWritesEverySectionWithDefaultsAndReadiesPatchAndTracer()
        {
            using var game = new Game();
            string cfg = game.Cfg;
            foreach (string section in new[] { "[Breathing]", "[Switches]", "[Advanced]", "[Performance]", "[Trajectory]" })
                Assert.Contains(section, cfg);
            Assert.Contains("Effect = Solid", cfg);
            // Trajectory Enabled must carry description lines, its type and a default of false.
            Assert.Matches(@"\[Trajectory\]\s*(##.*\s*)+# Setting type: Boolean\s*# Default value: false\s*Enabled = false", cfg);
            Assert.Contains("[Info   :EmissiveFX] harmony patches applied", game.Log);
            Assert.Contains("trajectory (tracer) ready - default OFF", game.Log);
        }
    }
}
