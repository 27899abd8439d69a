using HarmonyLib;
using HearthBelow.Digging;

namespace HearthBelow.Patches;

/// <summary>While the dig controls hold the wheel, it resizes the dig and the game reads no scrolling.</summary>
[HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel))]
public static class ZInput_GetMouseScrollWheel_Patch
{
	private static void Postfix(ref float __result)
	{
		if (!DigHud.WantsScroll) return;
		DigHud.ConsumeScroll(__result);
		__result = 0f;
	}
}
