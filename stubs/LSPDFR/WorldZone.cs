// Stands in for the police mod's map zone (LSPD_First_Response.Mod.API.WorldZone): the named area a
// position lies in. The world here has no map, so Functions.GetZoneAtPosition finds none.
namespace LSPD_First_Response.Mod.API
{
    public class WorldZone
    {
        public string RealAreaName { get; }
    }
}
