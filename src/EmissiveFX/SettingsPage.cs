/*
 * Adds an extra tab to the game's settings page and fills it with rows that read and write the
 * plugin's configuration entries. A Harmony postfix on the page's Setup runs Build, which creates
 * a sidebar button and a hidden scroll window. Populate then adds header, toggle, colour-panel and
 * hex-input rows in display order and hands them to that window. Every row press goes through
 * WireClick, and toggle rows repaint from their getters through the shared _rows list. All state
 * is static and shared across page setups, and the public Tick and HexEditTick keep the tab label
 * and the hex editor current each time they are called.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EmissiveFX
{
    /// <summary>
    /// Static only: every field below is shared by all pages and survives repeated page setups, and
    /// Populate resets the parts that belong to one population pass.
    /// </summary>
    public static class SettingsPage
    {
        /// <summary>
        /// Text used for both the sidebar button and the window header; Tick compares the button
        /// text against this exact string to decide whether to rewrite it.
        /// </summary>
        private const string PageLabel = "效果";
        /// <summary>
        /// Latest settings page passed to Build; it is replaced on every Setup call, even after the
        /// tab already exists.
        /// </summary>
        private static CellMenu.CM_PageSettings _page;
        /// <summary>
        /// Non-null only after Build finished creating and populating the tab window; Build treats
        /// it as the built-once marker.
        /// </summary>
        private static CellMenu.CM_ScrollWindow _window;
        /// <summary>
        /// Sidebar button and its label, stored by StyleButton only when a TextMeshPro label was
        /// found; Tick does nothing while either is null.
        /// </summary>
        private static CellMenu.CM_Item _button;
        private static TextMeshPro _buttonTmp;
        /// <summary>
        /// Public field that Populate and AddColorInput set to null; the hex row reads keys itself
        /// through HexEditTick.
        /// </summary>
        public static CellMenu.CM_SettingsInputField ColorInputField;
        private static GameObject _colorPopupRoot;
        /// <summary>
        /// Set by AddColorPopupDropdown; ShowColorPopup prefers it over searching the parents of
        /// each popup row for a scroll window.
        /// </summary>
        internal static CellMenu.CM_ScrollWindow _pageWindow;
        /// <summary>
        /// Colour for section header text, applied in AddHeader.
        /// </summary>
        private static readonly Color Accent = new Color(0.42f, 0.86f, 0.75f, 1f);
        /// <summary>
        /// One toggle row: the TextMeshPro that shows the on/off state and the getter that reads
        /// the current value. The setter lives only in the click closure built by AddToggle.
        /// </summary>
        private class BoolRow { public TextMeshPro label; public Func<bool> getter; }
        /// <summary>
        /// All toggle rows of the current pass, in creation order; RefreshRows walks it after every
        /// toggle click, so rows bound to the same setting repaint together.
        /// </summary>
        private static readonly List<BoolRow> _rows = new List<BoolRow>();
        /// <summary>
        /// Runs after CM_PageSettings.Setup on each call. Build logs through Plugin.Log, so nothing
        /// is built until the log exists, and any exception is logged rather than reaching the
        /// game's Setup.
        /// </summary>
        [HarmonyPatch(typeof(CellMenu.CM_PageSettings), "Setup"), HarmonyPostfix, HarmonyWrapSafe, HarmonyPriority(Priority.High)]
        public static void Postfix_Setup(CellMenu.CM_PageSettings __instance)
        {
            try { if (Plugin.Log == null) return; Build(__instance); }
            catch (Exception e) { if (Plugin.Log != null) Plugin.Log.LogError("[settings] build failed: " + e); }
        }

        private static void Build(CellMenu.CM_PageSettings page)
        {
            if (page == null) return;
            // A second Setup only re-points _page; the tab, its window and its rows are kept from
            // the first successful build. If the button or window could not be made, _window is
            // still null and the next Setup tries again.
            if (_window != null)
            {
                _page = page;
                return;
            }
            _page = page;
            // Cleared before any row is created, so toggles left from an earlier failed attempt
            // are not refreshed.
            _rows.Clear();

            CellMenu.CM_Item btn = null;
            try
            {
                // Creates the sidebar entry from the page's submenu button prefab, passing id 0.
                btn = page.CreateSingleButton(page.m_subMenuButtonPrefab, 0u);
                if (btn != null) StyleButton(btn, PageLabel);
            }
            catch (Exception e) { Plugin.Log.LogError("[settings] CreateSingleButton failed: " + e); }
            // Without a button the window could not be reached, so the build stops before creating
            // it.
            if (btn == null) { Plugin.Log.LogWarning("[settings] no sidebar button - tab will not appear"); return; }

            CellMenu.CM_ScrollWindow window = null;
            try
            {
                // Content window from the page's scroll window prefab, anchored middle-centre at
                // (420, -200) inside the moving content holder; TryCast yields null when the
                // created component is not a CM_ScrollWindow.
                window = page.m_guiLayer.AddRectComp(
                    page.m_scrollwindowPrefab, GuiAnchor.MiddleCenter,
                    new Vector2(420f, -200f), page.m_movingContentHolder).TryCast<CellMenu.CM_ScrollWindow>();
            }
            catch (Exception e) { Plugin.Log.LogError("[settings] AddRectComp failed: " + e); }
            if (window == null) { Plugin.Log.LogWarning("[settings] no content window - tab will not appear"); return; }

            try
            {
                // Setup comes before SetSize and SetVisible; the window starts hidden at 1020 by
                // 900 and becomes visible only through SwapTo.
                window.Setup(page.transform);
                window.SetSize(new Vector2(1020f, 900f));
                window.SetVisible(false);
                // Registering it in the page's window list lets the first loop in SwapTo hide it
                // whenever another window is the target.
                page.m_allSettingsWindows.Add(window);

                try
                {
                    // Only the first header gets the tab label; a missing header or label is
                    // skipped and at most logged as a warning.
                    var hs = window.m_headers;
                    if (hs != null && hs.Length > 0 && hs[0] != null)
                    {
                        var t = hs[0].GetComponentInChildren<TextMeshPro>();
                        if (t != null) t.SetText(PageLabel, true);
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning("[settings] header text: " + e.Message); }

                Populate(page, window);
                // Assigned only after Populate returns, so a throw earlier in this block is caught
                // below and leaves _window null.
                _window = window;

                // Tab click: closes the colour panel, resets the page's input fields and value
                // holders, sets m_currentSubMenuId to its default value, then swaps to this
                // window. The press id argument is ignored.
                Action<int> onClick = _ =>
                {
                    try { CloseColorPopup(); page.ResetAllInputFields(); page.ResetAllValueHolders(); page.m_currentSubMenuId = default(CellMenu.eSettingsSubMenuId); SwapTo(page, window); }
                    catch (Exception e) { Plugin.Log.LogError("[settings] switch failed: " + e); }
                };
                // Because the press goes through WireClick, a running hex edit is committed before
                // the page switches.
                WireClick(btn, onClick);
                Plugin.Log.LogInfo("[settings] 呼吸 page added"); // logged only after full success
            }
            catch (Exception e) { Plugin.Log.LogError("[settings] window setup failed: " + e); }
        }

        // each effect as its own toggle (radio emulation).

        private static void Populate(CellMenu.CM_PageSettings page, CellMenu.CM_ScrollWindow window)
        {
            // reset the screen state for this population pass.
            try { _rows.Clear(); } catch { }
            // Per-pass references are dropped here; the colour-panel row and the hex row fill them
            // again when they are added below.
            ColorInputField = null;
            _ddEntryPrefab = null;
            _ddWrapper = null;
            _ddValueText = null;
            // The level-3 colour window is destroyed and forgotten, so OpenColorSubmenu builds a
            // fresh one on its first use after repopulating.
            try { if (_colorSubWin != null) UnityEngine.Object.Destroy(_colorSubWin.gameObject); } catch { }
            _colorSubWin = null;
            _colorSubRowTmps.Clear();
            // The open flag is cleared together with the window, so IsColorPanelOpen does not
            // report a destroyed panel.
            _level3Open = false;
            _colorPopupItems.Clear();
            // Rows are appended to this list in the order of the calls below, which is the order
            // SetContentItems lays them out.
            var items = new Il2CppSystem.Collections.Generic.List<CellMenu.iScrollWindowContent>();

            // Trajectory section: the toggle writes TrajectoryCfg.Enabled, and the next two rows
            // choose the beam colour by preset and by typed code.
            AddHeader(page, window, items, "弹轨（独立）");
            AddToggle(page, window, items, "弹轨特效",
                "开火时从枪口到命中点画一条细的发光能量束，约 1.5 秒淡出。\n颜色用下面两行选；时长 / 宽度在配置文件的 [Trajectory] 段改。",
                () => TrajectoryCfg.Enabled.Value, v => { TrajectoryCfg.Enabled.Value = v; });
            // Opens the level-3 preset panel on click and shows the current preset name and code.
            AddColorSubmenuRow(page, window, items, "弹轨颜色 >", "点开在右侧浮出 14 个预设色，点一下即选中，下一枪生效；再点一次收起。\n★ 想用任意颜色：用下面的「弹轨颜色代码」。");
            // Hex-code row edited through StartHexEdit and HexEditTick.
            AddColorInput(page, window, items, "弹轨颜色代码", "点一下进入输入状态，直接键入十六进制（0-9 / A-F）。\n★ Enter 确认，Esc 取消，Backspace 删格；输满 6 位实时预览颜色。");

            // Master switch bound to Plugin.CfgEnabled.
            AddHeader(page, window, items, "总开关");
            AddToggle(page, window, items, "总开关", "",
                () => Plugin.CfgEnabled.Value, v => { Plugin.CfgEnabled.Value = v; });

            AddHeader(page, window, items, "扫描");
            // The three scan rows share Plugin.CfgScanMode. A click flips the getter's value:
            // turning this row on stores ScanOff, turning it off restores ScanTest. Example: mode
            // ScanTest, getter false, v true, so SetScanMode(ScanOff).
            AddToggle(page, window, items, "关闭扫描",
                "完全关闭扫描，彻底避免扫描带来的卡顿。\n效果仍会显示，但不再自动更新。",
                () => IsScanMode(Plugin.ScanOff), v => SetScanMode(v ? Plugin.ScanOff : Plugin.ScanTest));
            // Ignored while scanning is off. Otherwise on stores ScanTest and off falls back to
            // ScanConfirmed, so clearing this row never switches scanning off.
            AddToggle(page, window, items, "效果尝试扫描",
                "持续扫描，响应最快。\n★ 会占用帧率，可能有卡顿风险。",
                () => IsScanMode(Plugin.ScanTest), v => { if (IsScanMode(Plugin.ScanOff)) return; SetScanMode(v ? Plugin.ScanTest : Plugin.ScanConfirmed); });
            // Bound to Plugin.ManualScanPending rather than to the mode. A click while pending is
            // false stores ScanConfirmed, marks the request and raises NeedScan; a click while
            // pending is true computes v false and returns, so the request is not cancelled here.
            // Nothing happens while scanning is off.
            AddToggle(page, window, items, "手动确认扫描",
                "选好效果后点一下，执行一次完整扫描并固定下来。\n★ 此后不再自动扫描；扫描完成后开关自动弹回。",
                () => Plugin.ManualScanPending, v =>
                {
                    if (!v) return;
                    if (IsScanMode(Plugin.ScanOff)) return;
                    Plugin.CfgScanMode.Value = Plugin.ScanConfirmed;
                    Plugin.ManualScanPending = true;
                    Plugin.NeedScan = true;
                });

            // Effect rows below all bind to Plugin.CfgMode through AddEffect; a row shows on while
            // CfgMode equals its own id, and the headers only group them.
            AddHeader(page, window, items, "基础");
            AddEffect(page, window, items, "常亮", Plugin.ModeSolid);
            AddEffect(page, window, items, "呼吸", Plugin.ModeBreathing);
            AddEffect(page, window, items, "警报", Plugin.ModeAlarm);
            AddEffect(page, window, items, "故障闪烁", Plugin.ModeFlicker);
            AddEffect(page, window, items, "充能", Plugin.ModeCharge);
            AddEffect(page, window, items, "色相流动", Plugin.ModeHue);
            AddHeader(page, window, items, "逐部件");
            AddEffect(page, window, items, "星空闪烁", Plugin.ModeTwinkle);
            AddEffect(page, window, items, "随机火花", Plugin.ModeSparks);
            AddEffect(page, window, items, "噪声流动", Plugin.ModeNoise);
            AddEffect(page, window, items, "反相呼吸", Plugin.ModeAntiPhase);
            AddHeader(page, window, items, "位置");
            AddEffect(page, window, items, "流光扫描", Plugin.ModeSweep);
            AddEffect(page, window, items, "逐段轮转", Plugin.ModeChase);
            AddEffect(page, window, items, "前后渐变", Plugin.ModeGradient);
            AddEffect(page, window, items, "彩虹分布", Plugin.ModeRainbow);
            AddHeader(page, window, items, "颜色");
            AddEffect(page, window, items, "炽热", Plugin.ModeHeat);
            AddEffect(page, window, items, "冷焰", Plugin.ModeCold);
            AddEffect(page, window, items, "余烬", Plugin.ModeEmber);
            AddHeader(page, window, items, "状态");
            AddEffect(page, window, items, "心跳", Plugin.ModeHeartbeat);
            AddEffect(page, window, items, "低血量警示", Plugin.ModeLowHealth);

            // Hands the collected rows to the window with 5f as the second argument; a failure is
            // logged and leaves the rows unlaid.
            try { window.SetContentItems(items, 5f); }
            catch (Exception e) { Plugin.Log.LogError("[settings] SetContentItems failed: " + e); }
        }
        // common item creation: parented to the window (appears in content list)
        private static CellMenu.CM_SettingsItem CreateItem(CellMenu.CM_PageSettings page, CellMenu.CM_ScrollWindow window,
            Il2CppSystem.Collections.Generic.List<CellMenu.iScrollWindowContent> items, string label)
        {
            // Returns null when the prefab or its CM_SettingsItem is missing; every caller stops
            // building that row on null.
            if (page.m_settingsItemPrefab == null) return null;
            // Instantiated under the window's transform, so the row belongs to the window's
            // hierarchy.
            var go = UnityEngine.Object.Instantiate<GameObject>(page.m_settingsItemPrefab, window.transform);
            if (go == null) return null;
            var si = go.GetComponent<CellMenu.CM_SettingsItem>();
            if (si == null) return null;
            // TextMeshRoot is pointed at the page's transform; a failure is ignored.
            try { si.TextMeshRoot = page.transform; } catch { }
            // set the label text directly; fall back to SetText()
            try
            {
                // Writes the Title/TitleText child directly when it exists; the item's own SetText
                // is used when that child or its TextMeshPro is missing, and again if the direct
                // write throws.
                var tr = go.transform.Find("Title/TitleText");
                var tmp = tr != null ? tr.GetComponent<TextMeshPro>() : null;
                if (tmp != null) tmp.SetText(label, true);
                else si.SetText(label);
            }
            catch { try { si.SetText(label); } catch { } }
            // Every row gets ForcePopupLayer(true, null); failures are ignored.
            try { si.ForcePopupLayer(true, null); } catch { }
            // Only rows that cast to iScrollWindowContent join the content list; a row that fails
            // the cast still exists under the window and is still returned.
            try { var cc = si.TryCast<CellMenu.iScrollWindowContent>(); if (cc != null) items.Add(cc); }
            catch (Exception e) { Plugin.Log.LogWarning("[settings] item cast failed: " + e.Message); }
            return si;
        }

        /// <summary>
        /// Public per-call check: when the tab's label differs from PageLabel it is written back
        /// and reset to white. If reading the text throws, cur stays null, which also triggers the
        /// rewrite.
        /// </summary>
        public static void Tick()
        {
            try
            {
                if (_buttonTmp == null || _button == null) return;
                string cur = null;
                try { cur = _buttonTmp.text; } catch { }
                // reassert the tab label (and white text) whenever something else overwrote it
                if (cur != PageLabel)
                {
                    _buttonTmp.SetText(PageLabel, true);
                    _buttonTmp.color = Color.white;
                }
            }
            catch { }
        }

        // sidebar tab button: label text plus white sprite/text colours for every state
        private static void StyleButton(CellMenu.CM_Item item, string label)
        {
            TextMeshPro labelTmp = null;
            // Stays -1 when m_texts is null or the colour block throws before reading it; the
            // value is used only in the diagnostic log line.
            int texts = -1;
            try
            {
                // includeInactive is true, so a label on an inactive child is still found. Only
                // when a label exists are _button and _buttonTmp stored for Tick; otherwise the
                // item's SetText is used and Tick stays idle.
                labelTmp = item.GetComponentInChildren<TextMeshPro>(true);
                if (labelTmp != null)
                {
                    labelTmp.SetText(label, true);
                    labelTmp.color = Color.white;
                    _button = item;
                    _buttonTmp = labelTmp;
                }
                else item.SetText(label);
            }
            catch (Exception e) { if (Plugin.Log != null) Plugin.Log.LogWarning("[settings] button text failed: " + e.Message); }
            // white for original / out / over states, keeping each state's alpha
            try
            {
                // Each state keeps the alpha the item already holds for it; example:
                // m_spriteAlphaOut 0.5 gives an out colour of (1, 1, 1, 0.5).
                item.m_spriteColorOrg = Color.white;
                item.m_spriteColorOut = new Color(1f, 1f, 1f, item.m_spriteAlphaOut);
                item.m_spriteColorOver = new Color(1f, 1f, 1f, item.m_spriteAlphaOver);
                var tarr = item.m_texts;
                texts = tarr == null ? -1 : tarr.Length;
                if (tarr != null)
                {
                    // Loops over the length of m_texts and writes the same index into the three
                    // text-colour arrays.
                    for (int ti = 0; ti < texts; ti++)
                    {
                        item.m_textColorOrg[ti] = Color.white;
                        item.m_textColorOut[ti] = new Color(1f, 1f, 1f, item.m_textAlphaOut);
                        item.m_textColorOver[ti] = new Color(1f, 1f, 1f, item.m_textAlphaOver);
                    }
                }
                // OnHoverOut applies the out colours at once instead of waiting for the first
                // hover.
                item.OnHoverOut();
            }
            catch (Exception e) { if (Plugin.Log != null) Plugin.Log.LogWarning("[settings] button colour failed: " + e.Message); }

            // Diagnostic line only; each read is wrapped separately, so one failing property still
            // leaves the others in the log, shown as '?' or false.
            if (Plugin.Log != null)
            {
                string tmpName = "?"; bool tmpActive = false; string tmpText = "?";
                if (labelTmp != null)
                {
                    try { tmpName = labelTmp.gameObject.name; } catch { }
                    try { tmpActive = labelTmp.gameObject.activeInHierarchy; } catch { }
                    try { tmpText = labelTmp.text; } catch { }
                }
                Plugin.Log.LogInfo(string.Format("[settings] button styled: tmp={0} name='{1}' active={2} textAfter='{3}' m_texts={4} alphaOut={5}",
                    labelTmp != null, tmpName, tmpActive, tmpText, texts, item.m_textAlphaOut));
            }
        }

        // tinted section header: no background, taller row, accent-coloured
        // left-aligned text, collider disabled so it never reacts to clicks
        private static void AddHeader(CellMenu.CM_PageSettings page, CellMenu.CM_ScrollWindow window,
            Il2CppSystem.Collections.Generic.List<CellMenu.iScrollWindowContent> items, string label)
        {
            try
            {
                // A header is a normal settings item restyled, so it still takes a slot in the
                // content list.
                var si = CreateItem(page, window, items, label);
                if (si == null) return;
                try { si.m_background.enabled = false; } catch { }
                var hrt = si.gameObject.GetComponent<RectTransform>();
                // Height scaled by 1.5 while keeping the width; example: a 50-unit row becomes 75.
                if (hrt != null) hrt.sizeDelta = new Vector2(hrt.sizeDelta.x, hrt.sizeDelta.y * 1.5f);
                try
                {
                    var tr = si.transform.Find("Title/TitleText");
                    var tmp = tr != null ? tr.GetComponent<TextMeshPro>() : null;
                    if (tmp != null)
                    {
                        tmp.color = Accent;
                        tmp.alignment = TextAlignmentOptions.Left;
                        // Raises fontSizeMax by half, which only affects text that auto-sizes; the
                        // plain font size is left unchanged.
                        tmp.fontSizeMax = tmp.fontSizeMax * 1.5f;
                    }
                }
                catch { }
                try
                {
                    // With its BoxCollider2D disabled and no WireClick attached, the header does
                    // not react to presses.
                    var bc = si.gameObject.GetComponent<BoxCollider2D>();
                    if (bc != null) bc.enabled = false;
                }
                catch { }
            }
            catch (Exception e) { Plugin.Log.LogError("[settings] AddHeader failed: " + e); }
        }

        // scan mode: three mutually-exclusive toggles. "Off" fully disables the
        // scan; anything else keeps scanning reachable.
        private static bool IsScanMode(string id)
        {
            // Case-insensitive comparison; a throwing config read counts as no match, so every
            // scan row then shows off.
            try { return string.Equals(Plugin.CfgScanMode.Value, id, StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }
        private static void SetScanMode(string id)
        {
            // NeedScan is raised on every mode change, including a change to ScanOff.
            try { Plugin.CfgScanMode.Value = id; Plugin.NeedScan = true; Plugin.Log.LogInfo("[settings] scan mode -> " + id); }
            catch (Exception e) { Plugin.Log.LogError("[settings] SetScanMode: " + e); }
        }

        private static void AddEffect(CellMenu.CM_PageSettings page, CellMenu.CM_ScrollWindow window,
            Il2CppSystem.Collections.Generic.List<CellMenu.iScrollWindowContent> items, string label, string modeId)
        {
            // The setter ignores its argument: a click always stores this row's id, so clicking
            // the selected effect again leaves it selected. RefreshRows inside the setter repaints
            // all rows, and AddToggle's click handler repaints them once more afterwards.
            AddToggle(page, window, items, label, "",
                () => string.Equals(Plugin.CfgMode.Value, modeId, StringComparison.OrdinalIgnoreCase),
                v => { Plugin.CfgMode.Value = modeId; RefreshRows(); });
        }

        public static void RefreshRows()
        {
            // Repaints every toggle row from its getter; public, so other classes can call it
            // after changing settings.
            for (int i = 0; i < _rows.Count; i++) Refresh(_rows[i]);
        }

        // --- colour submenu (level-3 page) ---
        private static GameObject _ddEntryPrefab;
        /// <summary>
        /// Dropdown wrapper, its popup entry prefab and the value TextMeshPro kept by
        /// AddColorSubmenuRow; SetDropdownValueText writes through _ddValueText.
        /// </summary>
        private static CellMenu.CM_SettingsStringArrayDropdownButton _ddWrapper;
        private static TextMeshPro _ddValueText;
        /// <summary>
        /// Level-3 colour window, built lazily by OpenColorSubmenu and destroyed by Populate.
        /// </summary>
        private static CellMenu.CM_ScrollWindow _colorSubWin;
        /// <summary>
        /// True while that window is shown; set only by OpenColorSubmenu, cleared by
        /// CloseColorPopup and Populate.
        /// </summary>
        private static bool _level3Open;
        /// <summary>
        /// Time.time of the last panel close; OpenColorSubmenu ignores an open request that arrives
        /// within 0.05 s of it.
        /// </summary>
        private static float _lastSubClose;

        /// <summary>
        /// Preset lists from TrajectoryBehaviour; a throw yields an empty array, so loops over the
        /// result run zero times.
        /// </summary>
        private static string[] TrajColorNames()
        {
            try { return TrajectoryBehaviour.PresetNames; } catch { return new string[0]; }
        }
        private static string[] TrajColorHexes()
        {
            try { return TrajectoryBehaviour.PresetHexes; } catch { return new string[0]; }
        }
        /// <summary>
        /// Finds the preset whose code equals the configured colour. Example: config ' #b478ff ' is
        /// trimmed and upper-cased to '#B478FF' and matches a preset only if that preset's code
        /// upper-cases to the same text.
        /// </summary>
        private static int TrajColorIndex()
        {
            try
            {
                var hx = TrajColorHexes();
                // A null config value is treated as an empty string, which matches no preset and
                // so yields -1.
                string cur = (TrajectoryCfg.ColorHex.Value ?? "").Trim().ToUpperInvariant();
                // When the stored colour matches no preset, for example a typed custom hex, -1 is
                // returned, so no preset is marked as current.
                for (int i = 0; i < hx.Length; i++) if (hx[i].ToUpperInvariant() == cur) return i;
            }
            catch { }
            return -1;
        }

        private static void AddColorDropdown(CellMenu.CM_PageSettings page, CellMenu.CM_ScrollWindow window,
            Il2CppSystem.Collections.Generic.List<CellMenu.iScrollWindowContent> items, string label, string tooltip)
        {
            try
            {
                // Builds a row around the stock string-array dropdown prefab at the item's input
                // anchor, feeds it the preset names and stores the preset code on selection; the
                // rest of the method logs prefab structure.
                var si = CreateItem(page, window, items, label);
                if (si == null) { Plugin.Log.LogError("[settings] dd: CreateItem null"); return; }

                GameObject go = null;
                try { go = UnityEngine.Object.Instantiate<GameObject>(si.m_stringArrayDropdownInputPrefab, si.m_inputAlign, false); }
                catch (Exception e) { Plugin.Log.LogError("[settings] dd instantiate: " + e.Message); }

                if (go != null)
                {
                    // Logs every component of the fresh instance before it is configured.
                    DumpPrefabComponents("stringArrayDropdown", go);
                    try { Plugin.Log.LogInfo("[settings] dd prefab root = " + go.name); }
                    catch { }
                    try
                    {
                        var comp = go.GetComponentInChildren(Il2CppType.Of<CellMenu.CM_DropdownButton_StringArray>());
                        var dd = comp != null ? comp.TryCast<CellMenu.CM_DropdownButton_StringArray>() : null;
                        if (dd == null) { Plugin.Log.LogError("[settings] dd: component not found on prefab"); }
                        else
                        {
                            var names = TrajColorNames();        // 中文名（不带色号）
                            var hexes = TrajColorHexes();        // 对应的颜色代码
                            dd.SetStrings(new Il2CppStringArray(names));
                            // The start index is cast to uint, so a custom colour (-1) starts at 0.
                            dd.SetStartValue((uint)Math.Max(0, TrajColorIndex()));
                            // Names and codes are parallel arrays: the selected index is checked
                            // against the code array only and then that code is stored.
                            dd.OnSelectionChanged = new Action<int>((idx) =>
                            {
                                try { if (idx >= 0 && idx < hexes.Length) { TrajectoryCfg.ColorHex.Value = hexes[idx]; Plugin.Log.LogInfo("[settings] traj color -> " + hexes[idx]); } }
                                catch { }
                            });
                            Plugin.Log.LogInfo("[settings] color dropdown added (" + names.Length + " colors)");
                        }
                    }
                    catch (Exception e) { Plugin.Log.LogError("[settings] dd setup: " + e.Message); }
                }
                // The tooltip is attached only when non-empty, using the overlap position and the
                // row label as its header, as in every row builder here.
                if (!string.IsNullOrEmpty(tooltip))
                {
                    try { si.TooltipInfo = new CellMenu.TooltipInfo { PositionType = CellMenu.TooltipPositionType.Overlap, TooltipHeader = label, TooltipText = tooltip, UseTooptip = true }; }
                    catch { }
                }

                // dump the other input prefabs too (instantiated, dumped, destroyed)
                try
                {
                    // Each of these three prefabs is instantiated only to be logged and then
                    // destroyed; an instantiate failure is logged and the next one is still tried.
                    var go2 = UnityEngine.Object.Instantiate<GameObject>(si.m_colorInputPrefab, si.m_inputAlign, false);
                    if (go2 != null) { DumpPrefabComponents("colorInput", go2); UnityEngine.Object.Destroy(go2); }
                }
                catch (Exception e) { Plugin.Log.LogWarning("[dd] colorInput instantiate: " + e.Message); }
                try
                {
                    var go3 = UnityEngine.Object.Instantiate<GameObject>(si.m_enumDropdownInputPrefab, si.m_inputAlign, false);
                    if (go3 != null) { DumpPrefabComponents("enumDropdown", go3); UnityEngine.Object.Destroy(go3); }
                }
                catch (Exception e) { Plugin.Log.LogWarning("[dd] enumDropdown instantiate: " + e.Message); }
                try
                {
                    var go4 = UnityEngine.Object.Instantiate<GameObject>(si.m_textInputPrefab, si.m_inputAlign, false);
                    if (go4 != null) { DumpPrefabComponents("textInput", go4); UnityEngine.Object.Destroy(go4); }
                }
                catch (Exception e) { Plugin.Log.LogWarning("[dd] textInput instantiate: " + e.Message); }
            }
            catch (Exception e) { Plugin.Log.LogError("[settings] AddColorDropdown: " + e); }
        }

        // full item + string-array dropdown instance with a custom popup.
        private static void AddColorPopupDropdown(CellMenu.CM_PageSettings page, CellMenu.CM_ScrollWindow window,
            Il2CppSystem.Collections.Generic.List<CellMenu.iScrollWindowContent> items, string label, string tooltip)
        {
            try
            {
                // Builds the row, adds a dropdown component of its own to the stock prefab
                // instance, borrows popup inputs from the prefab's wrapper, and wires a click to a
                // custom popup list; much of the method only logs state.
                var si = CreateItem(page, window, items, label);
                if (si == null) { Plugin.Log.LogError("[dd2] CreateItem null"); return; }

                GameObject go = null;
                try { go = UnityEngine.Object.Instantiate<GameObject>(si.m_stringArrayDropdownInputPrefab, si.m_inputAlign, false); }
                catch (Exception e) { Plugin.Log.LogError("[dd2] instantiate: " + e.Message); }
                if (go == null) return;

                // Stored before any popup is built, so ShowColorPopup registers its rows with this
                // window.
                _pageWindow = window;
                try
                {
                    // A CM_Item is added to the prefab root so it has a RectTrans; the root is
                    // placed at (-300, 25) with z 100.1, sized 600 by 50, and its child collider
                    // is turned off so the row item receives the press.
                    var cmItem = go.AddComponent<CellMenu.CM_Item>();
                    if (cmItem != null)
                    {
                        try { var prt = cmItem.RectTrans; prt.anchoredPosition3D = new Vector3(-300f, 25f, 100.1f); prt.sizeDelta = new Vector2(600f, 50f); Plugin.Log.LogInfo("[dd2] aligned to toggle rect (z=100.1)"); } catch (Exception e) { Plugin.Log.LogWarning("[dd2] pos: " + e.Message); }   // left column, text level
                        try { var pbc = go.GetComponent<BoxCollider2D>(); if (pbc != null) { pbc.size = new Vector2(550f, 50f); pbc.offset = new Vector2(250f, -25f); } } catch { }   // row-local, 50 tall
                        try { var ibc = cmItem.GetComponentInChildren<Collider2D>(); if (ibc != null) ibc.enabled = false; } catch { }
                        Plugin.Log.LogInfo("[dd2] CM_Item added + positioned");
                    }
                    else Plugin.Log.LogError("[dd2] AddComponent<CM_Item> returned null");
                }
                catch (Exception e) { Plugin.Log.LogError("[dd2] CM_Item: " + e.Message); }

                // Logs the instance's geometry after positioning.
                DumpRT("dropdown", go.transform);

                // the prefab's own dropdown wrapper supplies the popup prefab and alignment
                CellMenu.CM_SettingsStringArrayDropdownButton wrapper = null;
                try
                {
                    // The wrapper found in the prefab's children supplies the popup prefab,
                    // alignment, base page, popup window and value text; each copy below is
                    // attempted separately.
                    var wc = go.GetComponentInChildren(Il2CppType.Of<CellMenu.CM_SettingsStringArrayDropdownButton>());
                    wrapper = wc != null ? wc.TryCast<CellMenu.CM_SettingsStringArrayDropdownButton>() : null;
                }
                catch (Exception e) { Plugin.Log.LogWarning("[dd2] wrapper: " + e.Message); }
                Plugin.Log.LogInfo("[dd2] wrapper found = " + (wrapper != null));

                // our own dropdown instance
                CellMenu.CM_DropdownButton_StringArray dd = null;
                try
                {
                    // Adds a new CM_DropdownButton_StringArray to the root; nothing after this can
                    // run without it, so a null result returns early.
                    var comp = go.AddComponent(Il2CppType.Of<CellMenu.CM_DropdownButton_StringArray>());
                    dd = comp != null ? comp.TryCast<CellMenu.CM_DropdownButton_StringArray>() : null;
                }
                catch (Exception e) { Plugin.Log.LogError("[dd2] AddComponent: " + e.Message); }
                if (dd == null) { Plugin.Log.LogError("[dd2] dropdown component null"); return; }

                // copy the popup inputs from the wrapper, plus the value text
                if (wrapper != null)
                {
                    try { dd.m_popupItemPrefab = wrapper.m_popupItemPrefab; }
                    catch (Exception e) { Plugin.Log.LogWarning("[dd2] popupItemPrefab: " + e.Message); }
                    try { dd.m_popupWindowAlign = wrapper.m_popupWindowAlign; }
                    catch (Exception e) { Plugin.Log.LogWarning("[dd2] popupWindowAlign: " + e.Message); }
                    try { dd.m_basePage = wrapper.m_basePage; }
                    catch { }
                    try { dd.m_popupWindow = wrapper.m_popupWindow; }
                    catch { }
                    try
                    {
                        dd.m_currentValue = wrapper.m_currentValue;
                        Plugin.Log.LogInfo("[dd2] m_currentValue copied = " + (dd.m_currentValue != null));
                    }
                    catch (Exception e) { Plugin.Log.LogWarning("[dd2] currentValue: " + e.Message); }
                }
                // When the wrapper gave no value text, the first TextMeshPro under the instance is
                // used; if none exists m_currentValue stays null and later writes to it throw
                // inside their own try blocks.
                if (dd.m_currentValue == null)
                {
                    try
                    {
                        var tc = go.GetComponentInChildren(Il2CppType.Of<TextMeshPro>());
                        var ctmp = tc != null ? tc.TryCast<TextMeshPro>() : null;
                        if (ctmp != null) { dd.m_currentValue = ctmp; Plugin.Log.LogInfo("[dd2] m_currentValue from children = True"); }
                        else Plugin.Log.LogError("[dd2] no TextMeshPro found for m_currentValue");
                    }
                    catch (Exception e) { Plugin.Log.LogWarning("[dd2] find TMP: " + e.Message); }
                }
                // plain Setup: page, window, id
                try
                {
                    // Setup with this page, this window and id 0 runs after the copies above, so
                    // it sees the borrowed fields.
                    dd.Setup(page, window, 0u);
                    Plugin.Log.LogInfo("[dd2] Setup ok");
                }
                catch (Exception e) { Plugin.Log.LogError("[dd2] Setup: " + e.Message); }

                var names = TrajectoryBehaviour.PresetNames;
                var hexes = TrajectoryBehaviour.PresetHexes;
                try
                {
                    string st = "basePage=" + (dd.m_basePage != null) + " popupWindow=" + (dd.m_popupWindow != null)
                        + " popupItemPrefab=" + (dd.m_popupItemPrefab != null) + " popupWindowAlign=" + (dd.m_popupWindowAlign != null)
                        + " strings=" + (dd.m_strings != null) + " currentValue=" + (dd.m_currentValue != null);
                    Plugin.Log.LogInfo("[dd2] state: " + st);
                }
                catch (Exception e) { Plugin.Log.LogWarning("[dd2] state: " + e.Message); }
                try
                {
                    // Copies the managed names element by element into a new Il2CppStringArray.
                    var arr = new Il2CppStringArray(names.Length);
                    for (int i = 0; i < names.Length; i++) arr[i] = names[i];
                    dd.SetStrings(arr);
                    Plugin.Log.LogInfo("[dd2] SetStrings ok (" + names.Length + ")");
                }
                catch (Exception e) { Plugin.Log.LogError("[dd2] SetStrings: " + e.Message); }
                try
                {
                    // The start index defaults to 0, so a colour that matches no preset starts on
                    // the first preset; example: no match leaves start at 0 and SetStartValue(0)
                    // is called.
                    int start = 0;
                    var cur = (TrajectoryCfg.ColorHex.Value ?? "").Trim().ToUpperInvariant();
                    for (int i = 0; i < hexes.Length; i++) if (hexes[i].ToUpperInvariant() == cur) { start = i; break; }
                    dd.SetStartValue((uint)start);
                    Plugin.Log.LogInfo("[dd2] SetStartValue ok (" + start + ")");
                }
                catch (Exception e) { Plugin.Log.LogError("[dd2] SetStartValue: " + e.Message); }
                try { dd.UpdateText(); Plugin.Log.LogInfo("[dd2] UpdateText ok"); }
                catch (Exception e) { Plugin.Log.LogWarning("[dd2] UpdateText: " + e.Message); }
                try
                {
                    int startIdx = 0;
                    var cur2 = (TrajectoryCfg.ColorHex.Value ?? "").Trim().ToUpperInvariant();
                    for (int i = 0; i < hexes.Length; i++) if (hexes[i].ToUpperInvariant() == cur2) { startIdx = i; break; }
                    // After UpdateText the value text is overwritten with 'name  code' for the
                    // matched preset, or for preset 0 when nothing matches.
                    dd.m_currentValue.text = names[startIdx] + "  " + hexes[startIdx];
                    dd.m_currentValue.enabled = true;
                    Plugin.Log.LogInfo("[dd2] text forced -> " + names[startIdx] + " " + hexes[startIdx]);
                }
                catch (Exception e) { Plugin.Log.LogWarning("[dd2] force text: " + e.Message); }
                try
                {
                    // Selection stores only the preset code; out-of-range indexes are ignored.
                    dd.OnSelectionChanged = new Action<int>((i) =>
                    {
                        try { if (i >= 0 && i < hexes.Length) { TrajectoryCfg.ColorHex.Value = hexes[i]; Plugin.Log.LogInfo("[dd2] selected -> " + hexes[i]); } }
                        catch { }
                    });
                    Plugin.Log.LogInfo("[dd2] OnSelectionChanged ok");
                }
                catch (Exception e) { Plugin.Log.LogError("[dd2] OnSelectionChanged: " + e.Message); }

                try
                {
                    // custom popup instead of the stock dropdown list
                    WireClick(si, _ =>
                    {
                        // Rows tracked in _colorPopupItems make this click close instead of open;
                        // WireClick has already called CloseColorPopup before this runs.
                        if (_colorPopupItems.Count > 0) { CloseColorPopup(); Plugin.Log.LogInfo("[cp] closed by click"); return; }
                        ShowColorPopup(wrapper, dd.m_currentValue, names, hexes);
                    });
                    Plugin.Log.LogInfo("[dd2] WireClick ok (custom popup)");

                    // one-shot wrapper scan + structure dump (runs once at Setup)
                    try
                    {
                        // Resources.FindObjectsOfTypeAll also returns inactive and non-scene
                        // objects; up to eight wrappers are logged, and for those with a popup
                        // window up to six child names.
                        var wrappers = UnityEngine.Resources.FindObjectsOfTypeAll(Il2CppType.Of<CellMenu.CM_SettingsStringArrayDropdownButton>());
                        int wrapperCount = 0;
                        try { wrapperCount = wrappers != null ? wrappers.Length : 0; } catch { }
                        Plugin.Log.LogInfo("[vpop] scan: found " + wrapperCount + " wrappers");
                        for (int wi = 0; wi < wrapperCount && wi < 8; wi++)
                        {
                            try
                            {
                                var obj = wrappers[wi];
                                if (obj == null) continue;
                                var wrap = obj.TryCast<CellMenu.CM_SettingsStringArrayDropdownButton>();
                                if (wrap == null) continue;
                                string wname = "?"; try { wname = wrap.gameObject.name; } catch { }
                                bool isSetup = false; try { isSetup = wrap.m_isSetup; } catch { }
                                bool hasPopup = false; try { hasPopup = wrap.m_popupWindow != null; } catch { }
                                Plugin.Log.LogInfo("[vpop] w[" + wi + "] go='" + wname + "' isSetup=" + isSetup + " popupWindow=" + hasPopup);
                                if (!hasPopup) continue;
                                var win = wrap.m_popupWindow;
                                var wt = win.transform;
                                string gname = "?", parentName = "?"; try { gname = win.gameObject.name; } catch { }
                                try { parentName = wt.parent != null ? wt.parent.name : "(root)"; } catch { }
                                int kids = 0; try { kids = wt.childCount; } catch { }
                                bool hasContainer = false; try { hasContainer = win.m_contentContainer != null; } catch { }
                                bool setup = false; try { setup = win.m_isSetup; } catch { }
                                Plugin.Log.LogInfo("[vpop]   win='" + gname + "' parent='" + parentName + " children=" + kids + " contentContainer=" + hasContainer + " isSetup=" + setup);
                                for (int ki = 0; ki < kids && ki < 6; ki++)
                                {
                                    try { var kc = wt.GetChild(ki); if (kc != null) Plugin.Log.LogInfo("[vpop]     child[" + ki + "] '" + kc.gameObject.name + "'"); }
                                    catch { }
                                }
                            }
                            catch { }
                        }
                    }
                    catch (Exception e) { Plugin.Log.LogWarning("[vpop] " + e.Message); }

                    // self-test at Setup: builds and instantly drops the popup once
                    try
                    {
                        // Builds the popup once and calls CloseColorPopup straight after, logging
                        // how many rows were created.
                        ShowColorPopup(wrapper, dd.m_currentValue, names, hexes);
                        Plugin.Log.LogInfo("[cp] SELFTEST built items=" + _colorPopupItems.Count);
                        CloseColorPopup();
                        Plugin.Log.LogInfo("[cp] SELFTEST closed ok");
                    }
                    catch (Exception e) { Plugin.Log.LogError("[cp] SELFTEST: " + e); }
                    // Leaves the method once the custom click is wired, so everything below runs
                    // only if the WireClick block above threw.
                    return; // custom popup wired - skip the stock-list path below
                }
                catch (Exception e) { Plugin.Log.LogError("[dd2] WireClick custom: " + e.Message); }

                try
                {
                    // A one-element array, so the click closure and the selection closure share
                    // one mutable open flag.
                    bool[] popupState = new bool[1];
                    WireClick(si, _ =>
                    {
                        // A second click hides the list and clears the flag.
                        if (popupState[0])
                        {
                            try { dd.SetPopupVisible(false); Plugin.Log.LogInfo("[dd2] click -> popup closed"); }
                            catch (Exception e) { Plugin.Log.LogWarning("[dd2] close: " + e.Message); }
                            popupState[0] = false;
                            return;
                        }
                        // try CreateAndShowEnumPopup first, then SetPopupVisible, then OnBtnPress
                        bool shown = false;
                        // Tries CreateAndShowEnumPopup, then SetPopupVisible(true), then
                        // OnBtnPress(null); the flag is set when either of the first two returned
                        // without throwing, and stays false after the last resort.
                        try
                        {
                            dd.CreateAndShowEnumPopup();
                            Plugin.Log.LogInfo("[dd2] click -> CreateAndShowEnumPopup ok (list shown)");
                            shown = true;
                        }
                        catch (Exception e) { Plugin.Log.LogWarning("[dd2] CreateAndShowEnumPopup: " + e.Message); }
                        if (!shown)
                        {
                            try { dd.SetPopupVisible(true); Plugin.Log.LogInfo("[dd2] click -> SetPopupVisible(true) ok (fallback)"); shown = true; }
                            catch (Exception e) { Plugin.Log.LogWarning("[dd2] SetPopupVisible: " + e.Message); }
                        }
                        if (!shown)
                        {
                            try { dd.OnBtnPress(null); Plugin.Log.LogInfo("[dd2] click -> OnBtnPress(null) ok (last resort)"); }
                            catch (Exception e) { Plugin.Log.LogError("[dd2] OnBtnPress: " + e.Message); }
                        }
                        else popupState[0] = true;
                    });
                    Plugin.Log.LogInfo("[dd2] WireClick ok");

                    // wrap selection so the popup closes itself after a pick
                    try
                    {
                        // Keeps the earlier handler and runs it first, then stores the code,
                        // writes the value text, hides the list and clears the flag so the next
                        // click opens again.
                        var prev = dd.OnSelectionChanged;
                        dd.OnSelectionChanged = new Action<int>((i) =>
                        {
                            try { if (prev != null) prev.Invoke(i); } catch { }
                            try
                            {
                                if (i >= 0 && i < hexes.Length) TrajectoryCfg.ColorHex.Value = hexes[i];
                                dd.m_currentValue.text = names[i] + "  " + hexes[i];
                            }
                            catch { }
                            try { dd.SetPopupVisible(false); } catch { }
                            popupState[0] = false;
                            Plugin.Log.LogInfo("[dd2] selected -> " + (i >= 0 && i < hexes.Length ? hexes[i] : "?") + " (popup closed)");
                        });
                        Plugin.Log.LogInfo("[dd2] OnSelectionChanged wrapped (auto-close)");
                    }
                    catch (Exception e) { Plugin.Log.LogError("[dd2] wrap selection: " + e.Message); }
                }
                catch (Exception e) { Plugin.Log.LogError("[dd2] WireClick: " + e.Message); }

                // one-shot dump of all string-array dropdown wrappers in the scene
                // and of the popup windows of those already set up
                try
                {
                    // Logs up to twelve wrappers; for set-up wrappers with a popup window it also
                    // logs the content item count and up to six children.
                    var wrappers = UnityEngine.Resources.FindObjectsOfTypeAll(Il2CppType.Of<CellMenu.CM_SettingsStringArrayDropdownButton>());
                    if (wrappers != null)
                    {
                        int wn = 0; try { wn = wrappers.Length; } catch { }
                        Plugin.Log.LogInfo("[cmp] 场景里下拉按钮数量 = " + wn);
                        for (int wi = 0; wi < wn && wi < 12; wi++)
                        {
                            try
                            {
                                var obj = wrappers[wi];
                                if (obj == null) continue;
                                var wrap = obj.TryCast<CellMenu.CM_SettingsStringArrayDropdownButton>();
                                if (wrap == null) continue;
                                string wname = "?", wparent = "?";
                                try { wname = wrap.gameObject.name; } catch { }
                                try { wparent = wrap.transform.parent != null ? wrap.transform.parent.name : "(no parent)"; } catch { }
                                string extra = "isSetup=" + wrap.m_isSetup + " settingId=" + wrap.m_settingId
                                    + " popupWindow=" + (wrap.m_popupWindow != null)
                                    + " popupAlign=" + (wrap.m_popupWindowAlign != null)
                                    + " basePage=" + (wrap.m_basePage != null)
                                    + " receiver=" + (wrap.m_receiver != null)
                                    + " curValue=" + (wrap.m_currentValue != null);
                                Plugin.Log.LogInfo("[cmp] dd[" + wi + "] go='" + wname + "' parent='" + wparent + "' " + extra);
                                // deep dive into the stock popup window
                                if (wrap.m_isSetup && wrap.m_popupWindow != null)
                                {
                                    try
                                    {
                                        var pw = wrap.m_popupWindow;
                                        var pt = pw.transform;
                                        Plugin.Log.LogInfo("[vpop] === 原版弹窗窗 === go='" + pw.gameObject.name + "' active=" + pw.gameObject.activeSelf
                                            + " parent='" + (pt.parent != null ? pt.parent.name : "?") + "'");
                                        try
                                        {
                                            var ci = pw.ContentItems;
                                            int cin = 0; try { cin = ci != null ? ci.Length : 0; } catch { }
                                            Plugin.Log.LogInfo("[vpop] ContentItems=" + cin);
                                        }
                                        catch (Exception e) { Plugin.Log.LogWarning("[vpop] ContentItems: " + e.Message); }
                                        try { Plugin.Log.LogInfo("[vpop] m_contentContainer=" + (pw.m_contentContainer != null) + " isSetup=" + pw.m_isSetup); } catch { }
                                        try
                                        {
                                            int ncc = pt.childCount;
                                            Plugin.Log.LogInfo("[vpop] childCount=" + ncc);
                                            for (int ci2 = 0; ci2 < ncc && ci2 < 6; ci2++)
                                            {
                                                try { var ch = pt.GetChild(ci2); if (ch != null) Plugin.Log.LogInfo("[vpop]   child[" + ci2 + "] '" + ch.gameObject.name + "'"); }
                                                catch { }
                                            }
                                        }
                                        catch { }
                                    }
                                    catch (Exception e) { Plugin.Log.LogWarning("[vpop] " + e.Message); }
                                }
                            }
                            catch { }
                        }
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning("[cmp] scan: " + e.Message); }

                // Logs up to eight children of the wrapper's popup item prefab, with size and
                // position for RectTransform children.
                if (wrapper != null)
                    try
                    {
                        var iprefab = wrapper.m_popupItemPrefab;
                        if (iprefab != null)
                        {
                            Plugin.Log.LogInfo("[pop] popupItemPrefab name='" + iprefab.name + "'");
                            var pt = iprefab.transform;
                            int kids = 0; try { kids = pt.childCount; } catch { }
                            for (int ci = 0; ci < kids && ci < 8; ci++)
                            {
                                try
                                {
                                    var ch = pt.GetChild(ci);
                                    if (ch == null) continue;
                                    string extra = "";
                                    var crt = ch.TryCast<RectTransform>();
                                    if (crt != null) extra = " size=" + crt.sizeDelta + " pos=" + crt.anchoredPosition;
                                    Plugin.Log.LogInfo("[pop]   child[" + ci + "] '" + ch.gameObject.name + "'" + extra);
                                }
                                catch { }
                            }
                        }
                        else Plugin.Log.LogWarning("[pop] popupItemPrefab is null");
                    }
                    catch (Exception e) { Plugin.Log.LogWarning("[pop] item prefab: " + e.Message); }
                // Logs the popup alignment node's name, size, positions and parent.
                if (wrapper != null)
                    try
                    {
                        var align = wrapper.m_popupWindowAlign;
                        if (align != null)
                        {
                            var art = align.TryCast<RectTransform>();
                            string aext = "name='" + align.gameObject.name + "'";
                            if (art != null) aext += " size=" + art.sizeDelta + " anchoredPos=" + art.anchoredPosition + " worldPos=" + art.position;
                            aext += " parent='" + (align.parent != null ? align.parent.name : "?") + "'";
                            Plugin.Log.LogInfo("[pop] popupWindowAlign " + aext);
                        }
                        else Plugin.Log.LogWarning("[pop] popupWindowAlign is null");
                    }
                    catch (Exception e) { Plugin.Log.LogWarning("[pop] align: " + e.Message); }

                // SELFTEST: build + drop the custom popup once at Setup
                try
                {
                    // Builds the custom popup and calls CloseColorPopup once more on this path.
                    ShowColorPopup(wrapper, dd.m_currentValue, TrajectoryBehaviour.PresetNames, TrajectoryBehaviour.PresetHexes);
                    Plugin.Log.LogInfo("[cp] SELFTEST built items=" + _colorPopupItems.Count);
                    CloseColorPopup();
                    Plugin.Log.LogInfo("[cp] SELFTEST closed ok");
                }
                catch (Exception e) { Plugin.Log.LogError("[cp] SELFTEST: " + e); }

                if (!string.IsNullOrEmpty(tooltip))
                {
                    try { si.TooltipInfo = new CellMenu.TooltipInfo { PositionType = CellMenu.TooltipPositionType.Overlap, TooltipHeader = label, TooltipText = tooltip, UseTooptip = true }; }
                    catch { }
                }
            }
            catch (Exception e) { Plugin.Log.LogError("[dd2] AddColorPopupDropdown: " + e); }
        }

        // hex-code colour input: keys are polled directly in HexEditTick,
        // up to 6 hex digits; Enter commits, Esc cancels.
        public static string ColorInputLastAccepted = "";
        /// <summary>
        /// Rows instantiated by ShowColorPopup; Populate clears the list.
        /// </summary>
        private static readonly List<GameObject> _colorPopupItems = new List<GameObject>();
        /// <summary>
        /// Digits typed so far without '#', at most six; StartHexEdit seeds it from the current
        /// colour and StopHexEdit empties it.
        /// </summary>
        private static string _hexBuffer = "";
        /// <summary>
        /// Every TextMeshPro under the hex row's widget; UpdateHexDisplay writes the same text and
        /// colour into each, and editing will not start while the list is empty.
        /// </summary>
        private static readonly List<TextMeshPro> _hexDisplayTmps = new List<TextMeshPro>();
        /// <summary>
        /// Parallel to _hexKeyChar: index i of one pairs with index i of the other. Top-row and
        /// keypad digits both map to '0'-'9', and A-F map to upper-case letters; example: Keypad5
        /// sits at index 15 and _hexKeyChar[15] is '5'.
        /// </summary>
        private static readonly KeyCode[] _hexKeyMap = new KeyCode[] {
            KeyCode.Alpha0, KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4,
            KeyCode.Alpha5, KeyCode.Alpha6, KeyCode.Alpha7, KeyCode.Alpha8, KeyCode.Alpha9,
            KeyCode.Keypad0, KeyCode.Keypad1, KeyCode.Keypad2, KeyCode.Keypad3, KeyCode.Keypad4,
            KeyCode.Keypad5, KeyCode.Keypad6, KeyCode.Keypad7, KeyCode.Keypad8, KeyCode.Keypad9,
            KeyCode.A, KeyCode.B, KeyCode.C, KeyCode.D, KeyCode.E, KeyCode.F };
        private static readonly string[] _hexKeyChar = new string[] {
            "0","1","2","3","4","5","6","7","8","9","0","1","2","3","4","5","6","7","8","9","A","B","C","D","E","F" };
        /// <summary>
        /// True between StartHexEdit and StopHexEdit; HexEditTick reads keys only while it is set.
        /// </summary>
        public static bool HexEditing;
        /// <summary>
        /// Time.time of the last StopHexEdit, read by StartHexEdit's 0.05 s guard.
        /// </summary>
        private static float _lastHexStop;

        private static void AddColorInput(CellMenu.CM_PageSettings page, CellMenu.CM_ScrollWindow window,
            Il2CppSystem.Collections.Generic.List<CellMenu.iScrollWindowContent> items, string label, string tooltip)
        {
            try
            {
                var si = CreateItem(page, window, items, label);
                if (si == null) { Plugin.Log.LogError("[settings] ci: CreateItem null"); return; }

                try
                {
                    // The toggle prefab is reused as a display surface: its texts show the colour
                    // code, and its collider is turned off so a press lands on the row item.
                    var widget = UnityEngine.Object.Instantiate<GameObject>(si.m_toggleInputPrefab, si.m_inputAlign, false);
                    if (widget != null)
                    {
                        try
                        {
                            var wi = widget.GetComponent<CellMenu.CM_Item>();
                            if (wi == null) wi = widget.AddComponent<CellMenu.CM_Item>();
                            if (wi != null)
                            {
                                // left column
                                try { wi.RectTrans.anchoredPosition3D = new Vector3(-325f, 0f, 0f); } catch { }
                            }
                        }
                        catch { }
                        // disable the widget's own collider
                        try { var wc = widget.GetComponentInChildren<Collider2D>(); if (wc != null) wc.enabled = false; } catch { }
                        // Cleared before collecting, so only the most recently built hex row is
                        // written by UpdateHexDisplay.
                        _hexDisplayTmps.Clear();
                        try
                        {
                            // Includes inactive children; each one found is activated, made bold
                            // and left-aligned.
                            var tmps = widget.GetComponentsInChildren(Il2CppType.Of<TextMeshPro>(), true);
                            if (tmps != null)
                            {
                                int tn = 0; try { tn = tmps.Length; } catch { }
                                for (int i = 0; i < tn; i++)
                                {
                                    try
                                    {
                                        var t2 = tmps[i] != null ? tmps[i].TryCast<TextMeshPro>() : null;
                                        if (t2 == null) continue;
                                        _hexDisplayTmps.Add(t2);
                                        try
                                        {
                                            t2.gameObject.SetActive(true);
                                            t2.fontStyle = t2.fontStyle | FontStyles.Bold;
                                            t2.alignment = TextAlignmentOptions.Left;   // same line as the title
                                        }
                                        catch { }
                                    }
                                    catch { }
                                }
                            }
                        }
                        catch (Exception e) { Plugin.Log.LogWarning("[ci] tmp scan: " + e.Message); }
                        Plugin.Log.LogInfo("[ci] hex display tmps=" + _hexDisplayTmps.Count);
                    }
                }
                catch (Exception e) { Plugin.Log.LogError("[ci] widget: " + e); }
                // The display shows the stored colour at once, before any edit.
                ColorInputField = null;
                UpdateHexDisplay();
                // click the hex row -> enter edit mode
                WireClick(si, _ => { StartHexEdit(); });
                Plugin.Log.LogInfo("[settings] color hex input ready (self-captured keyboard)");

                if (!string.IsNullOrEmpty(tooltip))
                {
                    try { si.TooltipInfo = new CellMenu.TooltipInfo { PositionType = CellMenu.TooltipPositionType.Overlap, TooltipHeader = label, TooltipText = tooltip, UseTooptip = true }; }
                    catch { }
                }
            }
            catch (Exception e) { Plugin.Log.LogError("[settings] AddColorInput: " + e); }
        }

        // --- components/structure dump of a prefab instance ---
        private static void DumpPrefabComponents(string tag, GameObject go)
        {
            try
            {
                // Lists every component under the instance, inactive ones included.
                var list = go.GetComponentsInChildren(Il2CppType.Of<Component>(), true);
                if (list == null) { Plugin.Log.LogInfo("[dd] " + tag + ": no components"); return; }
                int n = 0; try { n = list.Length; } catch { }
                Plugin.Log.LogInfo("[dd] " + tag + ": " + n + " components");
                for (int i = 0; i < n; i++)
                {
                    try
                    {
                        var c = list[i];
                        if (c == null) continue;
                        string typeName = "?";
                        try
                        {
                            var b = c.TryCast<Il2CppObjectBase>();
                            if (b != null)
                            {
                                // The class name and namespace are read from the native object
                                // through the IL2CPP runtime, so the log shows the concrete class
                                // although the managed reference is typed as Component; any
                                // failure leaves '?'.
                                IntPtr ptr = Il2CppInterop.Runtime.IL2CPP.Il2CppObjectBaseToPtr(b);
                                if (ptr != IntPtr.Zero)
                                {
                                    IntPtr klass = Il2CppInterop.Runtime.IL2CPP.il2cpp_object_get_class(ptr);
                                    string nm = Marshal.PtrToStringAnsi(Il2CppInterop.Runtime.IL2CPP.il2cpp_class_get_name(klass));
                                    string nsp = Marshal.PtrToStringAnsi(Il2CppInterop.Runtime.IL2CPP.il2cpp_class_get_namespace(klass));
                                    typeName = string.IsNullOrEmpty(nsp) ? nm : (nsp + "." + nm);
                                }
                            }
                        }
                        catch { }
                        string goName = "?";
                        try { goName = c.gameObject.name; } catch { }
                        Plugin.Log.LogInfo("[dd] " + tag + " comp[" + i + "] go='" + goName + "' type=" + typeName);
                    }
                    catch { }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[dd] dump " + tag + ": " + e.Message); }
        }

        /// <summary>
        /// True only while the level-3 colour window is shown.
        /// </summary>
        public static bool IsColorPanelOpen { get { return _level3Open; } }

        /// <summary>
        /// Hides the level-3 window and stamps _lastSubClose; when the panel is not open nothing
        /// changes, so the stamp is left alone.
        /// </summary>
        public static void CloseColorPopup()
        {
            try
            {
                if (_level3Open)
                {
                    _level3Open = false;
                    _lastSubClose = Time.time;
                    try { if (_colorSubWin != null) _colorSubWin.SetVisible(false); } catch { }
                }
            }
            catch { }
        }

        // in-page overlay position and size (configurable).
        private static float PanelX() { try { return TrajectoryCfg.ColorPanelX != null ? TrajectoryCfg.ColorPanelX.Value : 1150f; } catch { return 1150f; } }
        /// <summary>
        /// This and the neighbouring panel getters read their config entry and fall back when it is
        /// null or the read throws: X 1150, Y -240, width 560, height 720.
        /// </summary>
        private static float PanelY() { try { return TrajectoryCfg.ColorPanelY != null ? TrajectoryCfg.ColorPanelY.Value : -240f; } catch { return -240f; } }
        private static float PanelW() { try { return TrajectoryCfg.ColorPanelW != null ? TrajectoryCfg.ColorPanelW.Value : 560f; } catch { return 560f; } }
        private static float PanelH() { try { return TrajectoryCfg.ColorPanelH != null ? TrajectoryCfg.ColorPanelH.Value : 720f; } catch { return 720f; } }

        // move the colour panel and store the new position
        public static void NudgePanel(float dx, float dy)
        {
            try
            {
                // Does nothing before the panel exists. Example: stored X 1150 and dx 10 give
                // 1160, written back to config and applied with z 110; if the config entry is null
                // the window still moves, but the next open uses the fallback again.
                if (_colorSubWin == null) return;
                float x = PanelX() + dx;
                float y = PanelY() + dy;
                if (TrajectoryCfg.ColorPanelX != null) TrajectoryCfg.ColorPanelX.Value = x;
                if (TrajectoryCfg.ColorPanelY != null) TrajectoryCfg.ColorPanelY.Value = y;
                var rt = _colorSubWin.gameObject.GetComponent<RectTransform>();
                if (rt != null) rt.anchoredPosition3D = new Vector3(x, y, 110f);
            }
            catch { }
        }

        // --- window swap: hide every other settings window first, then show the
        // target through ShowSettingsWindow; SetVisible is the fallback only if
        // that call throws.
        private static void SwapTo(CellMenu.CM_PageSettings page, CellMenu.CM_ScrollWindow target)
        {
            if (target == null) return;
            try
            {
                // First hides every other window registered with the page.
                var arr = page.m_allSettingsWindows;
                if (arr != null)
                    for (int i = 0; i < arr.Count; i++)
                    {
                        try { var w = arr[i]; if (w != null && w != target) w.SetVisible(false); } catch { }
                    }
            }
            catch { }
            try
            {
                // Then hides any other scroll window under the moving content holder, inactive
                // ones included; this also reaches windows built there without registering, such
                // as the level-3 colour window.
                var holder = page.m_movingContentHolder;
                if (holder != null)
                {
                    var found = holder.GetComponentsInChildren(Il2CppType.Of<CellMenu.CM_ScrollWindow>(), true);
                    if (found != null)
                        for (int i = 0; i < found.Length; i++)
                        {
                            try { var w = found[i] != null ? found[i].TryCast<CellMenu.CM_ScrollWindow>() : null; if (w != null && w != target) w.SetVisible(false); } catch { }
                        }
                }
            }
            catch { }
            // ShowSettingsWindow is the normal path; SetVisible(true) is used only when it throws.
            try { page.ShowSettingsWindow(target); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[swap] ShowSettingsWindow failed -> SetVisible: " + e.Message);
                try { target.SetVisible(true); } catch { }
            }
        }

        // --- level-3 colour submenu: own window over the tab content (toggled),
        //     reached from the "弹轨颜色 >" row. ---
        private static void OpenColorSubmenu(CellMenu.CM_PageSettings page)
        {
            try
            {
                // Built on first use; after a failed build the next click tries again.
                if (_colorSubWin == null) BuildColorSubmenu(page);
                // Toggle trace for the time check that follows: a click while the panel is open
                // runs CloseColorPopup inside WireClick first, stamping _lastSubClose, so the
                // check sees under 0.05 s, resets the stamp to 0 and returns without reopening.
                if (_colorSubWin == null) { Plugin.Log.LogError("[l3] build failed"); return; }
                // a click that has just closed the panel must not reopen it
                if (Time.time - _lastSubClose < 0.05f) { _lastSubClose = 0f; return; }
                // apply the configured position and size
                try
                {
                    // Position, size and row widths are reapplied on every open, so changed panel
                    // settings show at the next open; example: width 560 makes each row 510 wide.
                    var rtw = _colorSubWin.gameObject.GetComponent<RectTransform>();
                    if (rtw != null) rtw.anchoredPosition3D = new Vector3(PanelX(), PanelY(), 110f);
                    _colorSubWin.SetSize(new Vector2(PanelW(), PanelH()));
                    for (int hi = 0; hi < _colorSubRowRTs.Count; hi++)
                        try { if (_colorSubRowRTs[hi] != null) _colorSubRowRTs[hi].sizeDelta = new Vector2(PanelW() - 50f, 44f); } catch { }
                }
                catch { }
                // Current-colour marks are refreshed before the window is shown.
                RefreshColorSubmenuMarks();
                _level3Open = true;
                _colorSubWin.SetVisible(true);
                Plugin.Log.LogInfo("[l3] opened (overlay mode)");
            }
            catch (Exception e) { Plugin.Log.LogError("[l3] open: " + e); }
        }

        private static void BuildColorSubmenu(CellMenu.CM_PageSettings page)
        {
            // Created under the moving content holder at the configured position, and not added to
            // m_allSettingsWindows.
            var win = page.m_guiLayer.AddRectComp(
                page.m_scrollwindowPrefab, GuiAnchor.MiddleCenter,
                new Vector2(PanelX(), PanelY()), page.m_movingContentHolder).TryCast<CellMenu.CM_ScrollWindow>();
            if (win == null) { Plugin.Log.LogError("[l3] window null"); return; }
            _colorSubWin = win;
            // Setup -> SetSize -> position
            try
            {
                win.Setup(page.transform);
                win.SetSize(new Vector2(PanelW(), PanelH()));
                // Hidden until OpenColorSubmenu shows it.
                win.SetVisible(false);
                // z=110 draws the panel above the page
                var rt = win.gameObject.GetComponent<RectTransform>();
                if (rt != null) rt.anchoredPosition3D = new Vector3(PanelX(), PanelY(), 110f);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[l3] setup: " + e.Message); }
            // header title
            try
            {
                var headers = win.m_headers;
                if (headers != null && headers.Length > 0 && headers[0] != null)
                {
                    var lbl = headers[0].GetComponentInChildren<TextMeshPro>();
                    if (lbl != null) lbl.SetText("弹轨颜色", true);
                }
            }
            catch { }

            var items = new Il2CppSystem.Collections.Generic.List<CellMenu.iScrollWindowContent>();
            // back row: no action of its own - the shared click handling closes the panel
            try
            {
                var back = CreateItem(page, win, items, "返回（效果）");
                if (back != null)
                {
                    // The back row loses its toggle widget and is resized like the preset rows, so
                    // its RectTransform is also kept in _colorSubRowRTs.
                    HideRowInputWidget(back);
                    WireClick(back, _ => { });
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[l3] back row: " + e.Message); }

            var names = TrajectoryBehaviour.PresetNames;
            var hexes = TrajectoryBehaviour.PresetHexes;
            _colorSubRowTmps.Clear();
            _colorSubRowRTs.Clear();
            // One row per preset up to the shorter array; each row's title TextMeshPro, possibly
            // null, is kept for RefreshColorSubmenuMarks.
            for (int i = 0; i < names.Length && i < hexes.Length; i++)
            {
                try
                {
                    var row = CreateItem(page, win, items, "颜色 · " + names[i] + "   " + hexes[i]);
                    if (row == null) continue;
                    HideRowInputWidget(row);
                    TextMeshPro rtmp = null;
                    try { var tt = row.transform.Find("Title/TitleText"); rtmp = tt != null ? tt.GetComponent<TextMeshPro>() : null; }
                    catch { }
                    _colorSubRowTmps.Add(rtmp);
                    // A copy of the loop variable, so each closure keeps its own preset index.
                    int idx = i;
                    // By the time this runs WireClick has already closed the panel; the pick
                    // stores the code, then updates the panel row's value text and the hex
                    // display.
                    WireClick(row, _ =>
                    {
                        try
                        {
                            TrajectoryCfg.ColorHex.Value = hexes[idx];
                            SetDropdownValueText();
                            UpdateHexDisplay();
                            Plugin.Log.LogInfo("[l3] picked -> " + hexes[idx]);
                        }
                        catch (Exception e) { Plugin.Log.LogError("[l3] pick: " + e.Message); }
                    });
                }
                catch (Exception e) { Plugin.Log.LogWarning("[l3] row " + i + ": " + e.Message); }
            }
            try
            {
                // UpdateContentItemVisibility runs after the rows are set.
                win.SetContentItems(items, 5f);
                win.UpdateContentItemVisibility();
            }
            catch (Exception e) { Plugin.Log.LogError("[l3] SetContentItems: " + e); }
            Plugin.Log.LogInfo("[l3] built rows=" + _colorSubRowTmps.Count);
        }

        // --- submenu row: toggle widget removed, row sized to the panel ---
        private static readonly List<TextMeshPro> _colorSubRowTmps = new List<TextMeshPro>();
        private static readonly List<RectTransform> _colorSubRowRTs = new List<RectTransform>();
        private static void HideRowInputWidget(CellMenu.CM_SettingsItem row)
        {
            try
            {
                // Destroys the toggle button's whole GameObject, while AddToggle destroys only the
                // component.
                var w = row.GetComponentInChildren<CellMenu.CM_SettingsToggleButton>();
                if (w != null) UnityEngine.Object.Destroy(w.gameObject);
            }
            catch { }
            try
            {
                var rt = row.gameObject.GetComponent<RectTransform>();
                if (rt != null)
                {
                    // Row width is the panel width minus 50, height 44; OpenColorSubmenu reapplies
                    // this through _colorSubRowRTs.
                    rt.sizeDelta = new Vector2(PanelW() - 50f, 44f);
                    _colorSubRowRTs.Add(rt);
                }
            }
            catch { }
        }

        private static void RefreshColorSubmenuMarks()
        {
            try
            {
                var names = TrajectoryBehaviour.PresetNames;
                var hexes = TrajectoryBehaviour.PresetHexes;
                int cur = TrajColorIndex();
                for (int i = 0; i < _colorSubRowTmps.Count && i < names.Length; i++)
                {
                    var tmp = _colorSubRowTmps[i];
                    if (tmp == null) continue;
                    // Only the row whose index matches TrajColorIndex gets the current marker.
                    // With a custom colour no row does.
                    tmp.text = names[i] + "   " + hexes[i] + (i == cur ? "  （当前）" : "");
                    // Text is tinted three quarters of the way from white to the preset colour;
                    // example: '#FF0000' gives (1, 0.25, 0.25). A code that fails to parse keeps
                    // the current text colour.
                    try { Color c; if (ColorUtility.TryParseHtmlString(hexes[i], out c)) tmp.color = Color.Lerp(Color.white, c, 0.75f); } catch { }
                }
            }
            catch { }
        }

        // custom popup: one row per preset under the wrapper's popup alignment node.
        private static void ShowColorPopup(CellMenu.CM_SettingsStringArrayDropdownButton wrapper, TextMeshPro rowValue, string[] names, string[] hexes)
        {
            try
            {
                // Closes the level-3 panel first, then needs the wrapper's alignment node and item
                // prefab; any missing piece logs an error and nothing is built.
                CloseColorPopup();
                if (wrapper == null) { Plugin.Log.LogError("[cp] wrapper null"); return; }
                var align = wrapper.m_popupWindowAlign;
                if (align == null) { Plugin.Log.LogError("[cp] PopupAlign null"); return; }
                var itemPrefab = wrapper.m_popupItemPrefab;
                if (itemPrefab == null) { Plugin.Log.LogError("[cp] popupItemPrefab null"); return; }

                int built = 0;
                // Rows sit at x 30, with y stepping down by 46 for each row built; example: the
                // third built row sits at y -92.
                float y = 0f;
                for (int i = 0; i < names.Length && i < hexes.Length; i++)
                {
                    try
                    {
                        var item = UnityEngine.Object.Instantiate<GameObject>(itemPrefab, align, false);
                        if (item == null) continue;
                        var cm = item.AddComponent<CellMenu.CM_Item>();
                        if (cm == null) continue;
                        // rows stacked 46 apart, drawn in front (z=100)
                        try { cm.RectTrans.anchoredPosition3D = new Vector3(30f, y, 100f); } catch { }
                        // Each row gets ForcePopupLayer(true, null) and SetupCMItem; success and
                        // cast failure are logged for the first row only.
                        try { cm.ForcePopupLayer(true, null); if (i == 0) Plugin.Log.LogInfo("[cp] ForcePopupLayer(true) ok"); }
                        catch (Exception e) { Plugin.Log.LogWarning("[cp] ForcePopupLayer: " + e.Message); }
                        // register the row as a cursor item
                        try
                        {
                            var csr = cm.TryCast<CellMenu.iCellMenuCursorItem>();
                            if (csr != null) { csr.SetupCMItem(); if (i == 0) Plugin.Log.LogInfo("[cp] SetupCMItem ok (cursor-registered)"); }
                            else if (i == 0) Plugin.Log.LogWarning("[cp] iCellMenuCursorItem cast failed");
                        }
                        catch (Exception e) { Plugin.Log.LogWarning("[cp] SetupCMItem: " + e.Message); }
                        // register the row with its scroll window so it receives clicks
                        try
                        {
                            // The page window stored by AddColorPopupDropdown is preferred. The
                            // nearest parent scroll window is used only when none was stored.
                            var win = _pageWindow;
                            if (win == null)
                            {
                                var wc = item.GetComponentInParent(Il2CppType.Of<CellMenu.CM_ScrollWindow>());
                                win = wc != null ? wc.TryCast<CellMenu.CM_ScrollWindow>() : null;
                            }
                            if (win != null) { win.AddNonContentItem(cm); if (i == 0) Plugin.Log.LogInfo("[cp] AddNonContentItem ok (clickable, no layout)"); }
                            else if (i == 0) Plugin.Log.LogWarning("[cp] no CM_ScrollWindow (static+parent both null)");
                        }
                        catch (Exception e) { Plugin.Log.LogWarning("[cp] AddNonContentItem: " + e.Message); }
                        // full-row-width collider per item
                        try
                        {
                            var ic = item.GetComponent<BoxCollider2D>();
                            // Collider 420 by 46 with offset 210, so it spans x 0 to 420 over the
                            // full row height.
                            if (ic != null) { ic.size = new Vector2(420f, 46f); ic.offset = new Vector2(210f, 0f); }
                        }
                        catch { }

                        TextMeshPro itemTmp = null;
                        try
                        {
                            var tc = item.GetComponentInChildren(Il2CppType.Of<TextMeshPro>());
                            itemTmp = tc != null ? tc.TryCast<TextMeshPro>() : null;
                            // Row text is 'name   code' in a red tint.
                            if (itemTmp != null) { itemTmp.text = names[i] + "   " + hexes[i]; itemTmp.color = new Color(0.95f, 0.35f, 0.35f); }
                        }
                        catch { }
                        int idx = i;
                        // A pick stores the preset code, writes the given value text when there is
                        // one, then closes; WireClick has already closed once before it runs.
                        WireClick(cm, _ =>
                        {
                            try { TrajectoryCfg.ColorHex.Value = hexes[idx]; if (rowValue != null) rowValue.text = names[idx] + "  " + hexes[idx]; Plugin.Log.LogInfo("[cp] picked -> " + hexes[idx]); }
                            catch (Exception e) { Plugin.Log.LogError("[cp] pick: " + e.Message); }
                            CloseColorPopup();
                        });
                        // Rows are tracked in _colorPopupItems. A non-empty list is what
                        // AddColorPopupDropdown's click handler reads as "popup open".
                        _colorPopupItems.Add(item);
                        built++;
                        y -= 46f;
                    }
                    catch (Exception e) { Plugin.Log.LogWarning("[cp] item " + i + ": " + e.Message); }
                }
                Plugin.Log.LogInfo("[cp] popup built, items=" + built + " align='" + align.gameObject.name + "'");
            }
            catch (Exception e) { Plugin.Log.LogError("[cp] ShowColorPopup: " + e); }
        }

        // --- RectTransform geometry dump ---
        private static void DumpRT(string tag, Transform tr)
        {
            try
            {
                if (tr == null) { Plugin.Log.LogInfo("[rt] " + tag + ": transform null"); return; }
                // Logs local position and scale, anchoring and pivot for a RectTransform, and
                // active state.
                string s = "pos=" + tr.localPosition + " scale=" + tr.localScale;
                var rt = tr.TryCast<RectTransform>();
                if (rt != null)
                    s += " sizeDelta=" + rt.sizeDelta + " anchoredPos=" + rt.anchoredPosition
                         + " anchorMin=" + rt.anchorMin + " anchorMax=" + rt.anchorMax + " pivot=" + rt.pivot;
                s += " active=" + tr.gameObject.activeSelf;
                Plugin.Log.LogInfo("[rt] " + tag + ": " + s);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[rt] " + tag + ": " + e.Message); }
        }

        // toggle row: item + toggle widget whose text shows on/off; a click flips
        // the value through getter/setter and refreshes all rows.
        private static void AddToggle(CellMenu.CM_PageSettings page, CellMenu.CM_ScrollWindow window,
            Il2CppSystem.Collections.Generic.List<CellMenu.iScrollWindowContent> items,
            string label, string tooltip, Func<bool> getter, Action<bool> setter)
        {
            try
            {
                var si = CreateItem(page, window, items, label);
                if (si == null) return;
                TextMeshPro lab = null;
                try
                {
                    // Removes the item's own toggle button component; the widget created below
                    // takes its place.
                    var tog = si.GetComponentInChildren<CellMenu.CM_SettingsToggleButton>();
                    if (tog != null) UnityEngine.Object.Destroy(tog);
                }
                catch { }
                try
                {
                    // A fresh toggle prefab instance becomes the on/off display, placed at x -325
                    // in the item's input anchor with a 550 by 50 collider.
                    var widget = UnityEngine.Object.Instantiate<GameObject>(si.m_toggleInputPrefab, si.m_inputAlign, false);
                    if (widget != null)
                    {
                        DumpRT("toggle", widget.transform);
                        var wi = widget.AddComponent<CellMenu.CM_Item>();
                        if (wi != null)
                        {
                            // left-column position
                            try { wi.RectTrans.anchoredPosition3D = new Vector3(-325f, 0f, 0f); } catch { }
                            // row-wide collider
                            try
                            {
                                var wbc = widget.GetComponent<BoxCollider2D>();
                                if (wbc != null)
                                {
                                    wbc.size = new Vector2(550f, 50f);
                                    wbc.offset = new Vector2(250f, -25f);   // left edge 0, right edge 550
                                }
                            }
                            catch { }
                            // then disable the first collider found on the widget
                            try
                            {
                                var wic = widget.GetComponentInChildren<Collider2D>();
                                if (wic != null) wic.enabled = false;
                            }
                            catch { }
                        }
                        // Its first TextMeshPro becomes the state label; without one the row still
                        // toggles but shows no state.
                        lab = widget.GetComponentInChildren<TextMeshPro>();
                        if (lab != null)
                        {
                            lab.fontStyle = lab.fontStyle | FontStyles.Bold;
                            lab.alignment = TextAlignmentOptions.Left;   // same line as the title
                        }
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning("[settings] toggle widget: " + e.Message); }
                // Registered and painted at creation, so it shows the current value before the
                // first click.
                var row = new BoolRow { label = lab, getter = getter };
                _rows.Add(row);
                Refresh(row);

                if (!string.IsNullOrEmpty(tooltip))
                {
                    try { si.TooltipInfo = new CellMenu.TooltipInfo { PositionType = CellMenu.TooltipPositionType.Overlap, TooltipHeader = label, TooltipText = tooltip, UseTooptip = true }; }
                    catch { }
                }
                Action<int> onClick = _ =>
                {
                    try
                    {
                        // Flip trace: getter true gives v false, the setter stores it, then every
                        // row repaints so rows bound to the same setting update together.
                        bool v = !getter();
                        setter(v);
                        RefreshRows();
                    }
                    catch (Exception e) { Plugin.Log.LogError("[settings] toggle click: " + e); }
                };
                WireClick(si, onClick);
            }
            catch (Exception e) { Plugin.Log.LogError("[settings] AddToggle failed: " + e); }
        }

        // own the item's press callback. Every press first closes the colour
        // panel and commits any running hex edit, then runs the row's action.
        private static void WireClick(CellMenu.CM_Item item, Action<int> onClick)
        {
            // Null items are skipped.
            if (item == null) return;
            // The order has effects: closing the panel first makes a second press on the colour
            // row close rather than reopen, and committing the hex edit first makes a press on the
            // hex row end editing, because StartHexEdit then hits its 0.05 s guard.
            Action<int> wrapped = id =>
            {
                try { CloseColorPopup(); } catch { }
                try { StopHexEdit(true); } catch { }
                try { if (onClick != null) onClick(id); }
                catch (Exception e) { if (Plugin.Log != null) Plugin.Log.LogError("[settings] click: " + e); }
            };
            try
            {
                // An empty UnityEvent is put in place when m_onBtnPress is null, before the
                // callback is set.
                if (item.m_onBtnPress == null)
                    item.m_onBtnPress = new UnityEngine.Events.UnityEvent();
            }
            catch (Exception e) { if (Plugin.Log != null) Plugin.Log.LogWarning("[settings] m_onBtnPress: " + e.Message); }
            try { item.SetOnBtnPressCallback(wrapped); }
            catch (Exception e) { if (Plugin.Log != null) Plugin.Log.LogError("[settings] SetOnBtnPressCallback: " + e); }
        }

        // on/off text and colour of one toggle row
        private static void Refresh(BoolRow row)
        {
            // Rows without a label are skipped; a throwing getter leaves the label as it was.
            if (row == null || row.label == null) return;
            try
            {
                bool on = row.getter();
                // Green for on, red for off.
                row.label.SetText(on ? "开" : "关", true);
                row.label.color = on ? new Color(0.35f, 0.9f, 0.45f) : new Color(0.9f, 0.4f, 0.4f);
            }
            catch { }
        }

        /// <summary>
        /// Walks _rows the same way RefreshRows does.
        /// </summary>
        public static void RefreshAll()
        {
            for (int i = 0; i < _rows.Count; i++) Refresh(_rows[i]);
        }

        private static string CurrentHex()
        {
            // A null config gives '#B478FF'; the result is trimmed and upper-cased but not
            // validated, so it can be any text.
            try { return (TrajectoryCfg.ColorHex.Value ?? "#B478FF").Trim().ToUpperInvariant(); }
            catch { return "#B478FF"; }
        }

        // enter hex edit mode; keys are then polled in HexEditTick.
        public static void StartHexEdit()
        {
            if (Time.time - _lastHexStop < 0.05f) return; // the click that just ended editing
            // Without display texts there is nowhere to show typing, so edit mode is not entered.
            if (_hexDisplayTmps.Count == 0) { Plugin.Log.LogWarning("[hex] no display tmp"); return; }
            HexEditing = true;
            var baseHex = CurrentHex();
            // The buffer starts as the stored code without '#'; example: '#B478FF' seeds 'B478FF',
            // so Backspace edits from there.
            _hexBuffer = baseHex.StartsWith("#") ? baseHex.Substring(1) : baseHex;
            UpdateHexDisplay();
            Plugin.Log.LogInfo("[hex] editing start, base=" + baseHex);
        }

        public static void StopHexEdit(bool commit)
        {
            // Only the first call after StartHexEdit acts; later calls return at once.
            if (!HexEditing) return;
            HexEditing = false;
            _lastHexStop = Time.time;
            try
            {
                // Commits only six valid hex digits, stored with '#' in upper case; a shorter
                // buffer, or Esc, leaves the config unchanged. Example: buffer 'ab12' on Enter is
                // discarded.
                if (commit && IsValidColorHex(_hexBuffer))
                {
                    var hex = "#" + _hexBuffer.ToUpperInvariant();
                    TrajectoryCfg.ColorHex.Value = hex;
                    ColorInputLastAccepted = hex;
                    SetDropdownValueText();
                    Plugin.Log.LogInfo("[hex] committed -> " + hex);
                }
            }
            catch { }
            // The display then shows the stored colour again.
            _hexBuffer = "";
            UpdateHexDisplay();
        }

        public static void HexEditTick()
        {
            if (!HexEditing) return;
            // If no display texts remain, editing ends without commit and without stamping
            // _lastHexStop.
            if (_hexDisplayTmps.Count == 0) { HexEditing = false; return; }
            try
            {
                // One key action per call, in priority order: Backspace, Enter or keypad Enter,
                // Escape, then the first hex key found down this frame; a seventh digit is
                // dropped. Example: buffer 'B478F' plus A gives 'B478FA', and further digits are
                // ignored.
                if (Input.GetKeyDown(KeyCode.Backspace))
                {
                    if (_hexBuffer.Length > 0) _hexBuffer = _hexBuffer.Substring(0, _hexBuffer.Length - 1);
                }
                else if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
                {
                    StopHexEdit(true);
                    return;
                }
                else if (Input.GetKeyDown(KeyCode.Escape))
                {
                    StopHexEdit(false);
                    return;
                }
                else
                {
                    for (int i = 0; i < _hexKeyMap.Length; i++)
                    {
                        if (Input.GetKeyDown(_hexKeyMap[i]))
                        {
                            if (_hexBuffer.Length >= 6) break;
                            _hexBuffer += _hexKeyChar[i];
                            break;
                        }
                    }
                }
            }
            catch { }
            // Refreshed on every call, which also keeps the cursor blink moving.
            UpdateHexDisplay();
        }

        private static void UpdateHexDisplay()
        {
            try
            {
                string disp;
                Color col;
                if (HexEditing)
                {
                    bool full = _hexBuffer.Length == 6;
                    // The cursor alternates every half second; example: Time.time 3.2 gives 6,
                    // even, so '_', and 3.7 gives 7, odd, so a space.
                    disp = "#" + _hexBuffer + (((int)(Time.time * 2f) % 2 == 0) ? "_" : " ");
                    // Colour preview appears only at six digits; before that the text stays
                    // near-white.
                    col = full ? ParseHexColor(_hexBuffer) : new Color(0.95f, 0.95f, 0.95f, 1f);
                }
                else
                {
                    // Outside editing the stored code is shown in its own colour.
                    disp = CurrentHex();
                    col = ParseHexColor(disp.TrimStart('#'));
                }
                for (int i = 0; i < _hexDisplayTmps.Count; i++)
                {
                    var t = _hexDisplayTmps[i];
                    if (t == null) continue;
                    t.text = disp;
                    try { t.color = col; } catch { }
                }
            }
            catch { }
        }

        private static Color ParseHexColor(string hex6)
        {
            // Prefixes '#' and uses Unity's HTML colour parser; text that does not parse gives the
            // same near-white as the unfinished buffer.
            try { Color c; if (ColorUtility.TryParseHtmlString("#" + hex6, out c)) return c; }
            catch { }
            return new Color(0.95f, 0.95f, 0.95f, 1f);
        }

        private static bool IsValidColorHex(string t)
        {
            // Accepts an optional leading '#' and then exactly six hex digits of either case;
            // example: 'B478FF' and '#b478ff' pass, 'B478F' and 'B478FG' fail.
            if (string.IsNullOrEmpty(t)) return false;
            if (t.StartsWith("#")) t = t.Substring(1);
            if (t.Length != 6) return false;
            for (int i = 0; i < 6; i++)
            {
                char c = t[i];
                bool ok = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
                if (!ok) return false;
            }
            return true;
        }

        // dropdown row: resting text = current value, neutral colour; one click
        // opens the level-3 colour submenu, a second click closes it; picking
        // writes the hex.
        private static void AddColorSubmenuRow(CellMenu.CM_PageSettings page, CellMenu.CM_ScrollWindow window,
            Il2CppSystem.Collections.Generic.List<CellMenu.iScrollWindowContent> items, string label, string tooltip)
        {
            try
            {
                // Builds the row that opens the level-3 colour window; the stock string-array
                // dropdown instance supplies its look and its value text.
                var si = CreateItem(page, window, items, label);
                if (si == null) { Plugin.Log.LogError("[dd3] CreateItem null"); return; }
                GameObject go = null;
                try { go = UnityEngine.Object.Instantiate<GameObject>(si.m_stringArrayDropdownInputPrefab, si.m_inputAlign, false); }
                catch (Exception e) { Plugin.Log.LogError("[dd3] instantiate: " + e.Message); }
                if (go == null) return;
                // the dropdown widget gets its own CM_Item, positioned in the left column
                try
                {
                    // Reuses a CM_Item on the instance or adds one, places it like the other
                    // left-column widgets and disables its child collider so the row receives the
                    // press.
                    var cmItem = go.GetComponent<CellMenu.CM_Item>();
                    if (cmItem == null) cmItem = go.AddComponent<CellMenu.CM_Item>();
                    if (cmItem != null)
                    {
                        try { var prt = cmItem.RectTrans; prt.anchoredPosition3D = new Vector3(-300f, 25f, 100.1f); prt.sizeDelta = new Vector2(600f, 50f); }
                        catch (Exception e) { Plugin.Log.LogWarning("[dd3] pos: " + e.Message); }
                        try { var pbc = go.GetComponent<BoxCollider2D>(); if (pbc != null) { pbc.size = new Vector2(550f, 50f); pbc.offset = new Vector2(250f, -25f); } } catch { }
                        try { var ibc = cmItem.GetComponentInChildren<Collider2D>(); if (ibc != null) ibc.enabled = false; } catch { }
                    }
                }
                catch (Exception e) { Plugin.Log.LogError("[dd3] CM_Item: " + e.Message); }
                // keep the prefab's dropdown wrapper and its popup entry prefab
                try
                {
                    // Keeps the wrapper and its popup item prefab in static fields; nothing here
                    // opens the wrapper's own popup.
                    var wc = go.GetComponentInChildren(Il2CppType.Of<CellMenu.CM_SettingsStringArrayDropdownButton>());
                    _ddWrapper = wc != null ? wc.TryCast<CellMenu.CM_SettingsStringArrayDropdownButton>() : null;
                    if (_ddWrapper != null) _ddEntryPrefab = _ddWrapper.m_popupItemPrefab;
                }
                catch (Exception e) { Plugin.Log.LogWarning("[dd3] wrapper: " + e.Message); }
                Plugin.Log.LogInfo("[dd3] entryPrefab=" + (_ddEntryPrefab != null) + " wrapperPopupWindow=" + (_ddWrapper != null && _ddWrapper.m_popupWindow != null));
                // The instance's first TextMeshPro becomes the value text kept current by
                // SetDropdownValueText.
                try { _ddValueText = go.GetComponentInChildren<TextMeshPro>(); } catch { }
                SetDropdownValueText();
                if (!string.IsNullOrEmpty(tooltip))
                {
                    try { si.TooltipInfo = new CellMenu.TooltipInfo { PositionType = CellMenu.TooltipPositionType.Overlap, TooltipHeader = label, TooltipText = tooltip, UseTooptip = true }; }
                    catch { }
                }
                // Opens the panel; a press while it is open closes it through WireClick and the
                // 0.05 s check in OpenColorSubmenu.
                WireClick(si, _ => { OpenColorSubmenu(page); });
                Plugin.Log.LogInfo("[dd3] row ready (click opens level-3 submenu)");
            }
            catch (Exception e) { Plugin.Log.LogError("[dd3] AddColorSubmenuRow: " + e); }
        }

        private static void SetDropdownValueText()
        {
            try
            {
                var val = _ddValueText;
                // Does nothing until AddColorSubmenuRow has found a value text.
                if (val == null) return;
                var names = TrajectoryBehaviour.PresetNames;
                var hexes = TrajectoryBehaviour.PresetHexes;
                int idx = TrajColorIndex();
                // The index is bounds-checked against both arrays; a colour that matches no preset
                // (-1) shows its code alone.
                if (idx >= 0 && idx < names.Length && idx < hexes.Length)
                {
                    val.text = names[idx] + "  " + hexes[idx];
                    val.color = new Color(0.95f, 0.95f, 0.95f, 1f);
                }
                else if (idx < 0) val.text = CurrentHex();
            }
            catch { }
        }
    }
}
