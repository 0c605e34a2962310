// Stands in for the game's plug-in host API: World, which holds the entities the host added, the
// world clock and street areas, and answers street names and line traces against the entities.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rage
{
    public static class World
    {
        internal static readonly object Sync = new object();
        private static readonly List<Entity> _entities = new List<Entity>();

        internal static void Add(Entity e) { lock (Sync) _entities.Add(e); }
        internal static void Remove(Entity e) { lock (Sync) _entities.Remove(e); }

        internal static Entity[] Entities { get { lock (Sync) return _entities.ToArray(); } }

        public static Ped[] GetAllPeds() => Entities.OfType<Ped>().Where(p => p.Exists()).ToArray();

        public static Vehicle[] GetAllVehicles() => Entities.OfType<Vehicle>().Where(v => v.Exists()).ToArray();

        /// <summary>The world clock; it advances with game time (see Host.RunFrames).</summary>
        public static DateTime DateTime { get; internal set; } = new DateTime(2024, 1, 1, 12, 0, 0);

        /// <summary>The world here has no map, so no position lies on a named street.</summary>
        public static string GetStreetName(Vector3 position) => string.Empty;

        /// <summary>
        /// Traces the segment against the entities in the world, each taken as a sphere of half
        /// its height around a point that high above its position; there is no terrain or building.
        /// The first entity along the segment (not ignored) is the hit.
        /// </summary>
        public static HitResult TraceLine(Vector3 start, Vector3 end, TraceFlags flags, params Entity[] ignoredEntities)
        {
            var ignored = new HashSet<Entity>(ignoredEntities ?? new Entity[0]);
            float dx = end.X - start.X, dy = end.Y - start.Y, dz = end.Z - start.Z;
            float len2 = dx * dx + dy * dy + dz * dz;
            HitResult best = default;
            float bestT = float.MaxValue;
            foreach (var e in Entities)
            {
                // A ped in a vehicle is inside the vehicle's body.
                if (!e.Exists() || ignored.Contains(e) || (e as Ped)?.CurrentVehicle != null) continue;
                var p = e.Position;
                float radius = Math.Max(0.3f, e.Height * 0.5f);
                var c = new Vector3(p.X, p.Y, p.Z + radius);
                float t = len2 <= 0f ? 0f : ((c.X - start.X) * dx + (c.Y - start.Y) * dy + (c.Z - start.Z) * dz) / len2;
                t = Math.Max(0f, Math.Min(1f, t));
                var q = new Vector3(start.X + dx * t, start.Y + dy * t, start.Z + dz * t);
                if (Vector3.DistanceSquared(q, c) <= radius * radius && t < bestT)
                {
                    bestT = t;
                    best = new HitResult(true, e, q);
                }
            }
            return best;
        }
    }

    [Flags]
    public enum TraceFlags : uint
    {
        None = 0,
    }

    public struct HitResult
    {
        internal HitResult(bool hit, Entity entity, Vector3 position)
        {
            Hit = hit;
            HitEntity = entity;
            HitPosition = position;
        }

        public bool Hit { get; }
        public Entity HitEntity { get; }
        public Vector3 HitPosition { get; }
    }
}
