// Stands in for the police mod's map zone (LSPD_First_Response.Mod.API.WorldZone): the named area a
// position lies in (Functions.GetZoneAtPosition looks through Functions.Zones).
using Rage;

namespace LSPD_First_Response.Mod.API
{
    public class WorldZone
    {
        internal WorldZone(string realAreaName, Vector3 center, float radius)
        {
            RealAreaName = realAreaName;
            Center = center;
            Radius = radius;
        }

        public string RealAreaName { get; }

        internal Vector3 Center { get; }

        internal float Radius { get; }

        internal bool Contains(Vector3 p)
        {
            float dx = p.X - Center.X, dy = p.Y - Center.Y, dz = p.Z - Center.Z;
            return dx * dx + dy * dy + dz * dz <= Radius * Radius;
        }
    }
}
