using System.Collections.Generic;
using UnityEngine;

namespace HearthBelow.VoxelMagic
{
    /// <summary>
    /// The ground of one heightmap: solid below its surface except where a carve in the zone's
    /// carve log has opened it.
    /// </summary>
    public class VoxelZone
    {
        /// <summary>Spacing of the samples taken when looking for open space.</summary>
        private const float Step = 0.1f;

        private readonly Heightmap _heightmap;

        public VoxelZone(Heightmap heightmap)
        {
            _heightmap = heightmap;
        }

        public bool IsSolid(Vector3 point) => IsSolid(point, Carves());

        /// <summary>
        /// False when the probe point above <paramref name="position"/> is open. Otherwise
        /// <paramref name="safe"/> is the lowest spot above the position with
        /// <paramref name="headroom"/> of open space over it.
        /// </summary>
        public bool TryLiftOutOfSolid(Vector3 position, float probeUp, float headroom, out Vector3 safe)
        {
            List<CarveOp> carves = Carves();
            safe = position;
            if (!IsSolid(position + Vector3.up * probeUp, carves))
            {
                return false;
            }

            // The surface is always open, so the search ends there at the latest.
            Heightmap.GetHeight(position, out float surface);
            int steps = Mathf.CeilToInt((surface - position.y) / Step);
            for (int i = 0; i <= steps; i++)
            {
                Vector3 spot = position + Vector3.up * Mathf.Min(i * Step, surface - position.y);
                if (IsOpen(spot, headroom, carves))
                {
                    safe = spot;
                    return true;
                }
            }

            return false;
        }

        private bool IsOpen(Vector3 foot, float headroom, List<CarveOp> carves)
        {
            for (float up = 0f; up <= headroom; up += Step)
            {
                if (IsSolid(foot + Vector3.up * up, carves))
                {
                    return false;
                }
            }

            return !IsSolid(foot + Vector3.up * headroom, carves);
        }

        private bool IsSolid(Vector3 point, List<CarveOp> carves)
        {
            if (!Heightmap.GetHeight(point, out float surface) || point.y >= surface)
            {
                return false;
            }

            foreach (CarveOp op in carves)
            {
                if (op.IsCarve && Inside(op, point))
                {
                    return false;
                }
            }

            return true;
        }

        private static bool Inside(CarveOp op, Vector3 point)
        {
            if (point.y < op.FloorHeight)
            {
                return false;
            }

            Vector3 offset = point - op.Point;
            float reach = op.Reach;
            return op.IsCube
                ? Mathf.Abs(offset.x) <= reach && Mathf.Abs(offset.y) <= reach && Mathf.Abs(offset.z) <= reach
                : offset.sqrMagnitude <= reach * reach;
        }

        /// <summary>The carve log of the zone's terrain compiler as it stands now.</summary>
        private List<CarveOp> Carves()
        {
            TerrainComp compiler = TerrainComp.FindTerrainCompiler(_heightmap.transform.position);
            ZNetView view = compiler != null ? compiler.m_nview : null;
            return view != null && view.IsValid()
                ? CarveData.Read(view.GetZDO().GetByteArray(CarveData.ZdoKey))
                : new List<CarveOp>();
        }
    }
}
