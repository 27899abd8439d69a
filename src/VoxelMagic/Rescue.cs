using System.Linq;
using UnityEngine;

namespace HearthBelow.VoxelMagic
{
    /// <summary>
    /// Recovery of buried actors. Whether the ground is solid above the actor's position
    /// decides what happens. If it is open air, the actor is left alone. If it is solid,
    /// the actor is lifted out to a spot with headroom.
    /// </summary>
    public static class Rescue
    {
        /// <summary>Probe height and headroom for a buried character or creature.</summary>
        public const float CharacterProbeUp = 1f;
        public const float CharacterHeadroom = 1.5f;

        /// <summary>Probe height and headroom for a buried dropped item (smaller).</summary>
        public const float ItemProbeUp = 0.3f;
        public const float ItemHeadroom = 0.5f;

        /// <summary>
        /// True while <paramref name="character"/> is deliberately out of its own collider
        /// (the debug no-clip). The collision rescues then leave it free to fly through the
        /// terrain instead of treating it as wedged.
        /// </summary>
        public static bool IsNoClipping(Character character)
        {
            return character != null && character.IsPlayer() && character.IsDebugFlying()
                && character.m_collider != null && !character.m_collider.enabled;
        }

        /// <summary>
        /// Moves an actor to <paramref name="target"/> and keeps its physics body in line
        /// with its transform. The next fixed step then starts from the actor's new
        /// position instead of snapping it back.
        /// </summary>
        public static void PlaceAt(Transform transform, Rigidbody body, Vector3 target)
        {
            transform.position = target;

            if (body == null)
            {
                return;
            }

            body.position = target;
            // Zeroing velocity keeps a falling body from carrying its speed back into the rock on
            // the next step.
            body.linearVelocity = Vector3.zero;
        }

        /// <summary>
        /// Places a character at <paramref name="target"/> and clears its recorded fall
        /// peak, so a rescue is never counted as a landing.
        /// </summary>
        public static void PlaceAt(Character character, Vector3 target)
        {
            PlaceAt(character.transform, character.m_body, target);
            // The fall peak is set to the landing height, so the drop counts as zero and no fall
            // landing follows.
            character.m_maxAirAltitude = target.y;
        }

        /// <summary>
        /// Frees a buried network object that this client owns. Not every ZNetView has a
        /// rigidbody, so the body is optional. True when the object was moved.
        /// </summary>
        public static bool TryUnbury(ZNetView networkView, Transform transform, Rigidbody body, float probeUp, float headroom)
        {
            // Only the owning client moves the object.
            if (networkView == null || !networkView.IsValid() || !networkView.IsOwner())
            {
                return false;
            }

            if (!VoxelWorld.TryRelocateOutOfSolid(transform.position, probeUp, headroom, out Vector3 target))
            {
                return false;
            }

            PlaceAt(transform, body, target);
            return true;
        }

        /// <summary>
        /// The terrain check shared by the classes that override it. It lifts a body that has
        /// sunk into solid rock. Returns false when the body is not below the terrain surface,
        /// when solidity cannot be sampled, or when no safe spot is found.
        /// </summary>
        public static bool HandleTerrainCheck(Transform transform, Rigidbody body, float probeUp, float headroom)
        {
            Vector3 position = transform.position;

            // Only a body more than 0.35 below the heightmap surface is handled. With the surface
            // at 10, a body at y 9.7 returns false, and one at y 9.6 goes on.
            if (!Heightmap.GetHeight(position, out float surface) || position.y >= surface - 0.35f)
            {
                return false;
            }

            // While the ground here is pending, this returns true without moving the body, so it
            // stays where it is.
            if (VoxelWorld.IsGroundPendingAt(position))
            {
                return true;
            }

            if (!VoxelWorld.TrySampleSolid(position + Vector3.up * probeUp, out bool blocked))
            {
                return false;
            }

            // Open air above the probe point also returns true without a move, leaving the body
            // below the heightmap surface.
            if (!blocked)
            {
                return true;
            }

            if (!VoxelWorld.TryRelocateOutOfSolid(position, probeUp, headroom, out Vector3 safe))
            {
                return false;
            }

            PlaceAt(transform, body, safe);
            return true;
        }

        /// <summary>
        /// Lifts out of the rock every locally owned character (players and creatures alike)
        /// that has sunk within <paramref name="range"/> of <paramref name="point"/>.
        /// </summary>
        public static void EjectBuried(Vector3 point, float range)
        {
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || character.m_nview == null || !character.m_nview.IsValid()
                    || !character.m_nview.IsOwner() || IsNoClipping(character))
                {
                    continue;
                }

                Vector3 position = character.transform.position;

                // Distance is horizontal only, so a character far above or below the point still
                // counts.
                if (Utils.DistanceXZ(position, point) > range)
                {
                    continue;
                }

                VoxelZone zone = VoxelWorld.GetActiveZoneAt(position);

                // A character outside an active voxel zone is left in place.
                if (zone != null && zone.TryLiftOutOfSolid(position, CharacterProbeUp, CharacterHeadroom, out Vector3 safe))
                {
                    PlaceAt(character, safe);
                }
            }
        }
    }
}
