// Stands in for the Common Data Framework's API entry (CommonDataFramework.API.CDFFunctions): the
// framework builds its data while the officer is on duty in the police mod, so it is ready then.
using LSPD_First_Response.Mod.API;

namespace CommonDataFramework.API
{
    public static class CDFFunctions
    {
        public static bool IsPluginReady() => LspdfrHost.IsOnDuty;
    }
}
