using HearthBelow.Util;
using UnityEngine;

namespace HearthBelow.Digging;

/// <summary>Where a melee swing of the tool would strike the ground.</summary>
public static class MeleeAim
{
    /// <summary>
    /// Casts from the attack's origin along the look direction, as far as the attack reaches, against the
    /// terrain only. False when the tool has no attack or the ray finds no ground.
    /// </summary>
    public static bool Predict(Player player, ItemDrop.ItemData tool, out Vector3 point, out Vector3 normal)
    {
        point = Vector3.zero;
        normal = Vector3.up;
        Attack attack = tool?.m_shared?.m_attack;
        if (attack == null)
        {
            return false;
        }

        if (!Physics.Raycast(DigHud.AttackOrigin(player, attack), player.GetLookDir(), out RaycastHit hit, attack.m_attackRange, Layers.Terrain))
        {
            return false;
        }

        point = hit.point;
        normal = hit.normal;
        return true;
    }
}
