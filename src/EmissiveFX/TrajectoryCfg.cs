/*
 * Defines the trajectory settings as BepInEx config entries under one "Trajectory" section, and
 * turns the colour setting into a Unity Color. Bind must run once with a ConfigFile before any
 * entry is read, because every static field stays null until then. Other code reads the entries
 * directly and calls ParseColor when it needs the beam colour.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace EmissiveFX
{
    public static class TrajectoryCfg
    {
        public static ConfigEntry<bool>   Enabled;
        public static ConfigEntry<string> ColorHex;
        public static ConfigEntry<float>  Lifetime;
        public static ConfigEntry<float>  Width;
        public static ConfigEntry<float>  MaxDistance;
        public static ConfigEntry<float>  StartWidthMul;
        public static ConfigEntry<float>  EndWidthMul;
        public static ConfigEntry<bool>   OnlyLocal;
        public static ConfigEntry<bool>   LogDebug;
        public static ConfigEntry<string> TestKey;
        public static ConfigEntry<float>  SelfTestAfterSeconds;
        /// <summary>游戏内颜色切换键（已停用，默认留空表示不绑定）。</summary>
        public static ConfigEntry<string> CycleColorKey;
        /// <summary>游戏内重载当前颜色键（已停用，默认留空表示不绑定）。</summary>
        public static ConfigEntry<string> ReloadColorKey;
        // 颜色选择面板位置 / 尺寸（项目级持久化、面板开着时用方向键实时调）
        public static ConfigEntry<float>  ColorPanelX;
        public static ConfigEntry<float>  ColorPanelY;
        public static ConfigEntry<float>  ColorPanelW;
        public static ConfigEntry<float>  ColorPanelH;
        /// <summary>
        /// Set only as the last step of Bind, so CfgFileRef returns null until binding has
        /// finished.
        /// </summary>
        private static ConfigFile _cfgFile;

        /// <summary>
        /// Each Bind call pairs a section and key with a default, so renaming any key here makes
        /// BepInEx treat it as a new entry, and a user's saved value under the old key is no longer
        /// read.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            Enabled     = cfg.Bind("Trajectory", "Enabled", false,
                "★ 弹轨总开关（独立，默认关）。开火时从枪口到命中点画一条发光能量束。");
            // The value is stored as free text and is only checked later by ParseColor, so a
            // malformed string is kept in the file and only falls back to the default colour at
            // parse time.
            ColorHex    = cfg.Bind("Trajectory", "Color", "#B478FF",
                "弹轨颜色，格式 #RRGGBB。\n" +
                "★ 游戏内设置页有「弹轨颜色」一栏可以直接选（14 个常用色系 ✓）；\n" +
                "  想用自定义颜色就改这一行（例如 Color = #12E0A8），重启游戏生效。\n" +
                "★ 内置的 14 个预设（游戏内可直接选）：\n" +
                "     #B478FF 紫(默认)  #8C4BFF 深紫   #FF40C0 品红   #FF2080 玫红\n" +
                "     #FF4040 熔岩红    #FF8C20 橙     #FFC040 暖金   #FFE040 亮黄\n" +
                "     #7CFF3C 嫩绿      #40FF80 荧光绿 #40FFE0 青     #40C8FF 电蓝\n" +
                "     #2E7BFF 宝蓝      #FFFFFF 纯白");
            Lifetime    = cfg.Bind("Trajectory", "LifetimeSeconds", 1.5f,
                "弹轨存在时长（秒）。在这段时间内从亮到透明淡出，然后销毁。建议 1~2。");
            Width       = cfg.Bind("Trajectory", "WidthMeters", 0.02f,
                "弹轨线宽（米）。细线能量束建议 0.01~0.03。");
            MaxDistance = cfg.Bind("Trajectory", "MaxDistanceMeters", 200f,
                "没命中任何东西时，弹轨画多长（米）。");
            StartWidthMul = cfg.Bind("Trajectory", "StartWidthMul", 1.0f,
                "枪口那一端的宽度倍率。");
            EndWidthMul   = cfg.Bind("Trajectory", "EndWidthMul", 0.35f,
                "命中点那一端的宽度倍率（越小越像尖锥）。");
            OnlyLocal    = cfg.Bind("Trajectory", "OnlyLocalPlayer", true,
                "只显示本机玩家的弹轨。");
            LogDebug     = cfg.Bind("Trajectory", "LogDebug", false,
                "把弹轨的诊断信息写进 BepInEx 日志（排查用）。");
            TestKey      = cfg.Bind("Trajectory", "TestKey", "F8",
                "★ 调试用：按这个键立刻从视角前方放一条弹轨（不管开关是否打开）。\n" +
                "用来单独验证【渲染】是否正常，和【开火检测】分开排查。\n" +
                "留空则关闭这个测试键。");
            SelfTestAfterSeconds = cfg.Bind("Trajectory", "SelfTestAfterSeconds", 0f,
                "★ 自检（默认 0 = 关）：设成 >0 时，游戏启动这么多秒后自动放一条测试弹轨，\n" +
                "并把整条渲染链路的结果写进日志。用来在没有人开枪的情况下验证渲染是否正常。\n" +
                "★ 平时请保持 0。");
            CycleColorKey = cfg.Bind("Trajectory", "CycleColorKey", "",
                "★ 已停用（留空 = 不绑定任何键）。颜色请在游戏内设置页的「弹轨颜色」里选。\n" +
                "填了键名也只是备用手段，不推荐。");
            ReloadColorKey = cfg.Bind("Trajectory", "ReloadColorKey", "",
                "★ 已停用（留空 = 不绑定任何键）。");
            ColorPanelX = cfg.Bind("Trajectory", "ColorPanelX", 1410f,
                "★ 设置页「弹轨颜色」面板的 X 位置（往右 = 加大）。\n" +
                "★ 1410 紧贴二级窗右缘（420+1020=1440 的窗体右缘略压 30）—— 用户指定的位置。\n" +
                "★ 面板开着时按方向键可实时微调，自动保存到这里。");
            ColorPanelY = cfg.Bind("Trajectory", "ColorPanelY", -220f,
                "★ 面板 Y 位置（往下 = 减小）。与二级窗顶部对齐。");
            ColorPanelW = cfg.Bind("Trajectory", "ColorPanelW", 770f,
                "★ 面板宽度（行宽会自动跟随 = 宽度-50）。");
            ColorPanelH = cfg.Bind("Trajectory", "ColorPanelH", 860f,
                "★ 面板高度（与二级窗同高，14 色 + 返回行够用）。");
            _cfgFile = cfg;
        }
        /// <summary>给游戏内颜色同步用：拿到底层 ConfigFile 后才能 Reload 磁盘文件。</summary>
        public static ConfigFile CfgFileRef { get { return _cfgFile; } }

        public static Color ParseColor()
        {
            // The try covers two failure cases: ColorHex being null before Bind runs, which throws
            // on .Value, and non-hex characters, which make Convert.ToInt32 throw a
            // FormatException. In both cases the code falls through to the default colour.
            try
            {
                string h = (ColorHex.Value ?? "").Trim();
                // Only a single leading '#' is stripped, and surrounding whitespace has already
                // been trimmed, so " #B478FF " and "B478FF" both parse.
                if (h.StartsWith("#")) h = h.Substring(1);
                // Only exactly six hex digits are accepted. A shorthand value like "#FFF" or an
                // eight-digit value with alpha skips parsing and returns the default.
                if (h.Length == 6)
                {
                    int r = Convert.ToInt32(h.Substring(0, 2), 16);
                    int g = Convert.ToInt32(h.Substring(2, 2), 16);
                    int b = Convert.ToInt32(h.Substring(4, 2), 16);
                    // Each byte is scaled into the 0..1 range. For example, "B478FF" gives
                    // 180/255≈0.71, 120/255≈0.47 and 255/255=1, and alpha is always 1.
                    return new Color(r / 255f, g / 255f, b / 255f, 1f);
                }
            }
            catch { }
            // The fallback equals the parsed value of the "#B478FF" default, so a bad value looks
            // the same as the default setting.
            return new Color(0.70f, 0.47f, 1.00f, 1f); // 默认 #B478FF
        }
    }
}
