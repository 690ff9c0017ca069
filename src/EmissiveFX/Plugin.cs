/*
 * Acts as the BepInEx IL2CPP entry point for the EmissiveFX mod. Load binds every setting into
 * public static fields. It then applies the Harmony patches declared on SettingsPage and attaches
 * BreathBehaviour, followed by the trajectory settings and TrajectoryBehaviour. Patching and
 * trajectory setup each sit in their own try block, so a failure there is logged and the rest of
 * Load still runs. The volatile flags and ActiveMode give other code a shared place to read scan
 * requests and the effective effect mode.
 */
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;

namespace EmissiveFX
{
	/// <summary>
	/// GUID is both the BepInEx plugin id and the Harmony instance id in PatchAll.
	/// </summary>
	[BepInPlugin(GUID, "EmissiveFX", "1.0.1")]
	public class Plugin : BasePlugin
	{
		public const string GUID = "gtfoskin.emissivefx";

		/// <summary>
		/// Null until Load copies the base logger here, so static code should only log after Load
		/// has run.
		/// </summary>
		public static BepInEx.Logging.ManualLogSource Log;

		public static ConfigEntry<float> CfgPeriod;
		public static ConfigEntry<float> CfgMin;
		public static ConfigEntry<float> CfgMax;
		public static ConfigEntry<float> CfgCurve;
		public static ConfigEntry<bool>  CfgEnabled;

		// effect modes
		public const string ModeSolid = "Solid";
		public const string ModeBreathing = "Breathing";
		public const string ModeHeartbeat = "Heartbeat";
		public const string ModeAlarm = "Alarm";
		public const string ModeFlicker = "Flicker";
		public const string ModeCharge = "Charge";
		public const string ModeHue = "Hue";
		public const string ModeTwinkle = "Twinkle";
		public const string ModeSparks = "Sparks";
		public const string ModeSweep = "Sweep";
		public const string ModeLowHealth = "LowHealth";
		public const string ModeChase = "Chase";

		// colour gradients
		public const string ModeGradient = "Gradient";
		public const string ModeRainbow = "Rainbow";
		// thermal / fire gradients
		public const string ModeHeat = "Heat";
		public const string ModeCold = "ColdFire";
		public const string ModeEmber = "Ember";
		// luminance-driven effects
		public const string ModeNoise = "NoiseDrift";
		public const string ModeAntiPhase = "AntiPhase";

		/// <summary>
		/// Holds the effect name as free text; nothing here checks it against the mode constants.
		/// </summary>
		public static ConfigEntry<string> CfgMode;
		public static ConfigEntry<string> CfgShaderFilter;
		public static ConfigEntry<string> CfgExcludeNames;
		public static ConfigEntry<bool>   CfgEquipmentOnly;
		public static ConfigEntry<bool>   CfgRequireEmissiveMap;
		public static ConfigEntry<bool>   CfgVisibleOnly;
		public static ConfigEntry<float>  CfgRetrySeconds;
		public static ConfigEntry<string> CfgScanMode;
		/// <summary>
		/// Values meant for CfgScanMode, whose default is ScanTest.
		/// </summary>
		public const string ScanTest = "Test";
		public const string ScanConfirmed = "Confirmed";
		public const string ScanOff = "Off";

		/// <summary>
		/// Volatile makes each read see the latest write from another thread, but a read followed
		/// by a write is not atomic.
		/// </summary>
		public static volatile bool NeedScan;
		public static volatile bool ManualScanPending;

		// mode frozen while a confirmed scan runs; when set it overrides the configured mode
		public static volatile string FrozenMode;

		/// <summary>
		/// Reads FrozenMode once into a local, so a concurrent clear cannot change the value
		/// between the check and the return. A non-empty frozen mode wins: with FrozenMode "Alarm"
		/// and CfgMode "Hue", the result is "Alarm". An empty string counts as unset. If the stored
		/// config value is null, the result is Breathing. Calling this before Load binds CfgMode
		/// throws whenever FrozenMode is unset.
		/// </summary>
		public static string ActiveMode()
		{ var f = FrozenMode; if (!string.IsNullOrEmpty(f)) return f; return CfgMode.Value ?? ModeBreathing; }

		public override void Load()
		{
			// Set first, so any failure logged later in Load has a logger.
			Log = base.Log;

			// The "Breathing" section name comes from the ModeBreathing constant, so the four
			// timing settings are grouped under it.
			CfgPeriod = Config.Bind(ModeBreathing, "PeriodSeconds", 3.2f,
				"One full breath cycle in seconds. 2-4 s reads as breathing.");
			CfgMin = Config.Bind(ModeBreathing, "MinFactor", 0.30f,
				"Emissive multiplier at the dimmest point.");
			CfgMax = Config.Bind(ModeBreathing, "MaxFactor", 0.98f,
				"Emissive multiplier at the brightest point.");
			CfgCurve = Config.Bind(ModeBreathing, "CurvePower", 1.6f,
				"1 = pure sine. Higher = longer dwell at the dim end.");
			CfgEnabled = Config.Bind("Switches", "Enabled",
				true, "Master switch (also the 总开关 toggle on the in-game page).");
			CfgMode = Config.Bind("Switches", "Effect",
				ModeSolid, "Which effect drives the emissive. One of:\n" +
				"  Solid / Breathing / Heartbeat / Alarm / Flicker / Charge / Hue\n" +
				"Also selectable on the in-game 效果 page, where the seven switches\n" +
				"are mutually exclusive.");
			CfgEquipmentOnly = Config.Bind("Advanced", "EquipmentOnly", true,
				"true  = ONLY weapons/tools are affected (recommended).\n" +
				"false = every emissive object in the level, including terminal\n" +
				"        screens and door panels.");
			CfgExcludeNames = Config.Bind("Advanced", "ExcludeNames",
				"",
				"Space separated. Renderers whose GameObject OR material name\n" +
				"contains any of these are left alone.\n" +
				"EMPTY BY DEFAULT on purpose: the EquipmentOnly check already\n" +
				"keeps terminal screens out (they do not hang off a player),\n" +
				"and a word like 'screen' in here also catches the screens\n" +
				"on the weapons themselves.");
			CfgShaderFilter = Config.Bind("Advanced", "ShaderFilter", "Gear",
				"Only renderers whose shader name CONTAINS this are considered.");
			CfgRequireEmissiveMap = Config.Bind("Advanced", "RequireEmissiveMap", true,
				"Skip materials with no _EmissiveMap assigned.");
			CfgVisibleOnly = Config.Bind("Performance", "VisibleOnly", false,
				"Only write to renderers that are visible this frame.");
			CfgRetrySeconds = Config.Bind("Performance", "RetrySeconds", 12f,
				"While no gear has been found yet, how often to look again.\nScanning is expensive, so it stops once something is found.");
			CfgScanMode = Config.Bind("Performance", "ScanMode", ScanTest,
				"Off       = no full scan ever. The held-item path still\n" +
				"            collects the wielded weapon, so the effect keeps\n" +
				"            showing; only the safety-net scan is gone.\n" +
				"Test      = scan on demand, plus 60 s / 300 s safety timers.\n" +
				"            Fastest response, at the cost of a ~200 ms hitch\n" +
				"            every few minutes.\n" +
				"Confirmed = one scan, then a 30 minute safety net only.\n" +
				"            Set by the manual confirm switch.");

			Log.LogInfo("EmissiveFX v4.0.1 loaded - effects + scan policy. (menu-stutter fix)");

			// A patch failure is caught here, so BreathBehaviour and the trajectory feature are
			// still set up.
			try { PatchAll(); Log.LogInfo("harmony patches applied"); }
			catch (System.Exception e) { Log.LogError("failed to apply harmony patches: " + e); }

			AddComponent<BreathBehaviour>();

			try
			{
				// Binding comes before AddComponent, so the trajectory settings exist before its
				// behaviour is created. If Bind throws, the component is never added.
				TrajectoryCfg.Bind(Config);
				AddComponent<TrajectoryBehaviour>();
				Log.LogInfo("trajectory (tracer) ready - default OFF");
			}
			catch (System.Exception e) { Log.LogError("failed to init trajectory: " + e); }
		}

		/// <summary>
		/// Keeps this a separate, non-inlined method, so its Harmony and SettingsPage references
		/// are resolved when it is called, inside the try block in Load.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
		static void PatchAll()
		{
			var harmony = new Harmony(GUID);
			// Applies only the patch classes found through SettingsPage, not every patch in the
			// assembly.
			harmony.PatchAll(typeof(SettingsPage));
		}
	}
}
