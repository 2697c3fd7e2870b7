// Stand-in for the game's Attack: one swing or shot of a weapon, landing its damage on the target or the nearest thing in reach.
using UnityEngine;

public partial class Attack
{
    public const float MeleeReach = 3f;
    public const float RangedReach = 30f;

    /// <summary>
    /// Unlike the game, where a swing plays out through animation events and bows launch
    /// projectiles, this stub applies the damage at once to the given target or to the nearest
    /// hittable thing in reach.
    /// </summary>
    public bool Start(Humanoid character, ItemDrop.ItemData weapon, Character target)
    {
        HitData.DamageTypes damage = weapon.GetDamage();
        float reach = MeleeReach;
        if (weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow)
        {
            // The game takes the equipped ammo, or one that matches the bow's ammo type; this stub
            // takes the first Ammo item of any kind.
            ItemDrop.ItemData ammo = FindAmmo(character.GetInventory());
            if (ammo == null)
            {
                return false;
            }
            HitData.DamageTypes extra = ammo.GetDamage();
            damage.m_pierce += extra.m_pierce;
            damage.m_blunt += extra.m_blunt;
            damage.m_slash += extra.m_slash;
            damage.m_fire += extra.m_fire;
            damage.m_poison += extra.m_poison;
            character.GetInventory().RemoveItem(ammo, 1);
            reach = RangedReach;
        }
        if (character.IsPlayer() && weapon.m_shared.m_useDurability)
        {
            weapon.m_durability = Mathf.Max(0f, weapon.m_durability - weapon.m_shared.m_useDurabilityDrain);
        }
        Vector3 from = character.transform.position;
        Component victim = target == null ? Nearest(character, from, reach)
            : !target.IsDead() && Distance(target, from) <= reach ? target : null;
        if (victim == null)
        {
            return true;
        }
        Vector3 dir = victim.transform.position - from;
        dir.y = 0f;
        if (dir.sqrMagnitude > 0.0001f)
        {
            character.transform.rotation = Quaternion.LookRotation(dir);
        }
        HitData hit = new HitData();
        hit.m_damage = damage;
        hit.m_toolTier = (short)weapon.m_shared.m_toolTier;
        hit.m_skill = weapon.m_shared.m_skillType;
        hit.m_point = victim is Character c ? c.GetCenterPoint() : victim.transform.position;
        hit.m_dir = dir.normalized;
        hit.m_hitCollider = victim.GetComponentInChildren<Collider>();
        hit.SetAttacker(character);
        ((IDestructible)victim).Damage(hit);
        return true;
    }

    private static ItemDrop.ItemData FindAmmo(Inventory inventory)
    {
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo)
            {
                return item;
            }
        }
        return null;
    }

    private static Component Nearest(Humanoid attacker, Vector3 from, float reach)
    {
        Component best = null;
        float bestDistance = reach;
        foreach (MonoBehaviour b in Object.FindObjectsOfType<MonoBehaviour>())
        {
            if (!(b is IDestructible) || b.gameObject == attacker.gameObject)
            {
                continue;
            }
            if (b is Character c && (c.IsDead() || !CanHit(attacker, c)))
            {
                continue;
            }
            float d = Distance(b, from);
            if (d <= bestDistance)
            {
                bestDistance = d;
                best = b;
            }
        }
        return best;
    }

    private static bool CanHit(Humanoid attacker, Character other)
    {
        return attacker.IsPlayer() ? !other.IsPlayer() : BaseAI.IsEnemy(attacker, other);
    }

    private static float Distance(Component thing, Vector3 from)
    {
        float best = Vector3.Distance(thing.transform.position, from);
        foreach (Collider col in thing.GetComponentsInChildren<Collider>())
        {
            if (col.enabled && !col.isTrigger)
            {
                best = Mathf.Min(best, Vector3.Distance(col.bounds.ClosestPoint(from), from));
            }
        }
        return best;
    }
}
