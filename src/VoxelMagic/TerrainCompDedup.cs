/*
 * Stops two terrain compilers from living on the same heightmap. Resolve sets an arriving compiler
 * against the registered one at its position, picks a keeper with Prefer (has a ZDO, then carve
 * byte count, then terrain byte count), copies the loser's longer byte arrays into the keeper's
 * ZDO, then unregisters and destroys the loser. Acquire reuses a registered compiler, and creates
 * one only when no unspawned ZDO with the compiler prefab hash lies within half a heightmap of the
 * position. The scan buffer and the cached hash are shared static state.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HearthBelow.VoxelMagic;

// Terrain Compiler覆盖物无法穿越客机区域生成而不被复制：unspawned的terrain compiler会一直在另一个实例范围内
// 作为附近的persistent ZDO留存，与已生成的那份竞争。
// 得到所有权的那份全权负责，另一份的数据在此之前搬过去——不这样另一份退场时会把它的编辑带走；注入数据
// 写成ZDO的存储形式。
public static class TerrainCompDedup
{
    private static readonly SimulationDistance ThisSectorOnly = new SimulationDistance(0, 0, false);
    /// <summary>
    /// Reused scan buffer, emptied before and after each scan so it holds no ZDO references between
    /// calls.
    /// </summary>
    private static readonly List<ZDO> SectorZdos = new List<ZDO>();

    // 未生成的ZDO只能按prefab哈希识别。
    private static int _prefabHash;

    /// <summary>
    /// Returns true when the arriving compiler stays: no scene, a null argument, no compiler found,
    /// or the one found is itself. Returns false when the registered one wins, and by then the
    /// arriving one is already being destroyed.
    /// </summary>
    public static bool Resolve(TerrainComp arriving)
    {
        if (ZNetScene.instance == null || arriving == null) return true;
        TerrainComp against = TerrainComp.FindTerrainCompiler(arriving.transform.position);
        if (against == null || against == arriving) return true;
        bool preferred = Prefer(arriving, against);
        TerrainComp keep = preferred ? arriving : against;
        TerrainComp discard = preferred ? against : arriving;
        Salvage(discard, keep);
        // Salvage must come before Discard, because Discard destroys the loser and its ZDO data
        // with it.
        Discard(discard);
        HearthBelowPlugin.HearthBelowLogger.LogDebug($"Culled a duplicate terrain compiler at {arriving.transform.position}");
        return preferred;
    }

    // 已登记的优先；附近尚有未生成的同类ZDO时不新建。
    public static TerrainComp Acquire(Heightmap heightmap)
    {
        TerrainComp compiler = TerrainComp.FindTerrainCompiler(heightmap.transform.position);
        if (compiler != null) return compiler;
        // A null result means an unspawned compiler already covers this heightmap, so the caller
        // must not make a second one.
        return HasUnspawnedComp(heightmap) ? null : heightmap.GetAndCreateTerrainCompiler();
    }

    private static bool HasUnspawnedComp(Heightmap heightmap)
    {
        if (ZDOMan.instance == null || ZoneSystem.instance == null) return false;
        int prefab = PrefabHash(heightmap);
        // Zero means the prefab is missing. The hash is cached only when nonzero, so a later call
        // tries again.
        if (prefab == 0) return false;
        Vector3 position = heightmap.transform.position;
        // With width 64 and scale 1 the collar is 32, so a match must lie within 32 units in both
        // x and z.
        float collar = heightmap.m_width * heightmap.m_scale * 0.5f;
        SectorZdos.Clear();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(position), ThisSectorOnly, SectorZdos, null);
        bool present = false;
        foreach (ZDO zdo in SectorZdos)
            if (zdo.GetPrefab() == prefab)
            {
                Vector3 at = zdo.GetPosition();
                if (Mathf.Abs(at.x - position.x) <= collar && Mathf.Abs(at.z - position.z) <= collar)
                {
                    present = true;
                    break;
                }
            }
        SectorZdos.Clear();
        return present;
    }

    private static int PrefabHash(Heightmap heightmap)
    {
        if (_prefabHash != 0) return _prefabHash;
        GameObject prefab = heightmap.m_terrainCompilerPrefab;
        if (prefab != null) _prefabHash = prefab.name.GetStableHashCode();
        return _prefabHash;
    }

    // 有ZDO的优先，其次比雕刻数据量，再比地形数据量。两份同量时保留先到者。
    private static bool Prefer(TerrainComp candidate, TerrainComp against)
    {
        ZDO candidateZDO = ZdoOf(candidate);
        ZDO againstZDO = ZdoOf(against);
        // If neither compiler has a ZDO, this returns true and the candidate is kept.
        if (againstZDO == null) return true;
        if (candidateZDO == null) return false;

        int candidateCarve = ByteCount(candidateZDO, CarveData.ZdoKey);
        int againstCarve = ByteCount(againstZDO, CarveData.ZdoKey);
        if (candidateCarve != againstCarve) return candidateCarve > againstCarve;
        // Equal terrain counts return false, so the compiler found first is kept.
        return ByteCount(candidateZDO, ZDOVars.s_TCData) > ByteCount(againstZDO, ZDOVars.s_TCData);
    }

    private static void Salvage(TerrainComp loser, TerrainComp winner)
    {
        ZDO loserZDO = ZdoOf(loser);
        ZDO winnerZDO = ZdoOf(winner);
        if (loserZDO == null || winnerZDO == null) return;
        byte[] carve = loserZDO.GetByteArray(CarveData.ZdoKey);
        byte[] terrain = loserZDO.GetByteArray(ZDOVars.s_TCData);
        // An array is copied only when it is strictly longer than the winner's, so equal or
        // shorter data leaves the winner's data as it is.
        bool hasCarve = carve != null && carve.Length > ByteCount(winnerZDO, CarveData.ZdoKey);
        bool hasTerrain = terrain != null && terrain.Length > ByteCount(winnerZDO, ZDOVars.s_TCData);
        if (!hasCarve && !hasTerrain) return;

        ZNetView winnerView = ViewOf(winner);
        if (winnerView == null) return;
        winnerView.ClaimOwnership();
        // Writes happen only if this peer holds ownership after the claim. Otherwise nothing is
        // copied.
        if (!winnerView.IsOwner()) return;
        if (hasCarve) winnerZDO.Set(CarveData.ZdoKey, carve);
        if (hasTerrain) winnerZDO.Set(ZDOVars.s_TCData, terrain);
    }

    // 先从实例名单中移除并停用；无有效ZNetView时直接销毁，否则领用后经网络场景销毁。
    private static void Discard(TerrainComp terrainCompiler)
    {
        // Unregistering first means FindTerrainCompiler stops returning this compiler before the
        // destroy completes.
        TerrainComp.s_instances.Remove(terrainCompiler);
        terrainCompiler.enabled = false;
        ZNetView view = ViewOf(terrainCompiler);
        if (view == null) { Object.Destroy(terrainCompiler.gameObject); return; }
        view.ClaimOwnership();
        ZNetScene.instance.Destroy(terrainCompiler.gameObject);
    }

    private static int ByteCount(ZDO zoneData, int key)
    {
        byte[] bytes = zoneData.GetByteArray(key);
        return bytes != null ? bytes.Length : 0;
    }

    private static ZNetView ViewOf(TerrainComp terrainCompiler)
    {
        ZNetView view = terrainCompiler.m_nview;
        if (view == null) view = terrainCompiler.GetComponent<ZNetView>();
        // An invalid view counts as none, so ZdoOf gives null and this compiler is treated as
        // having no ZDO.
        return view != null && view.IsValid() ? view : null;
    }

    private static ZDO ZdoOf(TerrainComp terrainCompiler) => ViewOf(terrainCompiler)?.GetZDO();
}
