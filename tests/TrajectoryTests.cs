/*
 * Checks the tracer line drawn on a shot: its endpoints, colour, width, fade and removal, which
 * weapons draw it, and how config values and hotkeys change it. Most tests turn tracers on in the
 * config before load, wait 0.2 s, fire and read the single trail line from the host's show output.
 */
using System.IO;
using Xunit;

namespace EmissiveFX.Tests
{
    public class TrajectoryTests
    {
        private const string On = "[Trajectory]\nEnabled = true\n";
        /// <summary>
        /// Expected start and end points: from the muzzle at 0.3, 1.4, 1.1 or from the camera at 0,
        /// 1.6, 0, both ending at z 29.5.
        /// </summary>
        private const string FromMuzzle = "trail 0.300,1.400,1.100 -> 0.300,1.400,29.500 ";
        private const string FromCamera = "trail 0.000,1.600,0.000 -> 0.000,1.600,29.500 ";

        [Fact]
        public void AShotDrawsALineFromTheMuzzleToTheWall()
        {
            using var game = new Game(On);
            game.Run("wait 0.2", "fire");
            // The colour is the default #B478FF as fractions: 180/255 = 0.706, 120/255 = 0.471 and
            // 255/255 = 1.
            Assert.Equal(new[] { FromMuzzle + "color 0.706 0.471 1.000 1.000 width 0.020 0.007" }, game.Show("trail"));
        }

        [Fact]
        public void TheLineFadesOverItsLifetimeAndIsThenRemoved()
        {
            using var game = new Game(On);
            game.Run("wait 0.2", "fire", "wait 0.75");
            string trail = Assert.Single(game.Show("trail"));
            // Alpha, the fourth colour number, is about half after 0.75 s, and one more second
            // removes the line.
            Assert.InRange(Game.Numbers(trail.Split(" color ")[1].Split(" width")[0])[3], 0.48f, 0.52f);
            game.Run("wait 1");
            Assert.Empty(game.Show("trail"));
        }

        [Fact]
        public void WithTracersOffAShotDrawsNothingButTheTestKeyDrawsFromTheCamera()
        {
            using var game = new Game();
            game.Run("wait 0.2", "fire");
            Assert.Empty(game.Show("trail"));
            game.Run("key F8");
            Assert.Contains("[trajectory] TEST KEY F8 -> trail spawned", game.Log);
            Assert.StartsWith(FromCamera, Assert.Single(game.Show("trail")));
        }

        [Fact]
        public void OnlyGunsDrawAndANewGunIsNotTakenForAShot()
        {
            using var game = new Game(On);
            // The wait of 2 s lets the rifle's trail expire, so the check sees only the melee
            // shot, which draws nothing.
            game.Run("wait 0.2", "fire", "wait 2", "wield melee", "wait 0.2", "fire");
            Assert.Empty(game.Show("trail"));
            // Wielding a new gun on its own must not count as a shot.
            game.Run("wield special", "wait 0.1");
            Assert.Empty(game.Show("trail"));
            game.Run("fire");
            // the Shotgun has no muzzle flash: the line starts at the gun itself
            Assert.StartsWith("trail 0.300,1.400,0.500 -> 0.300,1.400,29.500 ", Assert.Single(game.Show("trail")));
        }

        /// <summary>
        /// MaxDistanceMeters caps the end at 10 m past the muzzle: z 1.1 + 10 = 11.1. An unparsable
        /// colour still draws, using 0.700 0.470 1.000, which is close to but not exactly the
        /// #B478FF fractions.
        /// </summary>
        [Theory]
        [InlineData("MaxDistanceMeters = 10", "trail 0.300,1.400,1.100 -> 0.300,1.400,11.100 color 0.706 0.471 1.000")]
        [InlineData("Color = zzz", FromMuzzle + "color 0.700 0.470 1.000 1.000")]
        public void SettingsShapeTheLine(string setting, string expected)
        {
            using var game = new Game(On + setting + "\n");
            game.Run("wait 0.2", "fire");
            Assert.StartsWith(expected, Assert.Single(game.Show("trail")));
        }

        [Fact]
        public void TheCycleKeyStepsToTheNextPresetAndSavesIt()
        {
            using var game = new Game(On + "CycleColorKey = F9\n");
            game.Run("key F9");
            // F9 steps from #B478FF to #8C4BFF and saves it; 140/255 = 0.549 and 75/255 = 0.294.
            Assert.Contains("[trajectory] color -> #8C4BFF", game.Log);
            Assert.Contains("Color = #8C4BFF", game.Cfg);
            game.Run("wait 0.2", "fire");
            Assert.StartsWith(FromMuzzle + "color 0.549 0.294 1.000", Assert.Single(game.Show("trail")));
        }

        [Fact]
        public void TheReloadKeyReadsTheColourFromTheFileOnDisk()
        {
            using var game = new Game(On + "ReloadColorKey = F10\n");
            // The file is changed on disk while the plug-in runs, and F10 rereads it, giving
            // 64/255 = 0.251 and 224/255 = 0.878.
            File.WriteAllText(game.CfgPath, game.Cfg.Replace("Color = #B478FF", "Color = #40FFE0"));
            game.Run("key F10");
            Assert.Contains("[trajectory] reloaded color -> #40FFE0", game.Log);
            game.Run("wait 0.2", "fire");
            Assert.StartsWith(FromMuzzle + "color 0.251 1.000 0.878", Assert.Single(game.Show("trail")));
        }

        [Fact]
        public void TheSelfTestDrawsOneLineAfterItsDelay()
        {
            using var game = new Game("[Trajectory]\nSelfTestAfterSeconds = 1\n");
            // The self-test fires between 0.9 s and 1.5 s even without Enabled = true, and draws
            // from the camera like the F8 test key.
            game.Run("wait 0.9");
            Assert.Empty(game.Show("trail"));
            game.Run("wait 0.6");
            Assert.Contains("[trajectory] selftest firing", game.Log);
            Assert.StartsWith(FromCamera, Assert.Single(game.Show("trail")));
        }

        [Fact]
        public void LogDebugLogsTheFireSignals()
        {
            using var game = new Game(On + "LogDebug = true\n");
            game.Run("wait 0.2", "fire");
            // With LogDebug on, a shot must log a line containing fired=True.
            Assert.Contains("fired=True", game.Log);
        }
    }
}
