using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HearthBelow.VoxelMagic
{
    /// <summary>The voxel ground by position: one zone per heightmap, kept while the heightmap lives.</summary>
    public static class VoxelWorld
    {
        private static readonly Dictionary<Heightmap, VoxelZone> Zones = new Dictionary<Heightmap, VoxelZone>();

        /// <summary>Null where there is no heightmap, or while the ground there is pending.</summary>
        public static VoxelZone GetActiveZoneAt(Vector3 position)
        {
            Heightmap heightmap = Heightmap.FindHeightmap(position);
            if (heightmap == null || IsGroundPendingAt(position))
            {
                return null;
            }

            if (!Zones.TryGetValue(heightmap, out VoxelZone zone))
            {
                // Zones of heightmaps that have been destroyed are dropped as new ones come in.
                foreach (Heightmap gone in Zones.Keys.Where(h => h == null).ToList())
                {
                    Zones.Remove(gone);
                }
                Zones[heightmap] = zone = new VoxelZone(heightmap);
            }

            return zone;
        }

        /// <summary>
        /// True where a terrain compiler stands but its network view is not valid yet, so its
        /// carve log has not arrived.
        /// </summary>
        public static bool IsGroundPendingAt(Vector3 position)
        {
            TerrainComp compiler = TerrainComp.FindTerrainCompiler(position);
            return compiler != null && (compiler.m_nview == null || !compiler.m_nview.IsValid());
        }

        /// <summary>False when the ground there cannot be sampled.</summary>
        public static bool TrySampleSolid(Vector3 position, out bool blocked)
        {
            VoxelZone zone = GetActiveZoneAt(position);
            blocked = zone != null && zone.IsSolid(position);
            return zone != null;
        }

        public static bool TryRelocateOutOfSolid(Vector3 position, float probeUp, float headroom, out Vector3 target)
        {
            target = position;
            VoxelZone zone = GetActiveZoneAt(position);
            return zone != null && zone.TryLiftOutOfSolid(position, probeUp, headroom, out target);
        }
    }
}
