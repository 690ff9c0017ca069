/*
 * Draws line tracers for the local player's gun shots, plus hotkeys and panel input for testing
 * and colour. Each frame Update runs those helpers and TickTrails, then, if enabled, finds the
 * local inventory on a backoff timer, takes the wielded BulletWeapon and compares its last fire
 * time and a hash of the static ray-data fire position with last frame's values. A change calls
 * SpawnTrail, which takes the muzzle pose and raycasts an end point for CreateLine. CreateLine
 * records a LineRenderer in _trails, which TickTrails fades and destroys. After an empty hand,
 * another item or a gun switch, ResetSignals makes the next reading only initialise.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using CellMenu;

namespace EmissiveFX
{
    // ---------------------------------------------------------
    // 弹道效果 = 轨迹。
    // 开火探测：每帧比对两路信号（BulletWeapon.m_lastFireTime 与 Weapon.s_weaponRayData.fireAtPos），
    // 任一变化即视为开火，然后从 m_muzzleFlash（否则枪对象）transform 沿 forward
    // 画一条细长 LineRenderer 到 Physics.Raycast 命中点（或 maxDist），颜色=配置色，渐隐后销毁。
    // ---------------------------------------------------------
    public class TrajectoryBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Il2CppInterop wraps the native Unity object through this pointer constructor, so
        /// instances come from AddComponent rather than from new.
        /// </summary>
        public TrajectoryBehaviour(IntPtr ptr) : base(ptr) { }

        /// <summary>
        /// Cached local inventory; a destroyed native object compares equal to null through Unity's
        /// overloaded ==, which Update uses to trigger an immediate new search.
        /// </summary>
        private PlayerInventoryLocal _invLocal;
        /// <summary>
        /// Time.time at or after which Update searches for the inventory again: 60 s after a
        /// success, _failRetry seconds after a failure.
        /// </summary>
        private float _nextFindInv;
        private float _failRetry = 1f;     // 找不到 PlayerInventoryLocal 后的退避：1→2→4→…→15s
        private object _lastWeapon;
        private long _lastSignal = -1;
        private long _sigLogLast = -999;
        private int _signalMethod;
        private bool _methodLogged;
        private bool _invLogged;
        private float _sigLogNext;
        private float _weapLogNext;        // 手持枪探针日志的下一次时间戳（5s 一次）
        private float _lastDiag;

        private bool _selfTestDone;        // 自检只跑一次，避免反复 spawn

        private long _lastFireSig = long.MinValue, _lastRaySig = long.MinValue;  // 上次读到的两路信号，long.MinValue 表示"未初始化"
        /// <summary>
        /// Update skips detection while frameCount - _resetFrame &lt; 3, that is, on the reset
        /// frame and the two after it; -999 lets the first frames through.
        /// </summary>
        private int _resetFrame = -999;    // 上次 ResetSignals() 的 Time.frameCount，reset 后的几帧跳过检测
        /// <summary>
        /// Compared with bw.GetInstanceID() each frame; any difference stores the new ID and calls
        /// ResetSignals.
        /// </summary>
        private int _lastWeaponId;         // 上次手持枪的 InstanceID，用于检测换枪

        // 活体淡出列表（每帧在 TickTrails 里 inline 渐隐）
        private class Trail
        {
            /// <summary>
            /// The GameObject of lr is destroyed when the trail expires; mat is destroyed
            /// separately only when it is set.
            /// </summary>
            public LineRenderer lr;
            public Material mat;
            /// <summary>
            /// Only RGB is used when fading, so the colour captured at creation stays even if the
            /// configured colour changes later.
            /// </summary>
            public Color baseCol;
            /// <summary>
            /// t0 and life give the remaining fraction p = 1 - (now - t0) / max(0.05, life) in
            /// TickTrails.
            /// </summary>
            public float t0;
            public float life;
            public bool done;
        }
        /// <summary>
        /// Live trails in creation order; only CreateLine adds entries and only TickTrails removes
        /// them.
        /// </summary>
        private readonly List<Trail> _trails = new List<Trail>();
        /// <summary>
        /// Negative means the self test is not armed; CheckSelfTest sets it to Time.time plus the
        /// delay on its first run.
        /// </summary>
        private float _selfTestAt = -1f;

        // 色轮（"换色"热键循环预设）
        private int _colorIdx;
        /// <summary>
        /// The first cycle-key press syncs _colorIdx to the preset matching the current ColorHex;
        /// with no match it stays 0.
        /// </summary>
        private bool _colorIdxInit;

        // 每帧 inline 渐隐，代替独立 MonoBehaviour 组件
        private void TickTrails(float now)
        {
            // Iterates backwards so RemoveAt(i) does not shift entries that are still to be
            // visited.
            for (int i = _trails.Count - 1; i >= 0; i--)
            {
                Trail tr = _trails[i];
                // A null entry is dropped without any Destroy call.
                if (tr == null) { _trails.RemoveAt(i); continue; }
                try
                {
                    float dt = now - tr.t0;
                    // Example: life 1.5 with 0.75 s elapsed gives p = 0.5; the 0.05 floor keeps a
                    // tiny or zero life from dividing by zero.
                    float p = 1f - dt / Mathf.Max(0.05f, tr.life);
                    if (p <= 0f)
                    {
                        // Destroying the GameObject also removes its LineRenderer; the separate
                        // try blocks let the material cleanup and list removal run even if this
                        // Destroy throws.
                        if (tr.lr != null) { try { UnityEngine.Object.Destroy(tr.lr.gameObject); } catch { } }
                        if (tr.mat != null) { try { UnityEngine.Object.Destroy(tr.mat); } catch { } }
                        _trails.RemoveAt(i);
                        continue;
                    }
                    // Smoothstep of p: p = 0.5 gives 0.5 and p = 0.25 gives 0.25 * 0.25 * 2.5 =
                    // 0.156, so alpha changes slowly near the start and near the end.
                    float s = p * p * (3f - 2f * p);
                    Color c = new Color(tr.baseCol.r, tr.baseCol.g, tr.baseCol.b, s);
                    if (tr.lr != null) { try { tr.lr.startColor = c; tr.lr.endColor = c; } catch { } }
                    // Any exception while updating a trail removes it from the list without
                    // destroying its object.
                    if (tr.mat != null) { try { tr.mat.color = c; } catch { } }
                }
                catch { _trails.RemoveAt(i); continue; }
            }
        }
        /// <summary>
        /// The helpers and TickTrails run before the Enabled check, so hotkeys, the self test and
        /// fading of existing lines keep working while shot detection is off.
        /// </summary>
        private void Update()
        {
            try
            {
                PollColorInput();                            // 若插件面板色码框有新输入，更新配置
                CheckPanelNudge();                           // 方向键：色码面板打开时移动面板
                SettingsPage.HexEditTick();
                TickTrails(UnityEngine.Time.time);
                CheckSelfTest();                             // 一次性：启动后 N 秒自动画一根测试线
                CheckTestKey();                              // "测试"热键：手动按则立刻画一根线
                CheckColorKey();                             // "换色"热键：循环预设色
                CheckReloadColorKey();                       // "重载色"热键：从配置文件重读第一行 Color

                // An unbound Enabled entry is treated as off.
                if (TrajectoryCfg.Enabled == null || !TrajectoryCfg.Enabled.Value) return;
                float now = UnityEngine.Time.time;

                // The visible-cursor pause applies only while no inventory is cached; once one is
                // found, shots are tracked even with the cursor shown.
                if (_invLocal == null)
                {
                    bool cursorVisible = false;
                    try { cursorVisible = Cursor.visible; } catch { }
                    if (cursorVisible) return;               // 菜单中暂缓轮询
                }
                // A cached inventory that has been destroyed (scene change, respawn) is looked up
                // again at once rather than after the 60 s interval.
                if (now >= _nextFindInv || ((object)_invLocal != null && _invLocal == null))
                {
                    // FindLocalInventory scans every loaded PlayerInventoryLocal, so it runs on
                    // this timer rather than every frame.
                    PlayerInventoryLocal found = FindLocalInventory();
                    if (found != null) 
                    { 
                        _invLocal = found; 
                        // Even a working inventory is searched for again after 60 s, which picks
                        // up a different active instance if one has replaced it.
                        _nextFindInv = now + 60f; 
                        _failRetry = 1f; // 成功重置退避
                    }
                    else 
                    { 
                        _invLocal = null; 
                        // Backoff trace: failures at t = 0, 1, 3, 7 schedule retries at 1, 3, 7,
                        // 15 s; after that the step stays at 15 s.
                        _nextFindInv = now + _failRetry; 
                        // 指数退避：1s → 2s → 4s → … → 15s 上限
                        _failRetry = Mathf.Min(_failRetry * 2f, 15f); 
                    }
                }
                if (_invLocal == null) return;

                PlayerInventoryLocal inv = _invLocal;
                if (inv == null) return;                             // _invLocal 可能有过时的 IL2CPP 指针（菜单关闭 / 场景切换）
                // 探针：打印实际的 WieldedItem 类型
                if (TrajectoryCfg.LogDebug != null && TrajectoryCfg.LogDebug.Value && now >= _weapLogNext)
                {
                    // The wielded-item probe logs at most once every 5 s while debug logging is
                    // on.
                    _weapLogNext = now + 5f;
                    try
                    {
                        ItemEquippable wi = inv.WieldedItem;
                        if (wi == null)
                        {
                            Plugin.Log.LogInfo("[trajectory] wielded = NULL (手里没东西 / 在菜单)");
                        }
                        else
                        {
                            string typeName = "?";
                            try { typeName = wi.GetType().Name; } catch { }
                            // TryCast gives null rather than throwing when the item is not a
                            // BulletWeapon, which is what isBulletWeapon reports.
                            Gear.BulletWeapon probe = wi.TryCast<Gear.BulletWeapon>();
                            Plugin.Log.LogInfo("[trajectory] wielded type=" + typeName
                                + " isBulletWeapon=" + (probe != null));
                        }
                    }
                    catch (Exception ex) { try { Plugin.Log.LogError("[trajectory] wielded probe: " + ex.Message); } catch { } }
                }
                ItemEquippable wielded = inv.WieldedItem;
                // Empty hands reset the buffers, so picking a gun up again starts with an
                // initialising read instead of a comparison with stale values.
                if (wielded == null) { ResetSignals(); return; }

                // Only BulletWeapon items are tracked; any other wielded item also resets the
                // signals.
                Gear.BulletWeapon bw = wielded.TryCast<Gear.BulletWeapon>();
                if (bw == null) { ResetSignals(); return; }
                // 换了一把枪 → 重置信号缓冲，否则新枪的信号值会被误认为一次开火
                try
                {
                    // A failing ID lookup is swallowed, so detection continues with the previous
                    // ID.
                    int curId = bw.GetInstanceID();
                    if (curId != _lastWeaponId) { _lastWeaponId = curId; ResetSignals(); }
                }
                catch { }

                // 刚调过 ResetSignals() 的几帧：跳过 change-detection（让新枪的默认值稳定下来）
                if (UnityEngine.Time.frameCount - _resetFrame < 3) return;

                // 两路信号检测
                long fireSig = ReadSignalLastFire(bw);          // m_lastFireTime
                // Either reader returns -1 when its source cannot be read; -1 is neither compared
                // nor stored, so one failing source does not block the other.
                long raySig = ReadSignalRayData();             // Weapon.s_weaponRayData.fireAtPos 哈希

                bool changed = false;                      // 至少一路信号相对上次发生了变化
                // True only when both buffers still hold long.MinValue, i.e. the first read after
                // start-up or ResetSignals; that read stores values and draws nothing.
                bool wasUninit = (_lastFireSig == long.MinValue && _lastRaySig == long.MinValue);
                // A source counts only if it read now and has a stored value; e.g. last 12000 and
                // now 12350 (m_lastFireTime 12.35 s) marks a shot.
                if (fireSig >= 0 && _lastFireSig != long.MinValue) { if (fireSig != _lastFireSig) changed = true; }
                // Either source changing is enough, and both changing in one frame still counts as
                // one shot.
                if (raySig >= 0 && _lastRaySig != long.MinValue) { if (raySig != _lastRaySig) changed = true; }

                // 信号日志
                if (TrajectoryCfg.LogDebug != null && TrajectoryCfg.LogDebug.Value && (now >= _sigLogNext || changed))
                {
                    // Logs at most every 0.5 s, and also at once on each detected change.
                    _sigLogNext = now + 0.5f;
                    try { Plugin.Log.LogInfo("[trajectory] s1=" + fireSig + " (last=" + _lastFireSig + ")  s2=" + raySig + " (last=" + _lastRaySig + ")  fired=" + changed); }
                    catch { }
                }

                // 更新信号缓冲
                if (fireSig >= 0) _lastFireSig = fireSig;
                // Buffers are updated before the wasUninit and changed returns, so the next frame
                // always compares with this frame's readings.
                if (raySig >= 0) _lastRaySig = raySig;

                if (wasUninit) return;                             // 刚 (重) 初始化，不 spawn
                if (!changed) return;                              // 没开火

                // At most one trail per frame, however many shots happened since the previous
                // frame.
                SpawnTrail(bw, now);
            }
            catch (Exception e)
            {
                // An exception ends only this frame's work; the buffers keep their values and the
                // next frame runs normally.
                try { if (TrajectoryCfg.LogDebug != null && TrajectoryCfg.LogDebug.Value) Plugin.Log.LogError("[trajectory] Update: " + e.Message); } catch { }
            }
        }

        // ---------------------------------------------------------
        // 启动 N 秒后自动沿相机方向画 1 根测试线
        // ---------------------------------------------------------
        private void CheckSelfTest()
        {
            try
            {
                // Once _selfTestDone is set this returns at once, so at most one self-test line is
                // drawn per behaviour instance.
                if (_selfTestDone) return;
                if (TrajectoryCfg.SelfTestAfterSeconds == null) { _selfTestDone = true; return; }
                float sec = TrajectoryCfg.SelfTestAfterSeconds.Value;
                // A zero or negative delay turns the self test off for good in this instance.
                if (sec <= 0f) { _selfTestDone = true; return; }
                // The first pass only arms the timer; e.g. delay 5 at Time.time 2 draws on the
                // first frame at or after 7.
                if (_selfTestAt < 0f)
                {
                    _selfTestAt = UnityEngine.Time.time + sec;
                    Plugin.Log.LogInfo("[trajectory] selftest armed, will fire in " + sec + "s");
                    return;
                }
                if (UnityEngine.Time.time < _selfTestAt) return;
                // Marked done before drawing, so an exception below cannot cause another attempt.
                _selfTestDone = true;
                // Without a main camera the line starts at the world origin and points along +Z.
                Vector3 origin = Vector3.zero, dir = Vector3.forward;
                try
                {
                    Camera cam = Camera.main;
                    if (cam != null) { origin = cam.transform.position; dir = cam.transform.forward; }
                }
                catch (Exception e) { Plugin.Log.LogError("[trajectory] selftest camera: " + e.Message); }
                // The default end is 10 units out; a raycast hit within 100 units replaces it.
                Vector3 end = origin + dir * 10f;
                try
                {
                    RaycastHit hit;
                    if (Physics.Raycast(origin, dir, out hit, 100f)) end = hit.point;
                }
                catch (Exception e) { Plugin.Log.LogError("[trajectory] selftest raycast: " + e.Message); }
                try { Plugin.Log.LogInfo("[trajectory] selftest firing: origin=(" + origin.x.ToString("F2") + "," + origin.y.ToString("F2") + "," + origin.z.ToString("F2") + ") dir=(" + dir.x.ToString("F2") + "," + dir.y.ToString("F2") + "," + dir.z.ToString("F2") + ") end=(" + end.x.ToString("F2") + "," + end.y.ToString("F2") + "," + end.z.ToString("F2") + ")"); } catch { }
                CreateLine(origin, end);
                try { Plugin.Log.LogInfo("[trajectory] selftest done - CreateLine returned without exception"); } catch { }
            }
            catch (Exception e) { try { Plugin.Log.LogError("[trajectory] selftest: " + e.Message); } catch { } }
        }

        // ---------------------------------------------------------
        // "重载色"热键：重读配置文件，让手动改过的颜色立刻生效。
        // 实现：直接读配置文件，找到第一行 Color = #xxxxxx，写回 ColorHex。
        // ---------------------------------------------------------
        private void CheckReloadColorKey()
        {
            try
            {
                if (TrajectoryCfg.ReloadColorKey == null) return;
                // The key name is parsed case-insensitively into a KeyCode on every call; an empty
                // or unknown name leaves the key without effect.
                string raw = (TrajectoryCfg.ReloadColorKey.Value ?? "").Trim();
                if (raw.Length == 0) return;
                KeyCode kc;
                if (!Enum.TryParse<KeyCode>(raw, true, out kc)) return;
                // GetKeyDown is true only on the frame the key goes down, so holding it reloads
                // once.
                if (!Input.GetKeyDown(kc)) return;

                string path = null;
                try
                {
                    ConfigFile cf = TrajectoryCfg.CfgFileRef;
                    if (cf != null) path = cf.ConfigFilePath;
                }
                catch { }
                // Without a readable config path the reload stops after logging, and ColorHex is
                // left unchanged.
                if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
                {
                    try { Plugin.Log.LogError("[trajectory] reload color: config not found"); } catch { }
                    return;
                }

                // 逐行扫描：取第一个以 Color 开头、值为 #xxxxxx 的行
                string[] lines = System.IO.File.ReadAllLines(path);
                string newHex = null;
                foreach (string rawLine in lines)
                {
                    string line = rawLine.Trim();
                    // Lines beginning with # are comments in the config file and blank lines carry
                    // nothing, so both are skipped.
                    if (line.StartsWith("#") || line.Length == 0) continue;
                    // The match is case-sensitive and takes any key that begins with Color, so the
                    // first such line in the file with a usable value wins.
                    if (!line.StartsWith("Color")) continue;      // 只认 Color = #xxxxxx
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    string val = line.Substring(eq + 1).Trim();
                    // 去掉尾部 ## 之后注释
                    int hash = val.IndexOf("##");
                    // Example: '#FF4040 ## note' becomes '#FF4040'.
                    if (hash >= 0) val = val.Substring(0, hash).Trim();
                    // Only the # prefix and the length are checked here; extra characters are
                    // dropped, e.g. '#FF8C20FF' yields '#FF8C20'.
                    if (!val.StartsWith("#") || val.Length < 7) continue;
                    // 取前 7 个字符（#rrggbb）
                    newHex = val.Substring(0, 7);
                    break;  // 只取第一个有效的 Color 行
                }

                if (newHex == null)
                { try { Plugin.Log.LogError("[trajectory] reload color: no valid Color line"); } catch { } return; }
                // Trails drawn after this use the new colour; existing trails keep the colour they
                // were created with.
                try { TrajectoryCfg.ColorHex.Value = newHex; } catch { }
                try { Plugin.Log.LogInfo("[trajectory] reloaded color -> " + newHex); } catch { }
            }
            catch (Exception e)
            {
                try { Plugin.Log.LogError("[trajectory] reload color: " + e.Message); } catch { }
            }
        }

        // ---------------------------------------------------------
        // 方向键：色码面板打开时，按 20 单位移动面板
        // ---------------------------------------------------------
        private void CheckPanelNudge()
        {
            try
            {
                if (!SettingsPage.IsColorPanelOpen) return;   // 面板没开，不处理
                float dx = 0f, dy = 0f;
                // When opposite keys go down on the same frame the later check wins, Right over
                // Left and Down over Up; one horizontal and one vertical key move diagonally.
                if (Input.GetKeyDown(KeyCode.LeftArrow))  dx = -20f;
                if (Input.GetKeyDown(KeyCode.RightArrow)) dx =  20f;
                if (Input.GetKeyDown(KeyCode.UpArrow))    dy =  20f;
                if (Input.GetKeyDown(KeyCode.DownArrow))  dy = -20f;
                if (dx != 0f || dy != 0f)
                {
                    SettingsPage.NudgePanel(dx, dy);       // 调 SettingsPage 的静态 helper 移动面板
                }
            }
            catch { }
        }

        // ---------------------------------------------------------
        // 游戏内 HEX 色码框 输入 → 插件 Color 配置
        // ---------------------------------------------------------
        private float _ciNext;
        /// <summary>
        /// Last normalised hex taken from the field; a value is applied once, so a colour later set
        /// by a hotkey is not overwritten while the field keeps showing the old text.
        /// </summary>
        private string _ciLast = "";
        private void PollColorInput()
        {
            try
            {
                float now = UnityEngine.Time.time;
                // 4 Hz 轮询就够了
                if (now < _ciNext) return;
                // Throttles the poll to at most four checks per second.
                _ciNext = now + 0.25f;

                CM_SettingsInputField f = SettingsPage.ColorInputField;
                if (f == null) return;
                string tgt = null;
                // A failing field read ends this poll.
                try { tgt = f.m_currentValue; } catch { return; }
                if (string.IsNullOrEmpty(tgt)) return;

                tgt = tgt.Trim();
                // 支持 #rrggbb 与 rrggbb 两种输入
                string hex = null;
                // '#ff8c20xx' gives '#ff8c20' and 'ff8c20' gives '#ff8c20'; '#ff8' or 'ff8c2' give
                // nothing.
                if (tgt.StartsWith("#") && tgt.Length >= 7) hex = tgt.Substring(0, 7);
                else if (tgt.Length >= 6 && !tgt.StartsWith("#")) hex = "#" + tgt.Substring(0, 6);
                if (hex == null) return;

                // 验证 hex（六位十六进制）
                for (int i = 1; i < 7; i++)
                {
                    // Positions 1 to 6 must be hex digits; any other character ends the poll
                    // without updating _ciLast.
                    char ch = hex[i];
                    bool ok = (ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f') || (ch >= 'A' && ch <= 'F');
                    if (!ok) return;
                }
                // Upper-casing makes '#ff8c20' and '#FF8C20' compare equal with _ciLast and with
                // the configured value.
                hex = hex.ToUpperInvariant();
                if (hex == _ciLast) return;              // 已经应用
                _ciLast = hex;

                string cur = (TrajectoryCfg.ColorHex.Value ?? "").Trim().ToUpperInvariant();
                // When it already matches the configuration nothing is written or logged, but
                // _ciLast has been updated.
                if (hex == cur) return;
                try { TrajectoryCfg.ColorHex.Value = hex; } catch { }
                try { Plugin.Log.LogInfo("[trajectory] color input -> " + hex); } catch { }
            }
            catch { }
        }

        // 色轮：14 个预设色，按 "换色" 热键依次切换
        public static readonly string[] PresetNames = new string[] {
            "紫（默认）", "深紫", "品红", "玫红", "熔岩红", "橙", "暖金", "亮黄",
            "嫩绿", "荧光绿", "青", "电蓝", "宝蓝", "纯白"
        };
        /// <summary>
        /// Index-aligned with PresetNames, each with 14 entries; CheckColorKey wraps with modulo
        /// over this array's length.
        /// </summary>
        private static readonly string[] PRESET_COLORS = new string[] {
            "#B478FF",   // 紫（默认）
            "#8C4BFF",   // 深紫
            "#FF40C0",   // 品红
            "#FF2080",   // 玫红
            "#FF4040",   // 熔岩红
            "#FF8C20",   // 橙
            "#FFC040",   // 暖金
            "#FFE040",   // 亮黄
            "#7CFF3C",   // 嫩绿
            "#40FF80",   // 荧光绿
            "#40FFE0",   // 青
            "#40C8FF",   // 电蓝
            "#2E7BFF",   // 宝蓝
            "#FFFFFF"    // 纯白
        };
        /// <summary>
        /// Exposes the preset array that the colour cycle steps through, in the same order as
        /// PresetNames.
        /// </summary>
        public static string[] PresetHexes { get { return PRESET_COLORS; } }

        private void CheckColorKey()
        {
            try
            {
                if (TrajectoryCfg.CycleColorKey == null) return;
                string raw = (TrajectoryCfg.CycleColorKey.Value ?? "").Trim();
                if (raw.Length == 0) return;
                KeyCode kc;
                if (!Enum.TryParse<KeyCode>(raw, true, out kc)) return;
                if (!Input.GetKeyDown(kc)) return;
                // The one-time sync compares the trimmed, upper-cased config value with each
                // preset; after that the index is not resynced, so colours set by the panel or the
                // reload key do not move the cycle position.
                if (!_colorIdxInit)
                {
                    _colorIdxInit = true;
                    string cur = (TrajectoryCfg.ColorHex.Value ?? "").Trim().ToUpperInvariant();
                    for (int i = 0; i < PRESET_COLORS.Length; i++)
                    {
                        if (PRESET_COLORS[i].ToUpperInvariant() == cur) { _colorIdx = i; break; }
                    }
                }
                // With config #FFFFFF (index 13) the press wraps to (13 + 1) % 14 = 0, #B478FF;
                // with no matching colour the index stays 0 and the press gives #8C4BFF.
                _colorIdx = (_colorIdx + 1) % PRESET_COLORS.Length;
                string hex = PRESET_COLORS[_colorIdx];
                try { TrajectoryCfg.ColorHex.Value = hex; } catch { }
                try { Plugin.Log.LogInfo("[trajectory] color -> " + hex); } catch { }
            }
            catch { }
        }

        // ---------------------------------------------------------
        // 测试热键 → 立刻沿相机方向调 CreateLine 画一条 trail（长度为 MaxDistance 或命中点）
        // 用来区分"画线链路死了" vs "枪没触发"
        // ---------------------------------------------------------
        private void CheckTestKey()
        {
            try
            {
                if (TrajectoryCfg.TestKey == null) return;
                string raw = (TrajectoryCfg.TestKey.Value ?? "").Trim();
                if (raw.Length == 0) return;
                KeyCode kc;
                if (!Enum.TryParse<KeyCode>(raw, true, out kc)) return;
                if (!Input.GetKeyDown(kc)) return;

                Vector3 origin = Vector3.zero, dir = Vector3.forward;
                // Without a main camera the line starts at the world origin and points along +Z.
                try { Camera cam = Camera.main; if (cam != null) { origin = cam.transform.position; dir = cam.transform.forward; } } catch { }
                float maxDist = 100f;
                // If MaxDistance cannot be read, 100 is kept; values below 1 are raised to 1.
                try { maxDist = Mathf.Max(1f, TrajectoryCfg.MaxDistance.Value); } catch { }
                Vector3 end = origin + dir * maxDist;
                try
                {
                    RaycastHit hit;
                    if (Physics.Raycast(origin, dir, out hit, maxDist)) end = hit.point;
                }
                catch { }
                // This ignores the Enabled setting, because Update checks Enabled only after the
                // hotkeys.
                CreateLine(origin, end);
                try { Plugin.Log.LogInfo("[trajectory] TEST KEY " + raw + " -> trail spawned"); } catch { }
            }
            catch (Exception ex) { try { Plugin.Log.LogError("[trajectory] test key: " + ex.Message); } catch { } }
        }

        private PlayerInventoryLocal FindLocalInventory()
        {
            try
            {
                // FindObjectsOfTypeAll also returns inactive objects, hence the activeInHierarchy
                // filter below.
                var all = Resources.FindObjectsOfTypeAll(Il2CppType.Of<PlayerInventoryLocal>());
                if (all == null) return null;
                PlayerInventoryLocal best = null;
                int n = 0;
                // 失效的 IL2CPP 实例可能让访问或 TryCast 抛异常：逐个防护
                try { n = all.Length; } catch { n = 0; }
                for (int i = 0; i < n; i++)
                {
                    PlayerInventoryLocal cand = null;
                    // An entry whose TryCast throws or returns null is skipped.
                    try { cand = all[i].TryCast<PlayerInventoryLocal>(); } catch { continue; }
                    if (cand == null) continue;
                    try
                    {
                        GameObject go = cand.gameObject;
                        if (go == null) continue;
                        if (!go.activeInHierarchy) continue;
                    }
                    catch { continue; }
                    // The first active inventory in array order is taken; any others are ignored.
                    best = cand;
                    break;
                }
                // The success message is logged once per behaviour instance.
                if (best != null && !_invLogged)
                {
                    _invLogged = true;
                    Plugin.Log.LogInfo("[trajectory] found local PlayerInventoryLocal");
                }
                return best;
            }
            catch (Exception e)
            {
                try { Plugin.Log.LogError("[trajectory] FindLocalInventory: " + e.Message); } catch { }
                return null;
            }
        }

        // 返回一个"开火信号值"，值变化即表示发生了一次射击。
        // 优先级：m_lastFireTime → Weapon.s_weaponRayData.fireAtPos 哈希。
        private long ReadFireSignal(Gear.BulletWeapon bw, float now)
        {
            // 机制 1：m_lastFireTime
            try
            {
                float t = bw.m_lastFireTime;
                if (_signalMethod == 0) { _signalMethod = 1; LogMethodOnce("m_lastFireTime"); }
                return (long)(t * 1000f);
            }
            catch { }
            // 机制 2：Weapon.s_weaponRayData（静态字段）
            try
            {
                Weapon.WeaponHitData d = Weapon.s_weaponRayData;
                if (d != null)
                {
                    Vector3 f = d.fireAtPos;
                    long h = ((long)(f.x * 64f) ^ ((long)(f.y * 64f) << 18) ^ ((long)(f.z * 64f) << 36)) & long.MaxValue;
                    if (_signalMethod == 0) { _signalMethod = 2; LogMethodOnce("Weapon.s_weaponRayData.fireAtPos"); }
                    return h;
                }
            }
            catch { }
            return -1;
        }

        // 重置开火信号缓冲（空手、非枪械、换枪时调用）
        // _lastFireSig/_lastRaySig = long.MinValue 后，下一次读取只做初始化，不会画线
        private void ResetSignals()
        {
            _lastFireSig = long.MinValue;
            _lastRaySig = long.MinValue;
            // Recording the frame makes Update skip detection for this frame and the next two.
            _resetFrame = UnityEngine.Time.frameCount;
        }

        // 两路信号：
        // s1（fireSig）= BulletWeapon.m_lastFireTime（毫秒）
        // s2（raySig）= Weapon.s_weaponRayData.fireAtPos 哈希
        private long ReadSignalLastFire(Gear.BulletWeapon bw)
        {
            // Seconds become whole milliseconds: 12.3456 s gives 12345, so two fire times within
            // the same millisecond give equal signals.
            try { return (long)(bw.m_lastFireTime * 1000f); }
            catch { return -1; }
        }

        private long ReadSignalRayData()
        {
            try
            {
                // Static data read independently of bw, so it carries no tie to the gun passed to
                // ReadSignalLastFire.
                Weapon.WeaponHitData d = Weapon.s_weaponRayData;
                if (d == null) return -1;
                Vector3 f = d.fireAtPos;
                // Coordinates are scaled by 64, giving 1/64-unit resolution, and packed at bit
                // offsets 0, 18 and 36. For example, (1,2,3) gives 64 ^ (128<<18) ^ (192<<36). The
                // sign bit is cleared, so a negative coordinate is not taken for an unreadable signal.
                return ((long)(f.x * 64f) ^ ((long)(f.y * 64f) << 18) ^ ((long)(f.z * 64f) << 36)) & long.MaxValue;
            }
            catch { return -1; }
        }


        // -------- 全局共享材质 ----------
        // 避免每根轨迹单独 Shader.Find / new Material；颜色由 LineRenderer 的 startColor/endColor 区分
        private static Material _sharedMat;
        /// <summary>
        /// Static, so every behaviour instance and every trail share one material; shaders are
        /// tried in the listed order.
        /// </summary>
        private static Material GetSharedMaterial()
        {
            // Unity's == also treats a destroyed material as null, so a destroyed one is rebuilt
            // here.
            if (_sharedMat != null) return _sharedMat;
            try
            {
                Shader sh = Shader.Find("Sprites/Default");
                if (sh == null) sh = Shader.Find("Unlit/Color");
                if (sh == null) sh = Shader.Find("Legacy Shaders/Particles/Additive");
                if (sh != null) _sharedMat = new Material(sh);
            }
            catch { }
            // When none of the shaders is found this returns null and the next call tries the
            // lookup again.
            return _sharedMat;
        }

        private void LogMethodOnce(string name)
        {
            if (_methodLogged) return;
            _methodLogged = true;
            try { Plugin.Log.LogInfo("[trajectory] fire signal = " + name); }
            catch { }
        }

        // -------- 生成轨迹 ----------
        // 从枪口位置沿 forward 发 Physics.Raycast，命中点（或 maxDist 处）为终点，画一条线。
        private void SpawnTrail(Gear.BulletWeapon bw, float now)
        {
            try
            {
                Vector3 origin, dir;
                // Without a muzzle or gun transform no trail is drawn, and the shot is not retried
                // because the buffers already hold the new readings.
                if (!TryGetMuzzle(bw, out origin, out dir)) return;
                float maxDist = 200f;
                // 200 applies only when MaxDistance cannot be read; values below 1 are raised to
                // 1.
                try { maxDist = Mathf.Max(1f, TrajectoryCfg.MaxDistance.Value); } catch { }
                Vector3 end = origin + dir * maxDist;
                try
                {
                    RaycastHit hit;
                    // A hit within maxDist shortens the line to the hit point; otherwise it ends
                    // maxDist along dir.
                    if (Physics.Raycast(origin, dir, out hit, maxDist)) end = hit.point;
                }
                catch { }
                CreateLine(origin, end);
            }
            catch (Exception e)
            {
                try { if (TrajectoryCfg.LogDebug != null && TrajectoryCfg.LogDebug.Value) Plugin.Log.LogError("[trajectory] SpawnTrail: " + e.Message); } catch { }
            }
        }

        // 取枪口原点 + forward（单位向量）
        // 优先级：m_muzzleFlash.transform > bw.transform
        private bool TryGetMuzzle(Gear.BulletWeapon bw, out Vector3 origin, out Vector3 dir)
        {
            // Outputs are set first so every return path leaves defined values, as out parameters
            // require.
            origin = Vector3.zero; dir = Vector3.forward;
            try
            {
                // If m_muzzleFlash or its transform is unavailable, the gun's own transform is
                // used instead.
                EX_SpriteMuzzleFlash mf = bw.m_muzzleFlash;
                if (mf != null)
                {
                    Transform t = mf.transform;
                    // The muzzle flash transform gives the barrel tip and facing; origin and dir
                    // are set only when it is present.
                    if (t != null) { origin = t.position; dir = t.forward; return true; }
                }
            }
            catch { }
            try
            {
                Transform t = bw.transform;
                // Fallback: the gun's own position and forward when no muzzle flash transform is
                // available.
                if (t != null) { origin = t.position; dir = t.forward; return true; }
            }
            catch { }
            return false;
        }

        // 从 origin 到 hitPos 画一条 LineRenderer 轨迹，登记到 _trails 里渐隐后销毁
        private void CreateLine(Vector3 origin, Vector3 hitPos)
        {
            float life = 1.5f, width = 0.02f;
            float startMul = 1.0f, endMul = 0.35f;
            // Each config read falls back to its default if it throws; Lifetime is clamped to
            // 0.1-10 s, so 30 becomes 10.
            try { life = Mathf.Clamp(TrajectoryCfg.Lifetime.Value, 0.1f, 10f); } catch { }
            try { width = Mathf.Clamp(TrajectoryCfg.Width.Value, 0.001f, 1f); } catch { }
            // Widths are width times these multipliers: with the defaults, 0.02 * 1.0 = 0.02 at
            // the muzzle and 0.02 * 0.35 = 0.007 at the end.
            try { startMul = Mathf.Max(0.01f, TrajectoryCfg.StartWidthMul.Value); } catch { }
            try { endMul = Mathf.Max(0.01f, TrajectoryCfg.EndWidthMul.Value); } catch { }
            // The colour is captured once here and kept for the trail's whole life.
            Color col = TrajectoryCfg.ParseColor();

            GameObject go = new GameObject("EmissiveFX_Trail");
            // DontDestroyOnLoad 以防被场景卸载
            try { UnityEngine.Object.DontDestroyOnLoad(go); } catch { }

            // 用 Il2CppType 版本的 AddComponent 再 TryCast
            LineRenderer lr = null;
            try
            {
                Component comp = go.AddComponent(Il2CppType.Of<LineRenderer>());
                if (comp != null) lr = comp.TryCast<LineRenderer>();
            }
            catch (Exception e) { try { Plugin.Log.LogError("[trajectory] AddComponent LineRenderer: " + e.Message); } catch { } }
            // Without a LineRenderer the empty GameObject is destroyed and no trail is registered.
            if (lr == null)
            {
                try { UnityEngine.Object.Destroy(go); } catch { }
                return;
            }

            // Two world-space points; with View alignment the flat strip turns to face the camera.
            lr.positionCount = 2;
            lr.SetPosition(0, origin);
            lr.SetPosition(1, hitPos);
            lr.startWidth = width * startMul;
            lr.endWidth = width * endMul;
            lr.useWorldSpace = true;
            lr.numCapVertices = 2;           // 两端圆头
            lr.alignment = LineAlignment.View;

            // 使用共享材质
            Material mat = GetSharedMaterial();
            if (mat != null) { try { lr.sharedMaterial = mat; } catch { } }
            try { lr.startColor = col; lr.endColor = col; } catch { }
            // The shared material, which every live trail uses, keeps a white tint, so it neither
            // darkens this colour nor re-tints older trails. Each trail's own colour and fade go
            // through startColor and endColor.
            try { if (mat != null) mat.color = Color.white; } catch { }

            try
            {
                // mat stays null, so TickTrails destroys only the GameObject and leaves the shared
                // material alone; the fade starts from the current time.
                _trails.Add(new Trail { lr = lr, mat = null, baseCol = col, t0 = UnityEngine.Time.time, life = life });
            }
            catch (Exception e) { try { Plugin.Log.LogError("[trajectory] register trail: " + e.Message); } catch { } }

            // The debug line records endpoints, lifetime, width and the configured colour text for
            // each trail.
            if (TrajectoryCfg.LogDebug != null && TrajectoryCfg.LogDebug.Value)
            {
                try { Plugin.Log.LogInfo("[trajectory] trail " + origin.x.ToString("F2") + "," + origin.y.ToString("F2") + "," + origin.z.ToString("F2") + " -> " + hitPos.x.ToString("F2") + "," + hitPos.y.ToString("F2") + "," + hitPos.z.ToString("F2") + " life=" + life.ToString("F2") + " w=" + width.ToString("F3") + " col=" + TrajectoryCfg.ColorHex.Value); } catch { }
            }
        }
    }
}

namespace EmissiveFX
{
    // 武器槽分类：主 Primary · 特 Special · 道 Tool · 近 Melee · 其 Other
    public enum SlotKind
    {
        /// <summary>
        /// Explicit values fix each kind's integer, so code that stores or compares these as ints
        /// does not depend on member order.
        /// </summary>
        Primary = 0,
        Special = 1,
        Tool = 2,
        Melee = 3,
        Other = 4
    }
}

namespace EmissiveFX
{
    // ---------------------------------------------------------
    // 挂在 LineRenderer 对象上的渐隐组件：按 S 形曲线降低 alpha，寿命结束后销毁对象
    // ---------------------------------------------------------
    public class TrajectoryFade : MonoBehaviour
    {
        /// <summary>
        /// Found in Init on the same GameObject by GetComponent; it stays null if no LineRenderer
        /// is attached.
        /// </summary>
        private LineRenderer _lr;
        private Material _mat;
        private Color _base;
        private float _t0;
        private float _life = 1.5f;

        public TrajectoryFade(IntPtr ptr) : base(ptr) { }

        /// <summary>
        /// Call after the LineRenderer is on this GameObject, because the lookup happens here; the
        /// fade timer starts at this call.
        /// </summary>
        public void Init(Color c, float life)
        {
            _base = c;
            // The 0.05 s floor keeps the division in Update away from zero.
            _life = Mathf.Max(0.05f, life);
            _t0 = UnityEngine.Time.time;
            try
            {
                Component comp = base.GetComponent(Il2CppType.Of<LineRenderer>());
                if (comp != null) _lr = comp.TryCast<LineRenderer>();
            }
            catch { }
            // LineRenderer.material returns an instance of the renderer's material, so setting
            // _mat.color tints only this line.
            try { if (_lr != null) _mat = _lr.material; } catch { }
        }

        private void Update()
        {
            float dt = UnityEngine.Time.time - _t0;
            float p = 1f - dt / _life;                 // 剩余比例 [1..0]
            if (p <= 0f)
            {
                // Destroying the GameObject also removes this component and the LineRenderer.
                UnityEngine.Object.Destroy(base.gameObject);
                return;
            }
            // S 形曲线衰减
            float s = p * p * (3f - 2f * p);
            // The same smoothstep as TickTrails; e.g. p = 0.25 gives alpha 0.156, with RGB kept
            // from Init.
            Color c = new Color(_base.r, _base.g, _base.b, s);
            try { if (_lr != null) { _lr.startColor = c; _lr.endColor = c; } } catch { }
            try { if (_mat != null) _mat.color = c; } catch { }
        }
    }
}
