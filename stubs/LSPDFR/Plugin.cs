// Stands in for the police mod's plug-in base class (LSPD_First_Response.Mod.API.Plugin): the mod
// creates each plug-in, calls Initialize once, and Finally when it unloads it.
namespace LSPD_First_Response.Mod.API
{
    public abstract class Plugin
    {
        public abstract void Initialize();

        public abstract void Finally();
    }
}
