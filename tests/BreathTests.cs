/*
 * Checks each glow effect by running the example host and comparing the colours of the wielded
 * rifle's parts with the same formula recomputed here from Time.time. Each test writes a config
 * before load, moves time forward with host commands, reads part colours through Game.Gear as RGBA
 * arrays and compares them within Game.Near's tolerance. The file also covers freezing the effect
 * when scanning is off, the master switch, exclusions changed during play and the renderer
 * filters.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace EmissiveFX.Tests
{
    public class BreathTests
    {
        /// <summary>
        /// The rifle's base RGBA, which parts that do not glow keep unchanged.
        /// </summary>
        private static readonly float[] RifleBase = { 0f, 0.8f, 1f, 1f };
        /// <summary>
        /// Factor bounds, cycle length in seconds and exponent for the expected formulas; the tests
        /// rely on these matching what the plug-in uses when [Breathing] is left unset.
        /// </summary>
        private const float Min = 0.3f, Max = 0.98f, Period = 3.2f, Curve = 1.6f;

        /// <summary>
        /// Multiplies RGB by gain and keeps alpha; for example, RifleBase at gain 0.98 gives 0,
        /// 0.784, 0.98, 1.
        /// </summary>
        private static float[] Scaled(float[] c, float gain) => new[] { c[0] * gain, c[1] * gain, c[2] * gain, c[3] };

        /// <summary>
        /// Curved wave in 0..1: a raised cosine over one Period, raised to Curve. At t = 1 the
        /// phase is 0.3125, the cosine is -0.383, s = 0.691 and 0.691^1.6 ≈ 0.554, so the breathing
        /// gain is 0.3 + 0.68 · 0.554 ≈ 0.677.
        /// </summary>
        private static float Breath(float t)
        {
            double s = 0.5 - 0.5 * Math.Cos(2 * Math.PI * ((t % Period) / Period));
            return (float)Math.Pow(s, Curve);
        }

        [Fact]
        public void DefaultRunLightsTheWieldedRifleSolidAtMaxFactor()
        {
            using var game = new Game();
            game.Run("wait 1");
            // Solid holds the fixed Max factor on every glowing part: 0.8 · 0.98 = 0.784 and 1 ·
            // 0.98 = 0.98.
            foreach (string part in new[] { "Stock", "Body", "Barrel" })
                Game.Near(new[] { 0f, 0.784f, 0.98f, 1f }, game.Gear("Rifle/" + part));
            // The sight keeps its base colour because it glows only with RequireEmissiveMap =
            // false, as the filter theory below shows.
            Game.Near(RifleBase, game.Gear("Rifle/Sight"));
            Assert.Contains("] scan: ", game.Log);
            // The scan picks Z as the axis and finds three targets: stock, body and barrel, but
            // not the sight.
            Assert.Contains("along axis = Z (extent 0.7000) for 3 target(s)", game.Log);
        }

        [Fact]
        public void BreathingGivesTheCurvedSineBetweenMinAndMaxFactor()
        {
            using var game = new Game("[Switches]\nEffect = Breathing\n");
            game.Run("wait 1");
            float gain = Min + (Max - Min) * Breath(Time.time);
            Game.Near(Scaled(RifleBase, gain), game.Gear("Rifle/Body"));
        }

        [Fact]
        public void AntiPhaseDrivesEachPartWithTheWaveOrItsMirror()
        {
            using var game = new Game("[Switches]\nEffect = AntiPhase\n");
            game.Run("wait 1");
            // A part may follow either the wave or its mirror, so each part is only required to
            // match one of the two. The check uses the blue channel, which equals the gain because
            // base blue is 1.
            float w = Breath(Time.time);
            float[] gains = { Min + (Max - Min) * w, Min + (Max - Min) * (1f - w) };
            foreach (string part in new[] { "Stock", "Body", "Barrel" })
            {
                float b = game.Gear("Rifle/" + part)[2];
                Assert.Contains(gains, g => Math.Abs(g - b) < 0.002f);
            }
        }

        [Fact]
        public void SweepLightsThePartUnderTheBandAlongTheWeapon()
        {
            using var game = new Game("[Switches]\nEffect = Sweep\n");
            game.Run("wait 0.95");
            // Band position in 0..1 along the weapon. Near t = 0.95 it is about 0.4275, close to
            // the body's 0.4286, so the body is near Max. The stock is 0.4275 away, far beyond
            // 0.16, so it sits at Min, which gives the gap the last assert checks.
            float sweep = (Time.time * 0.45f) % 1f;
            // along: Stock 0, Body 0.3/0.7, Barrel 1 (the weapon's Z extent)
            foreach (var (part, along) in new[] { ("Stock", 0f), ("Body", 0.3f / 0.7f), ("Barrel", 1f) })
            {
                // Wrapped distance: adding 0.5, wrapping into 0..1 and subtracting 0.5 maps the
                // difference into -0.5..0.5, so a band that leaves the barrel end comes back at
                // the stock.
                float dist = Math.Abs(Mathf.Repeat(along - sweep + 0.5f, 1f) - 0.5f);
                // Light falls linearly from 1 at the band centre to 0 at a distance of 0.16, and
                // the next line squares it.
                float lit = Mathf.Clamp01(1f - dist / 0.16f);
                Game.Near(Scaled(RifleBase, Min + (Max - Min) * lit * lit), game.Gear("Rifle/" + part));
            }
            Assert.True(game.Gear("Rifle/Body")[2] > game.Gear("Rifle/Stock")[2] + 0.5f);
        }

        [Fact]
        public void HeatTintsTowardOrangeWithTheWave()
        {
            using var game = new Game("[Switches]\nEffect = Heat\n");
            game.Run("wait 1");
            // Heat uses the plain raised cosine, without the Curve exponent.
            float wave = (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * ((Time.time % Period) / Period)));
            // The hue moves from the base colour toward orange and goes at most 85% of the way, at
            // the wave's peak.
            Color hue = Color.Lerp(new Color(0f, 0.8f, 1f, 1f), new Color(1f, 0.72f, 0.32f), wave * 0.85f);
            // The top factor is raised by 15%, so at the peak the gain is 0.98 · 1.15 ≈ 1.127 and
            // channels can go above 1.
            float gain = Min + (Max * 1.15f - Min) * wave;
            Game.Near(new[] { hue.r * gain, hue.g * gain, hue.b * gain, 1f }, game.Gear("Rifle/Stock"));
        }

        [Fact]
        public void PlayerStateDrivesLowHealthAndHeartbeat()
        {
            using (var game = new Game("[Switches]\nEffect = LowHealth\n"))
            {
                game.Run("health 0.1", "wait 1.05");
                Assert.Contains("low health stage -> 0 (0 HP band)", game.Log);
                // Two beats per second: cycle runs through 0..1 every half second. The beat is a
                // Gaussian pulse, 1 at the start of a cycle and e^-1 ≈ 0.37 at 0.26, with a peak
                // gain of 0.98 · 1.55 ≈ 1.519.
                float cycle = (Time.time * 2f) % 1f;
                float beat = (float)Math.Exp(-Math.Pow(cycle / 0.26f, 2));
                Game.Near(Scaled(RifleBase, Min + (Max * 1.55f - Min) * beat), game.Gear("Rifle/Body"));
            }

            // Samples about 4 s (240 steps of 0.0167 s) and counts rising edges of the body's blue
            // channel across 0.64, the midpoint between Min and Max.
            int Beats(Game game)
            {
                int count = 0; bool high = false;
                for (int i = 0; i < 240; i++)
                {
                    game.Run("wait 0.0167");
                    bool now = game.Gear("Rifle/Body")[2] > (Min + Max) / 2f;
                    if (now && !high) count++;
                    high = now;
                }
                return count;
            }
            using (var game = new Game("[Switches]\nEffect = Heartbeat\n"))
            {
                int rested = Beats(game);
                // After tiredness is set and 0.6 s have passed, the beat count must be more than
                // double the rested count.
                game.Run("tired 1", "wait 0.6");
                int tired = Beats(game);
                Assert.InRange(rested, 2, 12);
                Assert.True(tired > 2 * rested, $"rested {rested} beats, tired {tired}");
            }
        }

        [Fact]
        public void ScanOffFreezesTheEffectAndDrivesOnlyTheWieldedItem()
        {
            using var game = new Game("[Performance]\nScanMode = Off\n");
            game.Run("wait 0.5");
            Assert.Contains("[scan] effect frozen at 'Solid'", game.Log);
            Assert.DoesNotContain("] scan: ", game.Log);
            // With scanning off, Solid stays on the wielded rifle and the unwielded shotgun keeps
            // its base colour.
            Game.Near(Scaled(RifleBase, Max), game.Gear("Rifle/Stock"));
            Game.Near(new[] { 1f, 0.3f, 0f, 1f }, game.Gear("Shotgun/Body"));

            // After switching weapons the rifle returns to base and the shotgun gets the Max
            // factor: 0.3 · 0.98 = 0.294.
            game.Run("wield special", "wait 0.5");
            Game.Near(RifleBase, game.Gear("Rifle/Stock"));
            Game.Near(new[] { 0.98f, 0.294f, 0f, 1f }, game.Gear("Shotgun/Body"));
        }

        [Fact]
        public void MasterSwitchOffGivesTheGearItsBaseColourBack()
        {
            using var game = new Game();
            game.Run("wait 0.5");
            Game.Near(Scaled(RifleBase, Max), game.Gear("Rifle/Stock"));
            // Toggling 总开关 on the 效果 page saves Enabled = false and gives both guns their base
            // colours back.
            game.Run("menu", "click 效果", "click 总开关", "wait 0.5");
            Assert.Contains("Enabled = false", game.Cfg);
            Game.Near(RifleBase, game.Gear("Rifle/Stock"));
            Game.Near(new[] { 1f, 0.3f, 0f, 1f }, game.Gear("Shotgun/Body"));
        }

        [Fact]
        public void ExclusionsChangedInPlayTakeEffectOnTheNextScan()
        {
            using var game = new Game();
            game.Run("wait 0.5", "menu", "click 效果");
            Game.Near(Scaled(RifleBase, Max), game.Gear("Rifle/Barrel"));
            // The value is set in memory, not in the file, and the manual confirm row runs the
            // rescan that applies it. Lowercase 'barrel' is expected to exclude Barrel while Body
            // keeps glowing.
            Plugin.CfgExcludeNames.Value = "barrel";
            game.Run("click 手动确认扫描", "wait 0.5");
            Game.Near(RifleBase, game.Gear("Rifle/Barrel"));
            Game.Near(new[] { 1f, 0.3f, 0f, 1f }, game.Gear("Shotgun/Barrel"));
            Game.Near(Scaled(RifleBase, Max), game.Gear("Rifle/Body"));
        }

        [Theory]
        [InlineData("ShaderFilter = Nothing", "Rifle/Stock", false)]
        [InlineData("RequireEmissiveMap = false", "Rifle/Sight", true)]
        [InlineData("ExcludeNames = barrel", "Rifle/Barrel", false)]
        public void FiltersChooseWhichRenderersGlow(string setting, string part, bool glows)
        {
            using var game = new Game("[Advanced]\n" + setting + "\n");
            game.Run("wait 0.5");
            Game.Near(glows ? Scaled(RifleBase, Max) : RifleBase, game.Gear(part));
            // ShaderFilter = Nothing leaves nothing glowing, so only the other two settings are
            // checked to keep the body at Max.
            if (!setting.StartsWith("ShaderFilter")) Game.Near(Scaled(RifleBase, Max), game.Gear("Rifle/Body"));
        }
    }
}
