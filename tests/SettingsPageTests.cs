/*
 * Drives the settings menu through host commands, such as opening the 效果 tab, clicking rows and
 * typing in the colour panel and hex editor. It then checks the shown windows and rows and the
 * values saved to the .cfg. A click is expected to save at once and refresh every row, so one
 * click can change what other rows show.
 */
using System.Linq;
using System.Text.RegularExpressions;
using CellMenu;
using TMPro;
using Xunit;

namespace EmissiveFX.Tests
{
    public class SettingsPageTests
    {
        /// <summary>
        /// Regex.Escape makes brackets in parts such as '] scan: ' match literally, and the result
        /// counts non-overlapping occurrences.
        /// </summary>
        private static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

        [Fact]
        public void TheTabButtonShowsTheEffectWindowWithItsRows()
        {
            using var game = new Game();
            game.Run("menu");
            Assert.Contains("[settings] 呼吸 page added", game.Log);
            Assert.Equal(new[] { "window 常规 visible", "window 效果 hidden" }, game.Show("window"));

            game.Run("click 效果");
            string show = game.Run("show");
            Assert.Contains("window 常规 hidden", show);
            Assert.Contains("window 效果 visible", show);
            foreach (string row in new[] { "弹轨（独立） | ", "弹轨特效 | 关", "弹轨颜色 > | 紫（默认）  #B478FF", "弹轨颜色代码 | #B478FF",
                "总开关 | 开", "关闭扫描 | 关", "效果尝试扫描 | 开", "手动确认扫描 | 关", "常亮 | 开", "呼吸 | 关", "低血量警示 | 关" })
                Assert.Contains("row " + row + "\n", show.Replace("\r", ""));

            // the tab's label is put back each frame
            var tab = UnityEngine.Object.FindObjectsOfType(Il2CppInterop.Runtime.Il2CppType.Of<CM_Item>()).OfType<CM_Item>()
                .Select(i => i.GetComponentInChildren<TextMeshPro>(true)).First(t => t != null && t.text == "效果");
            // A wait of 0.02 s is enough for the overwritten label to come back.
            tab.text = "Settings";
            game.Run("wait 0.02");
            Assert.Equal("效果", tab.text);
        }

        [Fact]
        public void ToggleAndEffectRowsWriteTheSettingsAndRefreshEveryRow()
        {
            using var game = new Game();
            game.Run("wait 1", "menu", "click 效果", "click 呼吸");
            // Choosing 呼吸 saves Breathing and turns the 常亮 row off, so the effect rows act as one
            // choice.
            Assert.Equal("Breathing", game.Setting("Switches", "Effect"));
            string rows = string.Join("\n", game.Show("row"));
            Assert.Contains("row 呼吸 | 开", rows);
            Assert.Contains("row 常亮 | 关", rows);
            float before = game.Gear("Rifle/Body")[2];
            game.Run("wait 0.5");
            // The body's blue channel must change within 0.5 s, so the new effect applies without
            // a reload.
            Assert.NotEqual(before, game.Gear("Rifle/Body")[2]);

            // Turning the tracer on by click must be enough for the next shot to draw one trail.
            game.Run("click 弹轨特效");
            Assert.Equal("true", game.Setting("Trajectory", "Enabled"));
            game.Run("wait 0.2", "fire");
            Assert.Single(game.Show("trail"));

            // Turning scanning off also shows 效果尝试扫描 as off, and a second click restores Test
            // rather than Confirmed.
            game.Run("click 关闭扫描");
            Assert.Equal("Off", game.Setting("Performance", "ScanMode"));
            Assert.Contains("row 效果尝试扫描 | 关", game.Show("row"));
            game.Run("click 关闭扫描");
            Assert.Equal("Test", game.Setting("Performance", "ScanMode"));
        }

        [Fact]
        public void ManualConfirmRunsOneScanUnderConfirmedAndSwitchesBackOff()
        {
            using var game = new Game();
            game.Run("wait 0.5", "menu", "click 效果");
            // Scans are counted before the click; the click must add exactly one, leave ScanMode
            // at Confirmed and set the row back to 关.
            int scans = Count(game.Log, "] scan: ");
            game.Run("click 手动确认扫描");
            Assert.Equal("Confirmed", game.Setting("Performance", "ScanMode"));
            Assert.Equal(scans + 1, Count(game.Log, "] scan: "));
            Assert.Contains("row 手动确认扫描 | 关", game.Show("row"));
        }

        [Fact]
        public void TheColourPanelOpensPicksClosesAndMovesWithTheArrowKeys()
        {
            using var game = new Game();
            game.Run("menu", "click 效果", "click 弹轨颜色 >");
            string show = game.Run("show");
            Assert.Contains("window 弹轨颜色 visible", show);
            // The panel lists 15 colour rows after its visible marker, and the current colour is
            // tagged in the default row.
            Assert.Equal(15, show.Split("window 弹轨颜色 visible")[1].Split('\n').Count(l => l.StartsWith("row ")));
            Assert.Contains("row 紫（默认）   #B478FF  （当前） | ", show);

            // Right and Up move the open panel to X 1430 and Y -200.
            game.Run("key RightArrow UpArrow");
            Assert.Equal("1430", game.Setting("Trajectory", "ColorPanelX"));
            Assert.Equal("-200", game.Setting("Trajectory", "ColorPanelY"));

            game.Run("click 青");
            Assert.Equal("#40FFE0", game.Setting("Trajectory", "Color"));
            show = game.Run("show");
            Assert.Contains("window 弹轨颜色 hidden", show);
            Assert.Contains("row 弹轨颜色 > | 青  #40FFE0", show);
            Assert.Contains("row 弹轨颜色代码 | #40FFE0", show);
            // With the panel closed, LeftArrow leaves X unchanged.
            game.Run("key LeftArrow");
            Assert.Equal("1430", game.Setting("Trajectory", "ColorPanelX"));

            // The row toggles the panel: one click opens it and the next closes it.
            game.Run("click 弹轨颜色 >");
            Assert.Contains("window 弹轨颜色 visible", game.Show("window"));
            game.Run("click 弹轨颜色 >");
            Assert.Contains("window 弹轨颜色 hidden", game.Show("window"));
        }

        [Fact]
        public void HexEditingCommitsSixDigitsOnlyAndEscCancels()
        {
            using var game = new Game();
            game.Run("menu", "click 效果", "click 弹轨颜色代码");
            Assert.Contains("[hex] editing start, base=#B478FF", game.Log);
            // Six backspaces clear B478FF, the keys type 12E0A8, and Return commits the six
            // digits.
            game.Run("key Backspace Backspace Backspace Backspace Backspace Backspace Alpha1 Alpha2 E Alpha0 A Alpha8 Alpha9 Return");
            Assert.Equal("#12E0A8", game.Setting("Trajectory", "Color"));

            // Two backspaces drop A8, and a keypad key and a letter key type 3F.
            game.Run("wait 0.1", "click 弹轨颜色代码", "key Backspace Backspace Keypad3 F Return");
            Assert.Equal("#12E03F", game.Setting("Trajectory", "Color"));

            // One backspace leaves five digits, so Return keeps the saved colour.
            game.Run("wait 0.1", "click 弹轨颜色代码", "key Backspace Return");
            Assert.Equal("#12E03F", game.Setting("Trajectory", "Color"));
            // Escape discards 12E0CC even though it has six digits.
            game.Run("wait 0.1", "click 弹轨颜色代码", "key Backspace Backspace C C Escape");
            Assert.Equal("#12E03F", game.Setting("Trajectory", "Color"));
            Assert.Contains("row 弹轨颜色代码 | #12E03F", game.Show("row"));
        }
    }
}
