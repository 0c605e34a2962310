using System;
using System.Linq;
using System.Reflection;
using LSPD_First_Response.Mod.API;
using Xunit;

namespace pdComp.Tests
{
    /// <summary>
    /// The record source chosen by [Integration] Mode. Stop The Ped, once loaded, stays loaded for
    /// the life of an application domain and would be found by every later test, so this runs in a
    /// domain of its own.
    /// </summary>
    public class JobsRecordSource
    {
        [Fact]
        public void ModeStpChoosesStopThePedOverTheDataFrameworkAndItsIdEventsFeedTheLookups()
        {
            var domain = AppDomain.CreateDomain("stp", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                var worker = (StpWorker)domain.CreateInstanceAndUnwrap(typeof(StpWorker).Assembly.FullName, typeof(StpWorker).FullName);
                string[] seen = worker.Run();

                Assert.Equal("StpRecordProvider", seen[0]);
                Assert.Equal("Stu Pedd", seen[1]);
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }
    }

    /// <summary>Goes on duty with both add-ons installed and Mode = Stp, then has Stop The Ped ask a ped for ID.</summary>
    public sealed class StpWorker : MarshalByRefObject
    {
        public string[] Run()
        {
            using (new OnDuty("[Integration]\nMode = Stp\n", cdf: true, stp: true))
            {
                var ped = Rage.Host.AddPed("Stu", "Pedd");
                LspdfrHost.SetPersonaForPed(ped, LspdfrHost.CreatePersona("Stu", "Pedd"));
                AppDomain.CurrentDomain.GetAssemblies().Single(a => a.GetName().Name == "StopThePed")
                    .GetType("StopThePed.API.Events")
                    .GetMethod("RaiseAskId", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { ped });
                Rage.Host.RunFrames(2);
                return new[] { Main.Records.GetType().Name, string.Join(",", Main.Peds.AllCollected().Select(p => p.Forename + " " + p.Surname)) };
            }
        }
    }
}
