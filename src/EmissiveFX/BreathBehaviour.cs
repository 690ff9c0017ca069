/*
 * Drives a pulsing glow on the local player's gear and on other item and agent renderers by
 * rewriting each renderer's "_EmissiveColor" through a MaterialPropertyBlock, so shared materials
 * are left unchanged. Every 0.2 s RefreshGear rebuilds the held set from the item the cached local
 * inventory wields. Scan, run on a schedule picked by the scan-mode setting, fills the scene
 * cache. Both go through TryMakeTarget, which filters renderers and reuses Targets by native
 * pointer, and MergeTargets joins both lists into one de-duplicated list. Each frame ComputeFrame
 * sets the frame-wide gain and Pulse writes a scaled colour to each live target. Health and
 * stamina, read from components above the inventory, shape the heartbeat and low-health effects.
 */
using System;
using System.Collections.Generic;
using Player;
using UnityEngine;
using Il2CppInterop.Runtime;

namespace EmissiveFX
{
    /// <summary>
    /// Unity component that owns all target lists and timers, so its state lives for as long as the
    /// component does.
    /// </summary>
    public class BreathBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Il2CppInterop creates the managed wrapper around the native object through this pointer
        /// constructor.
        /// </summary>
        public BreathBehaviour(IntPtr ptr) : base(ptr) { }

        /// <summary>
        /// Next Time.time at which RefreshGear may run, so the gear check happens about five times
        /// a second rather than every frame.
        /// </summary>
        private float _gearTimer;
        private int _lastGearPtr;
        /// <summary>
        /// Local player's inventory. When null, RefreshGear searches for it again at most every 3
        /// s. Scan can also set it, and any exception in RefreshGear clears it.
        /// </summary>
        private PlayerInventoryLocal _cachedInv;
        /// <summary>
        /// Transform of the wielded item, or null when nothing is wielded or no inventory is known.
        /// ComputeAlong measures positions in its local space.
        /// </summary>
        private Transform _wieldedTf;

        // While no inventory is cached we look for it again on a slow interval.
        private readonly List<Target> _scanCache = new List<Target>();
        /// <summary>
        /// Targets built from the renderers under the wielded item. They are rebuilt when the
        /// wielded pointer changes, and ReleaseHeld restores their colours before clearing them.
        /// </summary>
        private readonly List<Target> _heldTargets = new List<Target>();
        /// <summary>
        /// Pointer keys already added during the current MergeTargets pass, so a renderer found by
        /// both the scan and the held set goes into _targets only once.
        /// </summary>
        private readonly HashSet<long> _merged = new HashSet<long>();
        /// <summary>
        /// Pointer-to-Target cache that lets a renderer keep its phase and base colour across
        /// scans. It is emptied whole once it grows past 4000 entries.
        /// </summary>
        private readonly Dictionary<long, Target> _known = new Dictionary<long, Target>();
        /// <summary>
        /// The merged list that Pulse and ClearOverrides walk; MergeTargets rebuilds it with
        /// scan-cache targets first, then held ones.
        /// </summary>
        private readonly List<Target> _targets = new List<Target>();
        private long _cachedItemPtr;         // wielded item pointer the current held set was built for
        /// <summary>
        /// Earliest Time.time for the next inventory search while _cachedInv is null.
        /// </summary>
        private float _nextInvRetry;
        /// <summary>
        /// Number of FindLocalInventory calls so far; only reported in the gear log.
        /// </summary>
        private int _invQueryCount;
        /// <summary>
        /// Count of owner objects visited by the last Scan, reported in its log line.
        /// </summary>
        private int _owners;

        private int _invDropped;
        private float _invStaleTimer;
        private float _gearLogTimer;
        private float _rescanFallbackTimer;
        /// <summary>
        /// Time.time of the last scan. Zero means no scan has run yet, which confirmed mode treats
        /// as due.
        /// </summary>
        private float _lastScanTime;

        /// <summary>
        /// Damage component of the local player, found lazily above the inventory and cleared when
        /// reading it throws.
        /// </summary>
        private Dam_SyncedDamageBase _playerDmg;
        /// <summary>
        /// Health fraction in 0..1. It starts at full so low-health effects stay calm until a real
        /// sample arrives.
        /// </summary>
        private float _healthRel = 1f;
        /// <summary>
        /// Index into HealthHz and HealthPeak, 0..4. It starts at 4, the band for 80% health and
        /// above.
        /// </summary>
        private int _healthStage = 4;
        private float _healthTimer;
        /// <summary>
        /// Beats per second for each health stage: stage 0 (below 20% health) beats at 2 Hz, stage
        /// 4 at 0.5 Hz.
        /// </summary>
        private static readonly float[] HealthHz = { 2.0f, 1.55f, 1.15f, 0.8f, 0.5f };
        /// <summary>
        /// Multiplier on the configured maximum for each stage, so at stage 0 the peak can reach
        /// 1.55 times CfgMax.
        /// </summary>
        private static readonly float[] HealthPeak = { 1.55f, 1.35f, 1.18f, 1.03f, 0.95f };

        private PlayerStamina _playerStamina;
        private float _staminaRel = 1f;
        /// <summary>
        /// Last slot tally logged by Reclassify; a new line is written only when it differs.
        /// </summary>
        private string _lastTally = string.Empty;
        /// <summary>
        /// Fatigue in 0..1 from the stamina component; it speeds up and sharpens the heartbeat.
        /// </summary>
        private float _tiredness;
        /// <summary>
        /// Heartbeat phase in 0..1, advanced by frame time so a change of rate bends the speed
        /// without jumping the pulse.
        /// </summary>
        private float _heartPhase;
        private float _nextRetry;
        private bool _foundAny;
        /// <summary>
        /// Target counts from the last Pulse: how many were written and how many passed the
        /// visibility check.
        /// </summary>
        private int _lastPulsed;
        private int _lastVisible;
        private float _reclassTimer;
        private string _lastGearSig = string.Empty;

        /// <summary>
        /// One block reused for every renderer. Each write first loads that renderer's current
        /// block into it, so other overrides already in the block are carried over.
        /// </summary>
        private readonly MaterialPropertyBlock _mpb = new MaterialPropertyBlock();

        // Per-mode frame state, recomputed once per frame (see ComputeFrame).
        private float _frameGain = 1f;
        /// <summary>
        /// When _frameUseFixed is set (hue mode), every target takes this colour instead of its own
        /// base colour.
        /// </summary>
        private Color _frameFixed = Color.white;
        private bool _frameUseFixed;
        /// <summary>
        /// Sweep head position in 0..1, advancing 0.45 of the weapon length per second.
        /// </summary>
        private float _sweepPos;
        /// <summary>
        /// Smoothed flicker level, eased toward the current coin-flip target each frame.
        /// </summary>
        private float _flicker = 1f;

        private float _diagTimer;
        private int _diagCount;
        private string _diagSamples = "";
        private float _diagDeadline = 180f;

        /// <summary>
        /// Keys of location plus exception type already reported by LogOnce; the set is static, so
        /// it is shared across instances.
        /// </summary>
        private static readonly HashSet<string> _logged = new HashSet<string>();
        /// <summary>
        /// Raw exclusion setting last parsed; _excl is rebuilt only when the setting text differs
        /// from it.
        /// </summary>
        private static string _exclRaw;
        private static string[] _excl = new string[0];
        private static readonly HashSet<string> _seenExcluded = new HashSet<string>();
        private static readonly HashSet<string> _seenMatched = new HashSet<string>();
        private static readonly HashSet<string> _seenScenery = new HashSet<string>();

        /// <summary>
        /// Static, so every Target created by any instance continues the same sequence.
        /// </summary>
        private static float _alongSeq;
        /// <summary>
        /// Returns the fractional part of successive multiples of 0.618034: 0.618, 0.236, 0.854,
        /// 0.472 and so on, which spreads new targets evenly over 0..1.
        /// </summary>
        private static float NextAlong()
        {
            _alongSeq += 0.618034f;       // golden ratio: each target lands a long way from the last
            if (_alongSeq >= 1f) _alongSeq -= 1f;
            return _alongSeq;
        }

        // The thump is a Gaussian (e^(-(x/w)^2)), not a hard band - that is what reads as a
        // heartbeat rather than code.
        private static float Thump(float width, float x)
        {
            // Negative offsets give 0, so the curve starts at its peak of 1 at x = 0 and only
            // decays after it. At x = width it has fallen to e^-1, about 0.37.
            if (x < 0f) return 0f;
            float a = x / width;
            return Mathf.Exp(-(a * a));
        }

        /// <summary>
        /// Pseudo-random value in [0,1) taken from the fractional part of a large scaled sine. Abs
        /// keeps it non-negative before the modulo, and equal inputs give equal outputs, so one
        /// flicker cell keeps one value.
        /// </summary>
        private static float Hash01(float n)
        {
            return Mathf.Abs(Mathf.Sin(n * 12.9898f) * 43758.547f) % 1f;
        }

        /// <summary>
        /// Per-renderer animation state, reused across scans through _known.
        /// </summary>
        private class Target
        {
            public Renderer rend;
            public Color baseColor;
            /// <summary>
            /// Random offset in 0..1 that desynchronises twinkle, noise and anti-phase, and seeds
            /// along for chase, gradient and rainbow when along has not been set.
            /// </summary>
            public float phase;
            /// <summary>
            /// Seconds until the next spark. The spark value then jumps to 1 and decays.
            /// </summary>
            public float sparkTimer;
            public float spark;
            public SlotKind slot;     // where the owning item sits in the local load-out, or Other
            public float along;       // position along the weapon's long axis, 0..1 - sweep and gradient
            /// <summary>
            /// Once true, effects use along as stored. ComputeAlong overwrites it for held targets
            /// with a measured position.
            /// </summary>
            public bool alongDone;
        }

        /// <summary>
        /// Warns only the first time a given location and exception type occur together. Failures
        /// while logging are swallowed, so logging can never break the caller.
        /// </summary>
        private static void LogOnce(string where, Exception e)
        {
            try
            {
                string key = where + "|" + e.GetType().Name;
                if (!_logged.Add(key)) return;
                Plugin.Log.LogWarning("[once] " + where + ": " + e.Message);
            }
            catch { }
        }

        /// <summary>
        /// Start the retry and reclassify clocks a few seconds after the component wakes.
        /// </summary>
        private void Awake()
        {
            _nextRetry = Time.time + 4f;
            _reclassTimer = Time.time + 2f;
        }

        /// <summary>
        /// Recomputes each live target's slot through Classify and counts the results per kind. The
        /// summary is logged only when it changes, e.g. "primary=3 special=0 tool=0 melee=0
        /// other=12".
        /// </summary>
        private void Reclassify()
        {
            int p = 0, s = 0, t = 0, m = 0, o = 0;
            for (int i = 0; i < _targets.Count; i++)
            {
                Target tgt = _targets[i];
                if (tgt.rend == null) continue;
                tgt.slot = Classify(tgt.rend);
                switch (tgt.slot)
                {
                    case SlotKind.Primary: p++; break;
                    case SlotKind.Special: s++; break;
                    case SlotKind.Tool: t++; break;
                    case SlotKind.Melee: m++; break;
                    default: o++; break;
                }
            }
            string sig = $"primary={p} special={s} tool={t} melee={m} other={o}";
            if (sig != _lastTally)
            {
                _lastTally = sig;
                Plugin.Log.LogInfo("slots: " + sig);
            }
        }

        /// <summary>
        /// Per-frame driver. It refreshes gear, decides whether to scan, handles the enabled
        /// switch, then computes and writes the effect. Any exception is logged and the frame is
        /// dropped.
        /// </summary>
        private void Update()
        {
            try
            {
                SettingsPage.Tick();
                // Throttled gear check, so inventory lookups and held-set rebuilds run at most
                // every 0.2 s.
                if (Time.time >= _gearTimer)
                {
                    _gearTimer = Time.time + 0.2f;
                    RefreshGear();
                }

                // With no targets, a new scan is due once 60 s have passed since the last one, so
                // an empty scene is retried about once a minute.
                bool settling = _targets.Count == 0 && Time.time - _lastScanTime > 60f;
                // The full scene scan is the expensive part, so it never runs from a short loop; 300 s is a safety net
                // (streamed maps can bring renderers in late).
                bool needPeriodic = Time.time - _lastScanTime > 300f;
                // Both mode checks ignore case. A null setting is neither confirmed nor off, so it
                // falls through to the automatic branch.
                bool modeConfirmed = Plugin.CfgScanMode.Value != null &&
                                     Plugin.CfgScanMode.Value.Equals(Plugin.ScanConfirmed, StringComparison.OrdinalIgnoreCase);
                bool modeOff = Plugin.CfgScanMode.Value != null &&
                               Plugin.CfgScanMode.Value.Equals(Plugin.ScanOff, StringComparison.OrdinalIgnoreCase);
                // Entering off mode stores the current effect once in Plugin.FrozenMode; leaving
                // it clears the stored value and logs the change.
                if (modeOff)
                {
                    if (string.IsNullOrEmpty(Plugin.FrozenMode))
                    {
                        Plugin.FrozenMode = Plugin.CfgMode.Value;
                        Plugin.Log.LogInfo("[scan] effect frozen at '" + Plugin.FrozenMode + "'");
                    }
                }
                else if (!string.IsNullOrEmpty(Plugin.FrozenMode))
                {
                    Plugin.FrozenMode = null;
                    Plugin.Log.LogInfo("[scan] effect unfrozen");
                }
                bool doScan;
                if (modeOff)
                {
                    doScan = false;
                    // Off mode also drops any pending internal scan request, so it does not fire
                    // later.
                    _needScan = false;
                }
                else if (modeConfirmed)
                {
                    // Confirmed mode scans only on the first frame, on an explicit Plugin.NeedScan
                    // request, or every 1800 s. The internal _needScan set when the inventory is
                    // found does not count here.
                    doScan = _lastScanTime <= 0f
                        || Plugin.NeedScan
                        || Time.time - _lastScanTime > 1800f;
                }
                else
                {
                    // Automatic mode scans on either request flag, on the 60 s empty retry, or on
                    // the 300 s periodic pass.
                    doScan = (Plugin.NeedScan || _needScan) || settling || needPeriodic;
                }
                if (doScan)
                {
                    // Flags are cleared and the time is stamped before Scan, so the 60, 300 and
                    // 1800 s intervals count from the start of this scan.
                    Plugin.NeedScan = false;
                    _needScan = false;
                    _lastScanTime = Time.time;
                    Scan();
                    // After a manually requested scan the settings page rows are refreshed; a
                    // failure there is ignored.
                    if (Plugin.ManualScanPending) { Plugin.ManualScanPending = false; try { SettingsPage.RefreshRows(); } catch { } }
                }
                else if (_targets.Count == 0)
                {
                    // No scan this frame and an empty list: rebuild _targets from the scan cache
                    // and held set without querying the scene.
                    MergeTargets();
                }

                // Disabling stops writes and gives every tracked renderer its base colour back.
                if (!Plugin.CfgEnabled.Value) { ClearOverrides(); return; }
                // Nothing to animate, so ComputeFrame, and with it health sampling, is skipped.
                if (_targets.Count == 0) return;

                // ComputeFrame must run before Pulse, because Pulse reads _frameGain, _frameFixed,
                // _frameUseFixed, _sweepPos and _healthStage from it.
                ComputeFrame();
                bool visibleOnly = Plugin.CfgVisibleOnly.Value;
                int pulsed = 0, visible = 0;
                // Per-target errors are swallowed inside Pulse; only a failure of the loop itself
                // reaches LogOnce.
                try { Pulse(_targets, visibleOnly, ref pulsed, ref visible); } catch (Exception ex) { LogOnce("pulse", ex); }
                _lastPulsed = pulsed;
                _lastVisible = visible;
            }
            catch (Exception ex) { Plugin.Log.LogError("update failed: " + ex); }
        }

        /// <summary>
        /// Writes one emissive colour per live target. It counts a target as visible once it passes
        /// the visibility check (every live target when visibleOnly is off) and as pulsed once its
        /// block is written.
        /// </summary>
        private void Pulse(List<Target> list, bool visibleOnly, ref int pulsed, ref int visible)
        {
            for (int i = 0; i < list.Count; i++)
            {
                try
                {
                    Target t = list[i];
                    Renderer r = t.rend;
                    if (r == null) continue;
                    if (visibleOnly)
                    {
                        bool vis;
                        // When visibility cannot be read the renderer is treated as visible, so it
                        // still gets written.
                        try { vis = r.isVisible; } catch { vis = true; }
                        if (!vis) continue;
                    }
                    visible++;
                    string mode = Plugin.ActiveMode();
                    float now = Time.time;
                    // Period is floored at 0.2 s so a zero or negative setting cannot divide by
                    // zero in the waves below.
                    float period = Mathf.Max(0.2f, Plugin.CfgPeriod.Value);
                    float mn = Plugin.CfgMin.Value;
                    float mx = Plugin.CfgMax.Value;

                    // Per-target effects below replace this gain. Solid, heartbeat, alarm,
                    // flicker, charge, hue and breathing, and unknown names, keep the frame-wide
                    // value.
                    float gain = _frameGain;
                    Color baseHue = _frameUseFixed ? _frameFixed : t.baseColor;
                    if (mode.Equals(Plugin.ModeTwinkle, StringComparison.OrdinalIgnoreCase))
                    {
                        // Twinkle: a raised cosine offset by the target's phase. With period 2,
                        // now 1 and phase 0.25, p = 0.75 and s = 0.5 before the curve exponent is
                        // applied.
                        float p = ((now / period) + t.phase) % 1f;
                        float s = 0.5f - 0.5f * Mathf.Cos(Mathf.PI * 2f * p);
                        s = Mathf.Pow(s, Mathf.Max(0.05f, Plugin.CfgCurve.Value));
                        gain = Mathf.Lerp(mn, mx, s);
                    }
                    else if (mode.Equals(Plugin.ModeSparks, StringComparison.OrdinalIgnoreCase))
                    {
                        // Sparks: when the countdown runs out the spark jumps to 1 and the next
                        // one is set 0.5 to 3.5 s away.
                        t.sparkTimer -= Time.deltaTime;
                        if (t.sparkTimer <= 0f)
                        {
                            t.sparkTimer = UnityEngine.Random.Range(0.5f, 3.5f);
                            t.spark = 1f;
                        }
                        // Frame-rate independent decay at e^-9 per second, so a spark is down to
                        // about 0.41 after 0.1 s.
                        t.spark *= Mathf.Exp(-Time.deltaTime * 9f);
                        gain = Mathf.Lerp(mn, mx, Mathf.Clamp01(t.spark));
                    }
                    else if (mode.Equals(Plugin.ModeSweep, StringComparison.OrdinalIgnoreCase))
                    {
                        // A target without a measured position sits at the middle of the sweep.
                        if (!t.alongDone) { t.along = 0.5f; t.alongDone = true; }
                        // Distance to the sweep head around a wrapping 0..1 ring. Along 0.95 with
                        // head 0.05 gives Repeat(1.4) = 0.4, so dist = 0.1, lit = 0.375 and the
                        // squared weight is about 0.14.
                        float dist = Mathf.Abs(Mathf.Repeat(t.along - _sweepPos + 0.5f, 1f) - 0.5f);
                        float lit = Mathf.Clamp01(1f - dist / 0.16f);
                        gain = Mathf.Lerp(mn, mx, lit * lit);
                    }
                    else if (mode.Equals(Plugin.ModeLowHealth, StringComparison.OrdinalIgnoreCase))
                    {
                        // Low health: the stage picks rate and peak. At stage 0, 2 Hz with peak
                        // 1.55 makes two thumps a second that can exceed CfgMax by 55%.
                        float hz = HealthHz[_healthStage];
                        float peak = HealthPeak[_healthStage];
                        float cycle = (now * hz) % 1f;
                        // Each beat starts at full and fades; at cycle 0.26 the Gaussian is down
                        // to about 0.37.
                        float beat = Thump(0.26f, cycle);
                        gain = Mathf.Lerp(mn, mx * peak, Mathf.Clamp01(beat));
                    }
                    else if (mode.Equals(Plugin.ModeChase, StringComparison.OrdinalIgnoreCase))
                    {
                        if (!t.alongDone) { t.along = t.phase; t.alongDone = true; }
                        // Chase: a runner steps through 8 cells at 0.9 loops per second, about
                        // 0.14 s per cell.
                        int runner = Mathf.FloorToInt(((now * 0.9f) % 1f) * 8f);
                        // The 0.999 factor keeps along = 1 in cell 7 instead of a ninth cell that
                        // the runner never reaches. Unlit cells keep 35% of the raised range.
                        float lit = Mathf.FloorToInt(t.along * 8f * 0.999f) == runner ? 1f : 0.35f;
                        gain = Mathf.Lerp(mn + 0.2f, mx * 1.15f, lit);
                    }
                    else if (mode.Equals(Plugin.ModeGradient, StringComparison.OrdinalIgnoreCase))
                    {
                        if (!t.alongDone) { t.along = t.phase; t.alongDone = true; }
                        // Gradient: ebb swings 0..1 over roughly 18 s and slides pos between along
                        // and 1 - along, so the two ends of the weapon trade brightness.
                        float ebb = 0.5f + 0.5f * Mathf.Sin(now * 0.35f);
                        float pos = Mathf.Lerp(t.along, 1f - t.along, ebb);
                        gain = Mathf.Lerp(mn + 0.3f, mx * 1.12f, pos * pos);
                    }
                    else if (mode.Equals(Plugin.ModeRainbow, StringComparison.OrdinalIgnoreCase))
                    {
                        if (!t.alongDone) { t.along = t.phase; t.alongDone = true; }
                        // Rainbow: hue depends on position and time and runs through the full
                        // wheel about every 7 s. Targets further along the weapon are also
                        // brighter.
                        baseHue = Color.HSVToRGB(Mathf.Repeat(t.along * 0.8f + now * 0.14f, 1f), 1f, 1f);
                        gain = Mathf.Lerp(mn + 0.45f, mx * 1.15f, 0.45f + 0.25f * Mathf.Sin(now * 1.1f) + 0.3f * t.along);
                    }
                    else if (mode.Equals(Plugin.ModeHeat, StringComparison.OrdinalIgnoreCase))
                    {
                        // Heat: at the wave peak the colour is pushed up to 85% of the way to warm
                        // orange while the gain rises.
                        float wave = 0.5f - 0.5f * Mathf.Cos(Mathf.PI * 2f * ((now % period) / period));
                        baseHue = Color.Lerp(t.baseColor, new Color(1f, 0.72f, 0.32f), wave * 0.85f);
                        gain = Mathf.Lerp(mn, mx * 1.15f, wave);
                    }
                    else if (mode.Equals(Plugin.ModeCold, StringComparison.OrdinalIgnoreCase))
                    {
                        float wave = 0.5f - 0.5f * Mathf.Cos(Mathf.PI * 2f * ((now % period) / period));
                        // Cold: the blend toward blue is fixed at 85% whatever the wave does; only
                        // the gain pulses.
                        baseHue = Color.Lerp(t.baseColor, new Color(0.34f, 0.84f, 1f), 0.85f);
                        gain = Mathf.Lerp(mn, mx * 1.02f, wave);
                    }
                    else if (mode.Equals(Plugin.ModeEmber, StringComparison.OrdinalIgnoreCase))
                    {
                        // Slow Perlin over time, phase offset per weapon. Deep red to orange.
                        float e = Mathf.PerlinNoise(now * 0.55f, t.phase * 7.3f);
                        // One noise value drives both colour and gain, so dim moments are also the
                        // reddest.
                        baseHue = Color.Lerp(new Color(0.45f, 0.06f, 0.02f), new Color(1f, 0.42f, 0.1f), e);
                        gain = Mathf.Lerp(mn * 0.7f, mx * 0.88f, e);
                    }
                    else if (mode.Equals(Plugin.ModeNoise, StringComparison.OrdinalIgnoreCase))
                    {
                        // Noise: scaling phase by 13.7 puts each target on its own Perlin row, so
                        // neighbours wander independently.
                        float n = Mathf.PerlinNoise(now * 0.33f, t.phase * 13.7f);
                        gain = Mathf.Lerp(mn, mx, n);
                    }
                    else if (mode.Equals(Plugin.ModeAntiPhase, StringComparison.OrdinalIgnoreCase))
                    {
                        float ph = (now % period) / period;
                        float w = 0.5f - 0.5f * Mathf.Cos(Mathf.PI * 2f * ph);
                        w = Mathf.Pow(w, Mathf.Max(0.05f, Plugin.CfgCurve.Value));
                        // Anti-phase: targets with phase above 0.5 get the inverted wave, so about
                        // half are bright while the rest are dim.
                        if (t.phase > 0.5f) w = 1f - w;
                        gain = Mathf.Lerp(mn, mx, w);
                    }

                    // RGB is scaled by the gain while alpha keeps the base colour's value. A gain
                    // above 1 gives HDR-bright emission.
                    Color c = new Color(baseHue.r * gain, baseHue.g * gain, baseHue.b * gain, t.baseColor.a);
                    // The existing block is loaded first so other properties on this renderer
                    // survive. If the load fails the colour is still written.
                    try { r.GetPropertyBlock(_mpb); } catch { }
                    _mpb.SetColor("_EmissiveColor", c);
                    try { r.SetPropertyBlock(_mpb); } catch { }
                    pulsed++;
                }
                catch { }
            }
        }

        /// <summary>
        /// True only when targets exist and every renderer has been destroyed; an empty list counts
        /// as not dead.
        /// </summary>
        private bool AllDead()
        {
            if (_targets.Count == 0) return false;
            for (int i = 0; i < _targets.Count; i++)
                if (_targets[i].rend != null) return false;
            return true;
        }
        /// <summary>
        /// Starts true so the first automatic frame scans. RefreshGear sets it again when it finds
        /// the inventory.
        /// </summary>
        private bool _needScan = true;

        /// <summary>
        /// Computes the values shared by all targets this frame, then samples health every 0.5 s.
        /// It runs only while enabled with at least one target, so health is not sampled otherwise.
        /// </summary>
        private void ComputeFrame()
        {
            string mode = Plugin.ActiveMode();
            float period = Mathf.Max(0.2f, Plugin.CfgPeriod.Value);
            float mn = Plugin.CfgMin.Value;
            float mx = Plugin.CfgMax.Value;
            float now = Time.time;

            // The fixed colour is reset each frame, so only hue mode overrides the targets' base
            // colours.
            _frameUseFixed = false;
            _frameFixed = Color.white;

            if (mode.Equals(Plugin.ModeSolid, StringComparison.OrdinalIgnoreCase))
            {
                // Solid: steady glow at the configured maximum.
                _frameGain = mx;
            }
            else if (mode.Equals(Plugin.ModeHeartbeat, StringComparison.OrdinalIgnoreCase))
            {
                // Fatigue drives the rate: a tired body beats faster.
                float rate = Mathf.Lerp(55f, 185f, _tiredness);
                // Below half health the rate rises by up to 30 bpm; e.g. rested at 20% health
                // gives 55 + 18 = 73 bpm.
                if (_healthRel < 0.5f) rate += (0.5f - _healthRel) * 60f;   // a hurt body beats a little faster too
                rate = Mathf.Clamp(rate, 40f, 210f);
                // Seconds per beat: 55 bpm gives about 1.09 s.
                float cycle = 60f / rate;
                // Phase advances by frame time over the cycle length. It wraps by subtracting 1,
                // and negative values are pinned to 0.
                _heartPhase += Time.deltaTime / cycle;
                if (_heartPhase >= 1f) _heartPhase -= 1f;
                if (_heartPhase < 0f) _heartPhase = 0f;
                // Widths and the dub offset are given in seconds and divided by the cycle to
                // become phase units, so the lub-dub keeps its real duration as the rate changes.
                // Rested at 55 bpm, lubW is about 0.064 and the dub starts near phase 0.257.
                float lubW = Mathf.Lerp(0.070f, 0.042f, _tiredness) / cycle;
                float dupW = Mathf.Lerp(0.085f, 0.050f, _tiredness) / cycle;
                float dupOffset = Mathf.Lerp(0.28f, 0.15f, _tiredness) / cycle;
                float p = _heartPhase;
                // Lub is the main Gaussian and dub a second one at 62% height, delayed by
                // dupOffset.
                float beat = Thump(lubW, p) + 0.62f * Thump(dupW, p - dupOffset);
                _frameGain = Mathf.Lerp(mn, mx, Mathf.Clamp01(beat));
            }
            else if (mode.Equals(Plugin.ModeAlarm, StringComparison.OrdinalIgnoreCase))
            {
                // E.g. a period of 3 s gives a 1.05 s flash cycle.
                float flash = period * 0.35f;   // each flash well under a second, then a silent beat
                float cycle = (now % flash) / flash;
                // The flash ramps to full over the first 5% of the cycle, holds until 30%, fades
                // out by 55%, and stays dark for the rest.
                float w = cycle < 0.3f
                    ? Mathf.Clamp01(cycle / 0.05f)
                    : Mathf.Clamp01(1f - (cycle - 0.3f) / 0.25f);
                _frameGain = Mathf.Lerp(mn, mx, w);
            }
            else if (mode.Equals(Plugin.ModeFlicker, StringComparison.OrdinalIgnoreCase))
            {
                // A coin flip between near-off and full, re-drawn on a fixed time grid.
                int cell = (int)Mathf.Floor(now / 0.09f);   // 90 ms = 5-6 frames at 60, 10-11 at 120
                // The cell index is wrapped at 1000 to keep the hash input small. Cells hashing
                // below 0.3 (about 30%) drop to 0.15, the rest go full.
                float target = Hash01(cell % 1000) < 0.3f ? 0.15f : 1f;
                // Exponential easing at rate 22 per second; at 60 fps each frame closes about 31%
                // of the gap, which softens the hard switches.
                _flicker = Mathf.Lerp(_flicker, target, 1f - Mathf.Exp(-Time.deltaTime * 22f));
                _frameGain = Mathf.Lerp(mn, mx, Mathf.Clamp01(_flicker));
            }
            else if (mode.Equals(Plugin.ModeCharge, StringComparison.OrdinalIgnoreCase))
            {
                // Charge: a sawtooth that climbs from min to max over 0.8 of the period, then
                // snaps back.
                float charge = period * 0.8f;
                float cycle = (now % charge) / charge;
                _frameGain = Mathf.Lerp(mn, mx, cycle);
            }
            else if (mode.Equals(Plugin.ModeHue, StringComparison.OrdinalIgnoreCase))
            {
                // Hue: all targets share one colour that goes round the hue wheel about every 8.3
                // s at 75% saturation, while the gain follows a sine over 2π seconds.
                float hue = (now * 0.12f) % 1f;
                _frameUseFixed = true;
                _frameFixed = Color.HSVToRGB(hue, 0.75f, 1f);
                _frameGain = Mathf.Lerp(mn, mx, 0.5f + 0.5f * Mathf.Sin(now));
            }
            else // Breathing, and any unknown effect
            {
                {
                    // Breathing: a raised cosine per period, shaped by the curve exponent (floored
                    // at 0.05).
                    float phase = (now % period) / period;
                    float s = 0.5f - 0.5f * Mathf.Cos(Mathf.PI * 2f * phase);
                    s = Mathf.Pow(s, Mathf.Max(0.05f, Plugin.CfgCurve.Value));
                    _frameGain = Mathf.Lerp(mn, mx, s);
                }
            }

            // Updated in every mode but read only by the sweep effect.
            _sweepPos = (now * 0.45f) % 1f;

            if (Time.time >= _healthTimer)
            {
                _healthTimer = Time.time + 0.5f;
                SampleHealth();
            }
        }

        /// <summary>
        /// Lazily finds the damage and stamina components above the cached inventory, then
        /// refreshes health, stage, tiredness and stamina. Nothing happens until an inventory is
        /// known.
        /// </summary>
        private void SampleHealth()
        {
            try
            {
                if (_playerDmg == null)
                {
                    if (_cachedInv == null) return;
                    var damage = _cachedInv.gameObject.GetComponentInParent(Il2CppType.Of<Dam_SyncedDamageBase>());
                    // Only a successful cast is kept, so a failed lookup is simply retried on the
                    // next sample.
                    if (damage != null) _playerDmg = damage.TryCast<Dam_SyncedDamageBase>();
                }
                // The stamina component normally shares the player's object tree with the inventory; the parent walk finds
                // it. One read costs nothing, so it rides the existing 0.5 s cadence.
                if (_playerStamina == null && _cachedInv != null)
                {
                    try
                    {
                        var stamina = _cachedInv.gameObject.GetComponentInParent(
                            Il2CppType.Of<PlayerStamina>());
                        if (stamina != null) _playerStamina = stamina.TryCast<PlayerStamina>();
                    }
                    catch { }
                }
                if (_playerStamina != null)
                {
                    try
                    {
                        // Values are clamped to 0..1. If reading throws, the component is dropped
                        // and searched for again next time.
                        _tiredness = Mathf.Clamp01(_playerStamina.TirednessRelative);
                        _staminaRel = Mathf.Clamp01(_playerStamina.StaminaRelative);
                    }
                    catch { _playerStamina = null; }
                }
                if (_playerDmg != null)
                {
                    _healthRel = Mathf.Clamp01(_playerDmg.GetHealthRel());
                    // Stage is health percent over 20, clamped: 0.37 gives 1.85, so stage 1, and
                    // full health gives 5, clamped to 4.
                    int stage = Mathf.Clamp(Mathf.FloorToInt(_healthRel * 100f / 20f), 0, 4);
                    // The stage change is logged only when it differs from the current stage.
                    if (stage != _healthStage)
                    {
                        _healthStage = stage;
                        Plugin.Log.LogInfo($"low health stage -> {stage} ({stage * 20} HP band); {HealthHz[stage]} Hz, peak {HealthPeak[stage]}x");
                    }
                }
            }
            catch { _playerDmg = null; }
        }

        private void LateUpdate()
        {
            // A second settings tick after all Updates; its errors are ignored.
            try { SettingsPage.Tick(); } catch { }
        }

        // `along` (position of each held target along the weapon's long local axis) - computed once per new held set,
        // not per frame.
        private void ComputeAlong()
        {
            // Fewer than two held targets leaves no axis to measure, so each gets the midpoint.
            int n = _heldTargets.Count;
            if (n < 2)
            {
                for (int i = 0; i < n; i++) { _heldTargets[i].along = 0.5f; _heldTargets[i].alongDone = true; }
                Plugin.Log.LogInfo($"along: only {n} gear target(s) - no axis to measure, using 0.5");
                return;
            }
            Transform axisTf = null;
            try { axisTf = _wieldedTf; } catch { }
            // Without a wielded transform the targets keep their golden-ratio along values.
            if (axisTf == null) return;

            var pos = new Vector3[n];
            Vector3 mn = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            Vector3 mx = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            int good = 0;
            for (int i = 0; i < n; i++)
            {
                Renderer r = _heldTargets[i].rend;
                if (r == null) { pos[i] = Vector3.zero; continue; }
                try
                {
                    Vector3 w = Vector3.zero;
                    // The bounds centre is preferred. If it is unreadable or exactly zero, the
                    // transform position is used instead.
                    try { w = r.bounds.center; } catch { }
                    if (w == Vector3.zero) w = r.transform.position;
                    // Positions are taken in the item's local space, so the longest axis follows
                    // the weapon whatever its world orientation.
                    Vector3 local = axisTf.InverseTransformPoint(w);
                    pos[i] = local;
                    if (local.x < mn.x) mn.x = local.x;
                    if (local.y < mn.y) mn.y = local.y;
                    if (local.z < mn.z) mn.z = local.z;
                    if (local.x > mx.x) mx.x = local.x;
                    if (local.y > mx.y) mx.y = local.y;
                    if (local.z > mx.z) mx.z = local.z;
                    good++;
                }
                catch { pos[i] = Vector3.zero; }
            }
            // With fewer than two measured positions there is no extent to normalise by, so the
            // existing values stay.
            if (good < 2) return;
            Vector3 ext = mx - mn;
            // The axis with the largest extent wins. Ties go to X, then Z; Y is chosen only when
            // it is strictly the largest.
            int axis = 1;
            if (ext.x >= ext.y && ext.x >= ext.z) axis = 0;
            else if (ext.z >= ext.x && ext.z >= ext.y) axis = 2;
            float start = axis == 1 ? mn.y : (axis == 0 ? mn.x : mn.z);
            float span = axis == 1 ? ext.y : (axis == 0 ? ext.x : ext.z);
            // Span is floored at 1e-4 so coincident renderers do not divide by zero.
            if (span < 1e-4f) span = 1e-4f;
            for (int i = 0; i < n; i++)
            {
                float v = axis == 1 ? pos[i].y : (axis == 0 ? pos[i].x : pos[i].z);
                // Position along the chosen axis, normalised and clamped: extent 0.6 from start
                // 0.1, with a value of 0.4, gives 0.5. Renderers that failed sit at the local
                // origin and are clamped into 0..1.
                _heldTargets[i].along = Mathf.Clamp01((v - start) / span);
                _heldTargets[i].alongDone = true;
            }
            string axisName = axis == 1 ? "Y" : (axis == 0 ? "X" : "Z");
            string firstFew = "";
            // Up to six values are listed in the log line.
            for (int i = 0; i < n && i < 6; i++) firstFew += " " + _heldTargets[i].along.ToString("F2");
            Plugin.Log.LogInfo($"along axis = {axisName} (extent {span:F4}) for {n} target(s); first values:{(firstFew.Length>0?firstFew:" none")}");
        }

        private void PreparePerTargetState()
        {
            // Wraps ComputeAlong so a measuring failure is logged and the held set is still
            // merged.
            try { ComputeAlong(); }
            catch (Exception ex) { Plugin.Log.LogWarning("PreparePerTargetState: " + ex.Message); }
        }

        /// <summary>
        /// Returns a load-out slot only for a renderer under the item that a local inventory is
        /// currently wielding. Every other case, including exceptions, gives Other.
        /// </summary>
        private static SlotKind Classify(Renderer r)
        {
            try
            {
                var anc = r.gameObject.GetComponentInParent(Il2CppType.Of<ItemEquippable>());
                ItemEquippable item = anc != null ? anc.TryCast<ItemEquippable>() : null;
                if (item == null) return SlotKind.Other;
                var iparent = item.gameObject.GetComponentInParent(Il2CppType.Of<PlayerInventoryBase>());
                PlayerInventoryBase inv = iparent != null ? iparent.TryCast<PlayerInventoryBase>() : null;
                if (inv == null) return SlotKind.Other;
                if (inv.TryCast<PlayerInventoryLocal>() == null) return SlotKind.Other;
                ItemEquippable wielded = inv.WieldedItem;
                // Native pointers are compared so the same underlying item matches even through
                // separate managed wrappers.
                if (wielded == null || wielded.Pointer != item.Pointer) return SlotKind.Other;
                return FromSlot(inv.WieldedSlot);
            }
            catch { return SlotKind.Other; }
        }

        /// <summary>
        /// Maps the four gear slots to SlotKind; every other slot value gives Other.
        /// </summary>
        private static SlotKind FromSlot(Player.InventorySlot slot)
        {
            switch (slot)
            {
                case Player.InventorySlot.GearStandard: return SlotKind.Primary;
                case Player.InventorySlot.GearSpecial: return SlotKind.Special;
                case Player.InventorySlot.GearClass: return SlotKind.Tool;
                case Player.InventorySlot.GearMelee: return SlotKind.Melee;
                default: return SlotKind.Other;
            }
        }

        /// <summary>
        /// Walks the same path as Classify but returns a readable explanation for logs, e.g.
        /// "slot=Primary item='X' isLocalPlayer=True wielded=THIS rawWieldedSlot=1".
        /// </summary>
        private static string ClassifyVerbose(Renderer r)
        {
            try
            {
                var anc = r.gameObject.GetComponentInParent(Il2CppType.Of<ItemEquippable>());
                ItemEquippable item = anc != null ? anc.TryCast<ItemEquippable>() : null;
                if (item == null) return "slot=Other (no ItemEquippable ancestor)";
                string iname = "<unnamed>";
                try { iname = item.gameObject.name; } catch { }
                var iparent = item.gameObject.GetComponentInParent(Il2CppType.Of<PlayerInventoryBase>());
                PlayerInventoryBase inv = iparent != null ? iparent.TryCast<PlayerInventoryBase>() : null;
                if (inv == null) return "slot=Other (item='" + iname + "' has no PlayerInventoryBase ancestor)";
                bool isLocal = false;
                try { isLocal = inv.TryCast<PlayerInventoryLocal>() != null; } catch { }
                string wieldState = "?";
                try
                {
                    ItemEquippable w = inv.WieldedItem;
                    if (w == null) wieldState = "none";
                    else wieldState = w.Pointer == item.Pointer ? "THIS" : "other";
                }
                catch (Exception e) { wieldState = "err:" + e.GetType().Name; }
                // Stays -1 when the wielded slot cannot be read.
                int rawSlot = -1;
                try { rawSlot = (int)inv.WieldedSlot; } catch { }
                SlotKind slot = FromSlot(inv.WieldedSlot);
                return "slot=" + slot + " item='" + iname + "' isLocalPlayer=" + isLocal + " wielded=" + wieldState + " rawWieldedSlot=" + rawSlot;
            }
            catch (Exception e) { return "slot=Other (classify threw " + e.GetType().Name + ")"; }
        }

        /// <summary>
        /// Rebuilds _targets from both sources. Scan-cache entries go first, so a renderer found in
        /// both keeps the Target from the scan cache.
        /// </summary>
        private void MergeTargets()
        {
            _targets.Clear();
            _merged.Clear();
            for (int i = 0; i < _scanCache.Count; i++) AddMerged(_scanCache[i]);
            for (int i = 0; i < _heldTargets.Count; i++) AddMerged(_heldTargets[i]);
        }

        private void AddMerged(Target t)
        {
            if (t == null) return;
            Renderer r = t.rend;
            if (r == null) return;
            // A renderer whose pointer cannot be read is skipped rather than risk a duplicate.
            try { if (!_merged.Add(r.Pointer.ToInt64())) return; } catch { return; }
            _targets.Add(t);
        }

        /// <summary>
        /// Keeps the held set in step with the wielded item: it finds the inventory if needed,
        /// restores and drops the held set when nothing is wielded, re-merges when the item is
        /// unchanged, and rebuilds for a new item. Any exception drops the inventory so it is found
        /// again.
        /// </summary>
        private void RefreshGear()
        {
            try
            {
                if (_cachedInv == null)
                {
                    // Still inside the 3 s retry window: report no wielded transform and wait.
                    if (Time.time < _nextInvRetry)
                    {
                        _wieldedTf = null;
                        return;
                    }
                    _nextInvRetry = Time.time + 3f;
                    _cachedInv = FindLocalInventory();
                    _invQueryCount++;
                    if (_cachedInv == null)
                    {
                        _wieldedTf = null;
                        return;
                    }
                    // A newly found inventory requests an automatic-mode scan.
                    _needScan = true;
                }
                var ownedWield = _cachedInv.WieldedItem;
                _wieldedTf = ownedWield != null ? ownedWield.transform : null;
                // Logged only when the signature changes; the last argument is 1 when nothing is
                // wielded.
                try { LogGearIfChanged(_heldTargets.Count, _scanCache.Count, _invQueryCount, (ownedWield == null) ? 1 : 0); } catch { }

                if (ownedWield == null)
                {
                    // Nothing wielded: the held renderers get their base colours back and leave
                    // the merged list.
                    if (_heldTargets.Count > 0) { ReleaseHeld(); MergeTargets(); }
                    return;
                }

                long wPtr = 0;
                try { wPtr = ownedWield.Pointer.ToInt64(); } catch { }
                // Same item and a held set already built: only a cheap re-merge is needed.
                if (wPtr == _cachedItemPtr && _heldTargets.Count > 0) { MergeTargets(); return; }

                _cachedItemPtr = wPtr;
                // A new item: record its pointer and restore the old held renderers before
                // collecting the new ones.
                ReleaseHeld();
                try
                {
                    // Includes inactive children, so parts hidden at this moment are still
                    // collected.
                    var held = ownedWield.gameObject.GetComponentsInChildren(Il2CppType.Of<Renderer>(), true);
                    if (held != null)
                    {
                        for (int i = 0; i < held.Length; i++)
                        {
                            var c = held[i];
                            if (c == null) continue;
                            Renderer r = c.TryCast<Renderer>();
                            if (r == null) continue;
                            // Passing true for ownerIsPlayer skips the equipment-only filter,
                            // since these renderers belong to the wielded item.
                            Target t = TryMakeTarget(r, SlotKind.Other, false, true);
                            if (t != null) _heldTargets.Add(t);
                        }
                    }
                }
                catch { }
                // Positions are measured before merging so the new targets enter the list with
                // their along values set.
                PreparePerTargetState();
                MergeTargets();
            }
            catch { _cachedInv = null; _wieldedTf = null; }
        }

        /// <summary>
        /// Returns the first local inventory found. When none is found it logs how many base
        /// inventories exist, to help explain the miss.
        /// </summary>
        private static PlayerInventoryLocal FindLocalInventory()
        {
            PlayerInventoryLocal found = QueryInvs(Il2CppType.Of<PlayerInventoryLocal>());
            if (found != null) return found;
            try
            {
                var bases = Resources.FindObjectsOfTypeAll(Il2CppType.Of<PlayerInventoryBase>());
                int count = bases == null ? -1 : bases.Length;
                Plugin.Log.LogWarning("no PlayerInventoryLocal found (FindObjectsOfType=empty, FindObjectsOfTypeAll(PlayerInventoryBase) returned " + count + ")");
            }
            catch (Exception e) { Plugin.Log.LogWarning("inventory probe failed: " + e.Message); }
            return null;
        }

        /// <summary>
        /// Tries loaded, active objects first, then every loaded object including inactive ones. It
        /// returns the first that casts to PlayerInventoryLocal, or null; errors from each query
        /// are logged and the next step still runs.
        /// </summary>
        private static PlayerInventoryLocal QueryInvs(Il2CppSystem.Type t)
        {
            try
            {
                var objs = UnityEngine.Object.FindObjectsOfType(t);
                if (objs != null)
                {
                    for (int i = 0; i < objs.Length; i++)
                    {
                        var c = objs[i];
                        if (c == null) continue;
                        PlayerInventoryLocal local = c.TryCast<PlayerInventoryLocal>();
                        if (local != null) return local;
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("FindObjectsOfType(PlayerInventoryLocal): " + e.Message); }
            try
            {
                var objs = Resources.FindObjectsOfTypeAll(t);
                if (objs != null)
                {
                    for (int i = 0; i < objs.Length; i++)
                    {
                        var c = objs[i];
                        if (c == null) continue;
                        PlayerInventoryLocal local = c.TryCast<PlayerInventoryLocal>();
                        if (local != null) return local;
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("FindObjectsOfTypeAll(PlayerInventoryLocal): " + e.Message); }
            return null;
        }

        /// <summary>
        /// Writes each held renderer's captured base colour back before the list is cleared, so no
        /// glow is left behind.
        /// </summary>
        private void ReleaseHeld()
        {
            for (int i = 0; i < _heldTargets.Count; i++)
            {
                Renderer r = _heldTargets[i].rend;
                if (r == null) continue;
                try
                {
                    r.GetPropertyBlock(_mpb);
                    _mpb.SetColor("_EmissiveColor", _heldTargets[i].baseColor);
                    r.SetPropertyBlock(_mpb);
                }
                catch { }
            }
            _heldTargets.Clear();
        }

        // Same counts only write one line; the first occurrence logs immediately.
        private void LogGearIfChanged(int matched, int seen, int invs, int wieldedNull)
        {
            // The signature joins the counts with the inventory flag; any change to one of them
            // writes a new log line.
            string sig = matched + "/" + seen + "/" + _lastGearPtr + "/" + invs + "/" + wieldedNull;
            if (sig == _lastGearSig) return;
            _lastGearSig = sig;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < _heldTargets.Count; i++) sb.Append(_heldTargets[i].slot).Append(' ');
            Plugin.Log.LogInfo("gear: " + matched + " held of " + seen + " cached; slots=[" + sb.ToString().Trim() + "]; inventoryFound=" + invs + " wieldedNull=" + wieldedNull + " finds=" + _invQueryCount + " targets=" + _targets.Count);
        }

        /// <summary>
        /// Re-parses the exclusion words only when the raw setting changes. A null setting counts
        /// as empty. E.g. "scope, laser;Sight" gives three words, split on spaces, commas and
        /// semicolons.
        /// </summary>
        private static void RefreshExclusions()
        {
            string raw = Plugin.CfgExcludeNames.Value ?? "";
            if (raw == _exclRaw) return;
            _exclRaw = raw;
            List<string> list = new List<string>();
            foreach (string part in raw.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (part.Length > 0) list.Add(part);
            }
            _excl = list.ToArray();
        }

        /// <summary>
        /// True when the renderer sits under an equippable item or a player agent; a failed lookup
        /// counts as not equipment.
        /// </summary>
        private static bool IsEquipment(Renderer r)
        {
            try
            {
                GameObject go = r.gameObject;
                if (go.GetComponentInParent(Il2CppType.Of<ItemEquippable>()) != null) return true;
                if (go.GetComponentInParent(Il2CppType.Of<Player.PlayerAgent>()) != null) return true;
                return false;
            }
            catch { return false; }
        }

        // Matches the exclusion words against the material name and up to five levels of object names.
        private static bool IsExcluded(Renderer r, Material m)
        {
            // Words are substrings matched without case against the material name, then the
            // renderer's own object and four ancestors. E.g. "glass" excludes an object named
            // "Glass_Front".
            if (_excl.Length == 0) return false;
            for (int i = 0; i < _excl.Length; i++)
            {
                string word = _excl[i];
                string matName = null;
                try { if (m != null) matName = m.name; } catch { }
                if (matName != null && matName.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0) return true;
                Transform tf = null;
                try { tf = r.transform; } catch { }
                for (int depth = 0; depth < 5 && tf != null; depth++)
                {
                    string goName = null;
                    try { goName = tf.gameObject.name; } catch { }
                    if (goName != null && goName.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0) return true;
                    try { tf = tf.parent; } catch { tf = null; }
                }
            }
            return false;
        }

        /// <summary>
        /// Builds a path of up to four object names, such as "Root/Arm/Gun/Sight", from three
        /// ancestors down to the renderer. It gives "?" when the transform cannot be read.
        /// </summary>
        private static string Describe(Renderer r)
        {
            try
            {
                Transform tf = null;
                try { tf = r.transform; } catch { }
                string path = tf != null ? tf.gameObject.name : "?";
                try { tf = tf.parent; } catch { tf = null; }
                for (int depth = 0; depth < 3 && tf != null; depth++)
                {
                    path = tf.gameObject.name + "/" + path;
                    try { tf = tf.parent; } catch { tf = null; }
                }
                return path;
            }
            catch { return "?"; }
        }

        private static void NoteScenery(Renderer r, Material m)
        {
        }

        private static void NoteExcluded(Renderer r, Material m)
        {
        }

        private static void NoteMatched(Renderer r, Material m)
        {
        }

        /// <summary>
        /// Applies the filters in order: readable material, shader-name filter, "_EmissiveColor"
        /// present, optional emissive map, equipment-only unless the owner is the player, then
        /// exclusions. It returns null on the first failure, otherwise the cached Target or a new
        /// one.
        /// </summary>
        private Target TryMakeTarget(Renderer r, SlotKind slot, bool classifySlot, bool ownerIsPlayer)
        {
            long key = 0L;
            bool hasKey = false;
            try
            {
                key = r.Pointer.ToInt64();
                hasKey = true;
            }
            catch { }
            Target known = null;
            // Renderers are cached by pointer so repeated scans reuse the same Target and keep its
            // phase and base colour; a cached one still passes the checks below, as the settings
            // may have changed.
            if (hasKey && _known.TryGetValue(key, out known))
            {
                // A cached entry whose renderer is gone is removed, and a fresh Target is built.
                if (known == null || known.rend == null) { _known.Remove(key); known = null; }
            }
            RefreshExclusions();
            Material mat = null;
            // An unreadable or missing shared material rejects the renderer.
            try { mat = r.sharedMaterial; } catch { return null; }
            if (mat == null) return null;
            string filter = Plugin.CfgShaderFilter.Value ?? "";
            string shaderName = "";
            try { if (mat.shader != null) shaderName = mat.shader.name; } catch { }
            // An empty filter accepts any shader; otherwise the shader name must contain it,
            // ignoring case.
            if (filter.Length > 0 && shaderName.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) return null;
            bool hasEmissive = false;
            try { hasEmissive = mat.HasProperty("_EmissiveColor"); } catch { }
            if (!hasEmissive) return null;
            if (Plugin.CfgRequireEmissiveMap.Value)
            {
                bool hasMap = false;
                try { hasMap = mat.GetTexture("_EmissiveMap") != null; } catch { }
                if (!hasMap) return null;
            }
            if (!ownerIsPlayer && Plugin.CfgEquipmentOnly.Value && !IsEquipment(r))
            {
                NoteScenery(r, mat);
                return null;
            }
            if (IsExcluded(r, mat))
            {
                NoteExcluded(r, mat);
                return null;
            }
            // A cached Target is returned only after passing today's filters. It keeps its phase,
            // base colour and slot and is not reclassified.
            if (known != null) return known;
            if (classifySlot)
            {
                try { slot = Classify(r); } catch { }
            }
            Color baseColor;
            // The base colour comes from the shared material, not from any override in the block,
            // and it is what ClearOverrides and ReleaseHeld write back later.
            try { baseColor = mat.GetColor("_EmissiveColor"); } catch { return null; }
            NoteMatched(r, mat);
            Target t = new Target();
            t.rend = r;
            t.baseColor = baseColor;
            t.slot = slot;
            t.phase = UnityEngine.Random.value;
            // The first spark comes within 0.2 to 2 s, sooner than later sparks, and along starts
            // from the golden-ratio sequence.
            t.sparkTimer = UnityEngine.Random.Range(0.2f, 2f);
            t.along = NextAlong();
            t.alongDone = true;
            if (hasKey)
            {
                _known[key] = t;
                // The cache is emptied whole past 4000 entries. Targets already in lists keep
                // working; they just lose reuse on the next scan.
                if (_known.Count > 4000) _known.Clear();
            }
            return t;
        }

        private void Scan()
        {
            // The scene list is rebuilt from scratch; held targets survive and are merged back in.
            // Base colours go back first and the held set is rebuilt on the next gear refresh, so a
            // renderer the settings now reject stops glowing.
            ClearOverrides();
            // Zeroing the item pointer makes the next RefreshGear treat the wielded item as new.
            _cachedItemPtr = 0;
            _scanCache.Clear();
            _owners = 0;
            int seen = 0;
            try
            {
                float t1 = Time.realtimeSinceStartup;

                // Owners are all loaded equippable items and player agents. A renderer under both
                // can enter _scanCache twice as the same Target; MergeTargets drops the repeat.
                AddFromQuery(Il2CppType.Of<ItemEquippable>(), ref seen);
                AddFromQuery(Il2CppType.Of<Player.PlayerAgent>(), ref seen);
                MergeTargets();

                // Timed with realtimeSinceStartup so the logged milliseconds are wall time.
                float ms = (Time.realtimeSinceStartup - t1) * 1000f;
                Plugin.Log.LogInfo("scan: " + _owners + " owner(s), " + seen + " renderer(s), " + _scanCache.Count + " in scene, " + _heldTargets.Count + " held, " + _targets.Count + " merged, took " + ms.ToString("F0") + " ms");
            }
            catch (Exception ex) { Plugin.Log.LogError("scan failed: " + ex); }
        }

        /// <summary>
        /// Visits every loaded object of the given type, inactive ones included, and adds each
        /// matching renderer under it to the scan cache. Errors for one owner skip that owner; a
        /// failure of the query itself is logged once.
        /// </summary>
        void AddFromQuery(Il2CppSystem.Type type, ref int seen)
        {
            try
            {
                var objs = Resources.FindObjectsOfTypeAll(type);
                if (objs == null) return;
                for (int i = 0; i < objs.Length; i++)
                {
                    var o = objs[i];
                    if (o == null) continue;
                    Component c = null;
                    try { c = o.TryCast<Component>(); } catch { }
                    if (c == null) continue;
                    GameObject go = null;
                    try { go = c.gameObject; } catch { }
                    if (go == null) continue;
                    _owners++;
                    try
                    {
                        var pbase = go.GetComponentInParent(Il2CppType.Of<PlayerInventoryBase>());
                        if (pbase != null)
                        {
                            PlayerInventoryBase invBase = pbase.TryCast<PlayerInventoryBase>();
                            var pinv = invBase != null ? invBase.TryCast<PlayerInventoryLocal>() : null;
                            if (pinv != null)
                            {
                                bool wieldAny = false;
                                try { wieldAny = pinv.WieldedItem != null; } catch { }
                                // A found local inventory replaces the cached one when none is
                                // cached, or when it differs and is wielding something. The
                                // pointer reset then forces the held set to be rebuilt.
                                bool need = _cachedInv == null;
                                if (!need && wieldAny)
                                {
                                    try { need = _cachedInv.Pointer != pinv.Pointer; } catch { need = false; }
                                }
                                if (need)
                                {
                                    _cachedInv = pinv;
                                    _cachedItemPtr = 0;
                                    Plugin.Log.LogInfo("[scan] local inventory captured from '" + go.name + "' wielded=" + (wieldAny ? "yes" : "no"));
                                }
                            }
                        }
                    }
                    catch { }
                    try
                    {
                        // Inactive children are included, so renderers on hidden parts are counted
                        // and can become targets.
                        var rends = go.GetComponentsInChildren(Il2CppType.Of<Renderer>(), true);
                        if (rends == null) continue;
                        for (int ri = 0; ri < rends.Length; ri++)
                        {
                            var rc = rends[ri];
                            if (rc == null) continue;
                            Renderer r = rc.TryCast<Renderer>();
                            if (r == null) continue;
                            seen++;
                            Target target = TryMakeTarget(r, SlotKind.Other, false, /*ownerIsPlayer=*/ true);
                            if (target != null) _scanCache.Add(target);
                        }
                    }
                    catch { }
                }
            }
            catch (Exception ex) { LogOnce("scan query", ex); }
        }

        /// <summary>
        /// Writes the captured base colour back to every live merged and held renderer without
        /// emptying either list. A held renderer is usually in both lists, so it is written twice
        /// with the same value.
        /// </summary>
        private void ClearOverrides()
        {
            try
            {
                for (int i = 0; i < _targets.Count; i++)
                {
                    Renderer r = _targets[i].rend;
                    if (r == null) continue;
                    try
                    {
                        r.GetPropertyBlock(_mpb);
                        _mpb.SetColor("_EmissiveColor", _targets[i].baseColor);
                        r.SetPropertyBlock(_mpb);
                    }
                    catch { }
                }
                for (int i = 0; i < _heldTargets.Count; i++)
                {
                    Renderer r = _heldTargets[i].rend;
                    if (r == null) continue;
                    try
                    {
                        r.GetPropertyBlock(_mpb);
                        _mpb.SetColor("_EmissiveColor", _heldTargets[i].baseColor);
                        r.SetPropertyBlock(_mpb);
                    }
                    catch { }
                }
            }
            catch (Exception ex) { Plugin.Log.LogError("clear failed: " + ex); }
        }
    }
}
