// Stand-in for the game's world data: network records (ZDO) and their manager, 64 m zones, network views,
// terrain compilers and heightmaps whose ground is flat at the heightmap's own height.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class StringExtensionMethods
{
	// A hash that stays the same across runs and machines (FNV-1a), unlike string.GetHashCode.
	public static int GetStableHashCode(this string text)
	{
		uint hash = 2166136261;
		foreach (char c in text)
			hash = (hash ^ c) * 16777619;
		return unchecked((int)hash);
	}
}

public struct Vector2i(int x, int y)
{
	public int x = x;
	public int y = y;
}

public readonly struct SimulationDistance(int area, int distantArea, bool includeDistant)
{
	public readonly int Area = area;
	public readonly int DistantArea = distantArea;
	public readonly bool IncludeDistant = includeDistant;
}

public static class ZDOVars
{
	public static readonly int s_TCData = "TCData".GetStableHashCode();
}

public class ZDO(Vector3 position, int prefab, long owner)
{
	private readonly Dictionary<int, byte[]> _byteArrays = new();
	private long _owner = owner;

	public int GetPrefab() => prefab;
	public Vector3 GetPosition() => position;
	public bool IsOwner() => _owner == ZDOMan.GetSessionID();
	public void SetOwner(long uid) => _owner = uid;

	public byte[] GetByteArray(int hash, byte[] defaultValue = null) =>
		_byteArrays.TryGetValue(hash, out byte[] data) ? data : defaultValue;

	public void Set(int hash, byte[] data) => _byteArrays[hash] = data;
}

public class ZDOMan
{
	private static readonly long SessionID = Random.Shared.NextInt64(1, long.MaxValue);
	private readonly List<ZDO> _objects = new();

	public ZDOMan() => instance = this;

	public static ZDOMan instance { get; private set; }

	public static long GetSessionID() => SessionID;

	public ZDO CreateNewZDO(Vector3 position, int prefabHash)
	{
		var zdo = new ZDO(position, prefabHash, SessionID);
		_objects.Add(zdo);
		return zdo;
	}

	public void DestroyZDO(ZDO zdo) => _objects.Remove(zdo);

	public void FindSectorObjects(Vector2i sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
	{
		foreach (ZDO zdo in _objects)
		{
			Vector2i zone = ZoneSystem.GetZone(zdo.GetPosition());
			int away = Math.Max(Math.Abs(zone.x - sector.x), Math.Abs(zone.y - sector.y));
			if (away <= distance.Area) sectorObjects.Add(zdo);
			else if (distance.IncludeDistant && away <= distance.DistantArea) distantSectorObjects?.Add(zdo);
		}
	}
}

public class ZoneSystem : MonoBehaviour
{
	public const float ZoneSize = 64f;

	public static ZoneSystem instance { get; private set; }

	private void Awake() => instance = this;

	public static Vector2i GetZone(Vector3 point) =>
		new((int)Mathf.Floor((point.x + ZoneSize / 2f) / ZoneSize), (int)Mathf.Floor((point.z + ZoneSize / 2f) / ZoneSize));
}

public class ZNetView : MonoBehaviour
{
	// Host-side: the object's network record, null until it has arrived.
	public ZDO m_zdo;

	public bool IsValid() => m_zdo != null;
	public ZDO GetZDO() => m_zdo;
	public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();

	public void ClaimOwnership() => m_zdo?.SetOwner(ZDOMan.GetSessionID());
}

public class ZNetScene : MonoBehaviour
{
	public static ZNetScene instance { get; private set; }

	private void Awake() => instance = this;

	// Removes the network record along with the object.
	public void Destroy(GameObject go)
	{
		ZDO zdo = go.GetComponent<ZNetView>()?.GetZDO();
		if (zdo != null) ZDOMan.instance?.DestroyZDO(zdo);
		UnityEngine.Object.Destroy(go);
	}
}

public class TerrainOp : MonoBehaviour
{
}

public class TerrainComp : MonoBehaviour
{
	public static readonly List<TerrainComp> s_instances = new();

	public ZNetView m_nview;

	private void Awake()
	{
		m_nview = GetComponent<ZNetView>();
		s_instances.Add(this);
	}

	private void OnDestroy() => s_instances.Remove(this);

	// The first registered compiler of the zone that holds the point.
	public static TerrainComp FindTerrainCompiler(Vector3 point)
	{
		Vector2i zone = ZoneSystem.GetZone(point);
		return s_instances.Find(c => ZoneSystem.GetZone(c.transform.position) is var z && z.x == zone.x && z.y == zone.y);
	}
}

public class Heightmap : MonoBehaviour
{
	private static readonly List<Heightmap> Heightmaps = new();

	public int m_width = 32;
	public float m_scale = 2f;
	public GameObject m_terrainCompilerPrefab;

	private void Awake() => Heightmaps.Add(this);
	private void OnDestroy() => Heightmaps.Remove(this);

	public static Heightmap FindHeightmap(Vector3 point) =>
		Heightmaps.Find(h =>
		{
			float half = h.m_width * h.m_scale * 0.5f;
			Vector3 center = h.transform.position;
			return Mathf.Abs(point.x - center.x) <= half && Mathf.Abs(point.z - center.z) <= half;
		});

	public static bool GetHeight(Vector3 worldPos, out float height)
	{
		Heightmap heightmap = FindHeightmap(worldPos);
		height = heightmap != null ? heightmap.transform.position.y : 0f;
		return heightmap != null;
	}

	public TerrainComp GetAndCreateTerrainCompiler()
	{
		TerrainComp compiler = TerrainComp.FindTerrainCompiler(transform.position);
		if (compiler != null) return compiler;
		// The game instantiates the terrain compiler prefab here, while this stub builds a bare
		// object that takes only the prefab's name and gets a fresh network view and compiler
		// component.
		var go = new GameObject(m_terrainCompilerPrefab.name);
		go.transform.position = transform.position;
		go.AddComponent<ZNetView>().m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, m_terrainCompilerPrefab.name.GetStableHashCode());
		return go.AddComponent<TerrainComp>();
	}
}
