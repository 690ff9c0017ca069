// The host's part: like BepInEx's chainloader it loads the [BepInPlugin] class from EmissiveFX.dll
// and calls Load(); like the game it builds the level and runs frames, driven by text commands.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using CellMenu;
using Player;
using TMPro;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Builds a fixed test scene around the plug-in and turns text commands into game state changes
    /// and frames. The constructor's order matters: the engine loop is reset, logging is
    /// redirected, the game root is set, the plug-in is loaded, and only then are the camera, wall,
    /// player and gear created.
    /// </summary>
    public sealed class GameHost : IDisposable
    {
        /// <summary>
        /// One frame at 60 frames per second. Every command that advances time steps in units of
        /// this length.
        /// </summary>
        private const float FrameSeconds = 1f / 60f;
        private readonly TextWriter _out;
        private readonly PlayerInventoryLocal _inventory;
        private readonly Dam_SyncedDamageBase _damage;
        private readonly PlayerStamina _stamina;
        /// <summary>
        /// Null until the first "menu" command. While it is null, Show prints gear and trails but
        /// no windows.
        /// </summary>
        private CM_PageSettings _page;

        public GameHost(string gameDir, TextWriter output)
        {
            _out = output;
            // Dispose runs the same reset, so each host both starts and ends with a cleared engine
            // loop.
            EngineLoop.Reset();
            BepInEx.Logging.Logger.Output = output;
            // This must come before LoadPlugin, because the BasePlugin constructor combines
            // Paths.ConfigPath with the plug-in's GUID to open its config file. The config is
            // therefore read from gameDir/BepInEx/config.
            Paths.SetGameRootPath(gameDir);
            // Load runs before the camera, player and gear below exist. Anything the plug-in needs
            // from the scene has to be found later, while frames run.
            LoadPlugin();

            var camera = Make("Main Camera", null, new Vector3(0f, 1.6f, 0f));
            camera.AddComponent<Camera>();
            // The wall gives Fire's raycast something to hit. Its front face sits at z = 29.5,
            // because the centre is at z = 30 and the depth is 1.
            Make("Wall", null, new Vector3(0f, 1.5f, 30f)).AddComponent<BoxCollider>().size = new Vector3(40f, 10f, 1f);

            var player = Make("LocalPlayer", null, Vector3.zero);
            player.AddComponent<PlayerAgent>();
            _damage = player.AddComponent<Dam_SyncedDamageBase>();
            _stamina = player.AddComponent<PlayerStamina>();
            var inv = Make("Inventory", player, Vector3.zero);
            // Wield finds the items below by their GameObject names under this object, so those
            // names and Wield's item table must agree.
            _inventory = inv.AddComponent<PlayerInventoryLocal>();

            // The rifle alone gets a muzzle, which Fire casts from, and an extra Sight renderer.
            // The Sight's material is made without an emissive map.
            var rifle = Item<Gear.BulletWeapon>("Rifle", inv, new Color(0f, 0.8f, 1f, 1f), ("Stock", -0.3f), ("Body", 0f), ("Barrel", 0.4f));
            rifle.m_muzzleFlash = Make("Muzzle", rifle.gameObject, new Vector3(0f, 0f, 0.6f)).AddComponent<EX_SpriteMuzzleFlash>();
            var sight = Make("Sight", rifle.gameObject, new Vector3(0f, 0.1f, 0.1f)).AddComponent<MeshRenderer>();
            sight.sharedMaterial = GearMaterial("Gear_Rifle_Sight", new Color(0f, 0.8f, 1f, 1f), false);
            Item<Gear.BulletWeapon>("Shotgun", inv, new Color(1f, 0.3f, 0f, 1f), ("Body", 0f), ("Barrel", 0.5f));
            Item<ItemEquippable>("Scanner", inv, new Color(0.2f, 1f, 0.4f, 1f), ("Screen", 0.1f), ("Body", 0f));
            Item<ItemEquippable>("Hammer", inv, new Color(1f, 0.8f, 0.2f, 1f), ("Head", 0.6f), ("Handle", 0f));
            // Issued through Execute, so the host starts with the rifle wielded in slot
            // GearStandard.
            Execute("wield primary");
        }

        public void Dispose() { EngineLoop.Reset(); }

        private static void LoadPlugin()
        {
            Assembly asm = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "EmissiveFX.dll"));
            // Takes the first type that both derives from BasePlugin and carries BepInPlugin.
            // First throws if there is none, and CreateInstance needs a public parameterless
            // constructor.
            Type type = asm.GetTypes().First(t => typeof(BasePlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
            ((BasePlugin)Activator.CreateInstance(type)).Load();
        }

        private static GameObject Make(string name, GameObject parent, Vector3 localPosition)
        {
            var go = new GameObject(name);
            // With a null parent the object stays at the scene root, where its local position is
            // also its world position.
            go.transform.SetParent(parent?.transform);
            go.transform.localPosition = localPosition;
            return go;
        }

        private static Material GearMaterial(string name, Color emissive, bool withMap)
        {
            var m = new Material(Shader.Find("Gear/Emissive")) { name = name };
            m.SetColor("_EmissiveColor", emissive);
            // Only materials made with withMap get an emissive texture, named after the material
            // plus "_Emissive".
            if (withMap) m.SetTexture("_EmissiveMap", new Texture { name = name + "_Emissive" });
            return m;
        }

        private static T Item<T>(string name, GameObject inventory, Color emissive, params (string part, float z)[] parts) where T : ItemEquippable
        {
            // Every item sits at the same local point in the inventory, and its parts are spaced
            // along z. All parts of one item share one material instance, so changing that
            // material recolours every part at once.
            var item = Make(name, inventory, new Vector3(0.3f, 1.4f, 0.5f)).AddComponent<T>();
            Material mat = GearMaterial("Gear_" + name, emissive, true);
            foreach (var (part, z) in parts)
                Make(part, item.gameObject, new Vector3(0f, 0f, z)).AddComponent<MeshRenderer>().sharedMaterial = mat;
            return item;
        }

        private void Frames(float seconds)
        {
            // Rounds to whole frames: 0.1 s gives 6 steps and 0.5 s gives 30. Less than half a
            // frame, or a negative time, gives no step.
            for (int i = (int)Math.Round(seconds / FrameSeconds); i > 0; i--) EngineLoop.Step(FrameSeconds);
        }

        // Runs one command line; `#` starts a comment.
        public void Execute(string line)
        {
            // Text from the first '#' on is dropped before splitting. A blank or comment-only line
            // leaves w empty and returns without stepping a frame.
            int hash = line.IndexOf('#');
            string[] w = (hash >= 0 ? line.Substring(0, hash) : line).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return;
            // The words after the command are joined with single spaces, so "click  A   B" looks
            // for "A B". Only click uses this.
            string rest = string.Join(" ", w.Skip(1));
            switch (w[0])
            {
                // A missing argument throws IndexOutOfRangeException, and a non-number throws
                // FormatException. Neither is caught here, and the same holds for wield, health
                // and tired.
                case "wait": Frames(Number(w[1])); break;
                case "key":
                    foreach (string k in w.Skip(1))
                    {
                        // Keys are parsed case-insensitively, and each key gets its own frame with
                        // that key down, so "key w space" steps two frames.
                        if (Enum.TryParse(k, true, out KeyCode code)) EngineLoop.Step(FrameSeconds, code);
                        else _out.WriteLine("unknown key: " + k);
                    }
                    break;
                case "wield": Wield(w[1]); break;
                case "fire": Fire(); break;
                // The argument is a fraction of HealthMax: "health 0.2" with a maximum of 25 sets
                // Health to 5.
                case "health": _damage.Health = Number(w[1]) * _damage.HealthMax; break;
                case "tired": _stamina.TirednessRelative = Number(w[1]); break;
                case "menu":
                    // The previous page is destroyed before a new one is built and set up, so only
                    // the newest page is kept in _page.
                    if (_page != null) UnityEngine.Object.Destroy(_page.gameObject);
                    _page = new GameObject("CM_PageSettings", typeof(RectTransform)).AddComponent<CM_PageSettings>();
                    _page.Setup();
                    break;
                case "click": Click(rest); break;
                case "show": Show(); break;
                default: _out.WriteLine("unknown command: " + w[0]); break;
            }
        }

        /// <summary>
        /// Invariant culture, so "0.5" parses the same way under any system locale.
        /// </summary>
        private static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        private void Wield(string which)
        {
            // The three arrays are parallel and indexed together: "tool" picks the Scanner in
            // GearClass.
            string[] names = { "primary", "special", "tool", "melee" };
            string[] items = { "Rifle", "Shotgun", "Scanner", "Hammer" };
            InventorySlot[] slots = { InventorySlot.GearStandard, InventorySlot.GearSpecial, InventorySlot.GearClass, InventorySlot.GearMelee };
            // An unknown name gives -1, which leaves nothing wielded and the slot set to None.
            int i = Array.IndexOf(names, which);
            _inventory.WieldedItem = i < 0 ? null : _inventory.transform.Find(items[i]).GetComponent<ItemEquippable>();
            _inventory.WieldedSlot = i < 0 ? InventorySlot.None : slots[i];
        }

        // The wielded gun fires once: its fire time is now and the shared ray data moves to where it hits.
        private void Fire()
        {
            // Only bullet weapons record a shot. Any other wielded item, or none, still gets the
            // one frame below.
            if (_inventory.WieldedItem is Gear.BulletWeapon gun)
            {
                gun.m_lastFireTime = Time.time;
                // The shotgun has no muzzle, so its ray starts at the item itself.
                Transform from = gun.m_muzzleFlash != null ? gun.m_muzzleFlash.transform : gun.transform;
                // Nothing is rotated, so rays point along +z. From the rifle's muzzle at world
                // (0.3, 1.4, 1.1) the ray hits the wall at (0.3, 1.4, 29.5). A miss uses the point
                // 1000 units ahead.
                Weapon.s_weaponRayData.fireAtPos = Physics.Raycast(from.position, from.forward, out RaycastHit hit, 1000f)
                    ? hit.point : from.position + from.forward * 1000f;
            }
            // The fire time and ray data are set before this frame, so the plug-in sees the shot
            // during it.
            EngineLoop.Step(FrameSeconds);
        }

        private static string Title(Component item)
        {
            // Settings rows keep their title at Title/TitleText. Other items fall back to their
            // first TextMeshPro, inactive ones included. An item with no text gets "", which any
            // empty prefix matches.
            Transform t = item.transform.Find("Title/TitleText");
            TextMeshPro tmp = t != null ? t.GetComponent<TextMeshPro>() : item.GetComponentInChildren<TextMeshPro>(true);
            return tmp != null ? tmp.text : "";
        }

        // Presses the clickable item with this title (else the first whose title starts with it).
        private void Click(string text)
        {
            // FindObjectsOfType returns only active objects, so the prefabs under the inactive
            // holder and rows in hidden windows are never clicked. Items without a BoxCollider2D
            // count, and items whose collider is disabled do not.
            var items = UnityEngine.Object.FindObjectsOfType(Il2CppInterop.Runtime.Il2CppType.Of<CM_Item>()).OfType<CM_Item>()
                .Where(i => { var box = i.GetComponent<BoxCollider2D>(); return box == null || box.enabled; }).ToList();
            // An exact title match wins over a case-sensitive prefix match. Among several matches,
            // the first one found is used.
            CM_Item target = items.FirstOrDefault(i => Title(i) == text) ?? items.FirstOrDefault(i => Title(i).StartsWith(text, StringComparison.Ordinal));
            if (target == null) _out.WriteLine("nothing to click: " + text);
            else target.OnBtnPress();
            // Six frames pass after every click, found or not, so the plug-in's reactions land
            // before the next command.
            Frames(0.1f);
        }

        private static string F(float v) => v.ToString("F3", CultureInfo.InvariantCulture);
        private static string C(Color c) => F(c.r) + " " + F(c.g) + " " + F(c.b) + " " + F(c.a);
        private static string V(Vector3 v) => F(v.x) + "," + F(v.y) + "," + F(v.z);

        private void Show()
        {
            // One block is reused for every renderer, and GetPropertyBlock refills it each time. A
            // per-renderer _EmissiveColor therefore wins over the shared material's colour.
            var block = new MaterialPropertyBlock();
            // Walks each inventory child (the items) and every renderer under it, inactive ones
            // included.
            foreach (Transform item in _inventory.transform.Children())
                foreach (Renderer r in item.gameObject.GetComponentsInChildren(Il2CppInterop.Runtime.Il2CppType.Of<Renderer>(), true).OfType<Renderer>())
                {
                    r.GetPropertyBlock(block);
                    Color c = block.HasColor("_EmissiveColor") ? block.GetColor("_EmissiveColor") : r.sharedMaterial.GetColor("_EmissiveColor");
                    _out.WriteLine("gear " + item.name + "/" + r.name + " " + C(c));
                }
            // Prints every active LineRenderer in the scene, using only its first two points, its
            // start colour and its two widths.
            foreach (LineRenderer lr in UnityEngine.Object.FindObjectsOfType(Il2CppInterop.Runtime.Il2CppType.Of<LineRenderer>()).OfType<LineRenderer>())
                _out.WriteLine("trail " + V(lr.GetPosition(0)) + " -> " + V(lr.GetPosition(1)) + " color " + C(lr.startColor)
                    + " width " + F(lr.startWidth) + " " + F(lr.endWidth));
            if (_page == null) return;
            foreach (CM_ScrollWindow win in _page.m_movingContentHolder.GetComponentsInChildren(Il2CppInterop.Runtime.Il2CppType.Of<CM_ScrollWindow>(), true).OfType<CM_ScrollWindow>())
            {
                // Visibility is read from the content container, the object
                // CM_ScrollWindow.SetVisible toggles. Hidden windows print only their header line.
                bool visible = win.m_contentContainer.gameObject.activeSelf;
                _out.WriteLine("window " + win.m_headers[0].GetComponentInChildren<TextMeshPro>(true).text + (visible ? " visible" : " hidden"));
                if (!visible) continue;
                foreach (CM_SettingsItem row in win.ContentItems.OfType<CM_SettingsItem>())
                {
                    // The value is the first text under the row's input area, or blank if the row
                    // has no input widget.
                    TextMeshPro value = row.m_inputAlign.GetComponentInChildren<TextMeshPro>(true);
                    _out.WriteLine("row " + Title(row) + " | " + (value != null ? value.text : ""));
                }
            }
        }
    }

    internal static class TransformExtensions
    {
        /// <summary>
        /// Snapshots the direct children in index order into an array.
        /// </summary>
        public static Transform[] Children(this Transform t) => Enumerable.Range(0, t.childCount).Select(t.GetChild).ToArray();
    }
}
