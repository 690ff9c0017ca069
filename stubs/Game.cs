// Stand-in for the game's own classes that the plug-in reads: the player, their inventory and gear,
// weapons, stamina and damage. Plain settable state; the example sets it as the game would.
using UnityEngine;

public class ItemEquippable : MonoBehaviour { }

public class PlayerInventoryBase : MonoBehaviour
{
    public ItemEquippable WieldedItem { get; set; }
    public Player.InventorySlot WieldedSlot { get; set; }
}

public class PlayerInventoryLocal : PlayerInventoryBase { }

public class EX_SpriteMuzzleFlash : MonoBehaviour { }

public class Weapon : ItemEquippable
{
    public class WeaponHitData
    {
        public Vector3 fireAtPos;
    }

    // The ray data of the last shot fired by anyone.
    public static WeaponHitData s_weaponRayData = new WeaponHitData();

    public EX_SpriteMuzzleFlash m_muzzleFlash;
}

public class Dam_SyncedDamageBase : MonoBehaviour
{
    public float Health = 25f;
    public float HealthMax = 25f;
    public float GetHealthRel() => HealthMax > 0f ? Health / HealthMax : 0f;
}

public enum GuiAnchor { TopLeft, TopCenter, TopRight, MiddleLeft, MiddleCenter, MiddleRight, BottomLeft, BottomCenter, BottomRight }

namespace Gear
{
    public class BulletWeapon : Weapon
    {
        public float m_lastFireTime;
    }
}

namespace Player
{
    public enum InventorySlot { None, GearStandard, GearSpecial, GearMelee, GearClass }

    public class PlayerAgent : MonoBehaviour { }

    public class PlayerStamina : MonoBehaviour
    {
        public float TirednessRelative { get; set; }
        public float StaminaRelative { get; set; } = 1f;
    }
}
