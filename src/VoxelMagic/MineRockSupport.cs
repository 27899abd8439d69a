using System.Collections.Generic;
using UnityEngine;

namespace HearthBelow.VoxelMagic;

/// <summary>
///     Runs the support check of rocks near a terrain change.
/// </summary>
public static class MineRockSupport
{
	private const float Margin = 4f;
	private static readonly Collider[] Hits = new Collider[128];
	private static readonly HashSet<MineRock5> Seen = [];
	private static int _mask;

	/// <summary>
	/// Zero means the mask has not been computed yet, so the layer lookup runs on first use.
	/// </summary>
	private static int Mask => _mask == 0 ? _mask = LayerMask.GetMask("piece", "Default", "static_solid", "Default_small") : _mask;

	internal static int RockMask => Mask;

	/// <summary>
	///     Checks support for every rock near the point that has a pending support check. The pass runs once per frame
	///     per point so a burst of records does not ask the same rock repeatedly.
	/// </summary>
	public static void ShakeLoose(Vector3 point, float radius)
	{
		// A repeat call in the same frame within 0.1 units (squared 0.01) is skipped. A farther
		// point runs and becomes the new reference.
		if (_lastFrame == Time.frameCount && (point - _lastPoint).sqrMagnitude < 0.01f) return;
		_lastFrame = Time.frameCount;
		_lastPoint = point;

		// For example, radius 2 queries 6 units. At most 128 colliders are returned.
		var count = Physics.OverlapSphereNonAlloc(point, radius + Margin, Hits, Mask, QueryTriggerInteraction.Ignore);
		if (count <= 0) return;

		Seen.Clear();
		for (var i = 0; i < count; i++)
		{
			var collider = Hits[i];
			if (collider == null) continue;
			var rock = collider.GetComponentInParent<MineRock5>();
			// A rock with several colliders is checked only once.
			if (rock == null || !rock.m_supportCheck || !Seen.Add(rock)) continue;
			rock.CheckSupport();
		}

		Seen.Clear();
	}

	private static int _lastFrame = -1;
	private static Vector3 _lastPoint;
}
