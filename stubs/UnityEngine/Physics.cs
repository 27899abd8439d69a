// Stand-in for the Unity engine's physics: ray casts and sphere overlaps worked out for real against
// axis-aligned box colliders, rigid bodies as plain data and the game's layer table.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public class Collider : Component
{
	public bool enabled { get; set; } = true;
}

public class BoxCollider : Collider
{
	public Vector3 center { get; set; }
	public Vector3 size { get; set; } = Vector3.one;

	/// <summary>
	/// The box is axis-aligned and ignores the transform's scale and rotation, unlike Unity's
	/// BoxCollider, which follows both.
	/// </summary>
	private Vector3 Min => transform.position + center - size * 0.5f;
	private Vector3 Max => transform.position + center + size * 0.5f;

	// Where a ray from outside the box first enters it; a ray that starts inside hits nothing, as in the engine.
	internal bool Intersect(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
	{
		Vector3 min = Min, max = Max;
		float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
		int axis = -1;
		distance = 0f;
		normal = Vector3.zero;
		for (int i = 0; i < 3; i++)
		{
			if (Mathf.Abs(direction[i]) < 1e-9f)
			{
				if (origin[i] < min[i] || origin[i] > max[i]) return false;
				continue;
			}
			float near = (min[i] - origin[i]) / direction[i];
			float far = (max[i] - origin[i]) / direction[i];
			if (near > far) (near, far) = (far, near);
			if (near > enter)
			{
				enter = near;
				axis = i;
			}
			exit = Mathf.Min(exit, far);
		}
		if (axis < 0 || enter < 0f || enter > exit) return false;
		distance = enter;
		normal[axis] = -Mathf.Sign(direction[axis]);
		return true;
	}

	internal float DistanceTo(Vector3 point)
	{
		Vector3 min = Min, max = Max, closest = point;
		for (int i = 0; i < 3; i++)
			closest[i] = Mathf.Clamp(point[i], min[i], max[i]);
		return Vector3.Distance(point, closest);
	}
}

public class Rigidbody : Component
{
	public Vector3 position { get; set; }
	public Vector3 linearVelocity { get; set; }
}

public struct RaycastHit
{
	public Vector3 point { get; set; }
	public Vector3 normal { get; set; }
	public Collider collider { get; set; }
}

public enum QueryTriggerInteraction
{
	UseGlobal,
	Ignore,
	Collide,
}

public static class Physics
{
	/// <summary>
	/// Only box colliders take part in these queries, so colliders of any other type never hit or
	/// overlap here, unlike Unity.
	/// </summary>
	private static IEnumerable<BoxCollider> Boxes(int layerMask) =>
		Resources.FindObjectsOfTypeAll<BoxCollider>()
			.Where(b => b.enabled && b.gameObject.activeInHierarchy && (layerMask & (1 << b.gameObject.layer)) != 0);

	public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
	{
		hitInfo = default;
		Vector3 ray = direction.normalized;
		float nearest = maxDistance;
		bool hit = false;
		foreach (BoxCollider box in Boxes(layerMask))
		{
			if (!box.Intersect(origin, ray, out float distance, out Vector3 normal) || distance > nearest) continue;
			nearest = distance;
			hitInfo = new RaycastHit { point = origin + ray * distance, normal = normal, collider = box };
			hit = true;
		}
		return hit;
	}

	/// <summary>
	/// The queryTriggerInteraction argument is ignored in this stub, and every enabled box on a
	/// matching layer counts.
	/// </summary>
	public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask,
		QueryTriggerInteraction queryTriggerInteraction)
	{
		int count = 0;
		foreach (BoxCollider box in Boxes(layerMask))
			if (count < results.Length && box.DistanceTo(position) <= radius)
				results[count++] = box;
		return count;
	}
}

public struct LayerMask
{
	private static readonly Dictionary<string, int> Layers = new()
	{
		["Default"] = 0, ["character"] = 9, ["piece"] = 10, ["terrain"] = 11, ["static_solid"] = 15, ["Default_small"] = 20,
	};

	public static int NameToLayer(string layerName) => Layers.TryGetValue(layerName, out int layer) ? layer : -1;

	public static int GetMask(params string[] layerNames) =>
		layerNames.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (mask, layer) => mask | 1 << layer);
}
