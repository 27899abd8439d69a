using HarmonyLib;
using UnityEngine;

namespace HearthBelow.Patches;

/// <summary>Keeps where the last real swing hit the ground, so Describe can measure the preview against it.</summary>
[HarmonyPatch(typeof(Attack), nameof(Attack.SpawnOnHitTerrain))]
public static class Attack_SpawnOnHitTerrain_Patch
{
	public static Vector3? LastHitPoint;

	private static void Prefix(Vector3 hitPoint) => LastHitPoint = hitPoint;
}
