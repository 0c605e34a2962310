// Stands in for the police mod's own game logic, as the host example and the tests drive it: going
// on and off duty, naming peds, vehicle owners, callouts and pull-overs.
using System;
using LSPD_First_Response.Engine.Scripting.Entities;
using Rage;

namespace LSPD_First_Response.Mod.API
{
    internal static class LspdfrHost
    {
        internal static bool IsOnDuty => Functions.OnDuty;

        /// <summary>Goes on or off duty; Functions.OnOnDutyStateChanged fires only when the state changes.</summary>
        internal static void SetOnDuty(bool onDuty) => Functions.SetOnDuty(onDuty);

        internal static Persona CreatePersona(string forename, string surname, DateTime? birthday = null,
            Gender? gender = null, ELicenseState license = ELicenseState.Valid, bool wanted = false, string advisory = null)
        {
            var generated = Functions.GeneratePersona();
            return new Persona(forename, surname, birthday ?? generated.Birthday, gender ?? generated.Gender)
            {
                ELicenseState = license,
                Wanted = wanted,
                AdvisoryText = advisory
            };
        }

        /// <summary>Gives the ped this persona; later Functions.GetPersonaForPed calls return the same object.</summary>
        internal static void SetPersonaForPed(Ped ped, Persona persona) => Functions.SetPersona(ped, persona);

        internal static void SetVehicleOwner(Vehicle vehicle, Persona owner) => Functions.SetVehicleOwner(vehicle, owner);

        internal static Persona GetVehicleOwner(Vehicle vehicle) => Functions.GetVehicleOwner(vehicle);

        /// <summary>Offers a callout: raises Events.OnCalloutDisplayed and returns its handle.</summary>
        internal static LHandle OfferCallout(string name, string friendlyName = null)
        {
            var handle = new LHandle { CalloutName = name ?? "Callout", CalloutFriendlyName = friendlyName };
            Events.RaiseCalloutDisplayed(handle);
            return handle;
        }

        internal static void AcceptCallout(LHandle callout) => Events.RaiseCalloutAccepted(callout);

        internal static void DeclineCallout(LHandle callout) => Events.RaiseCalloutNotAccepted(callout);

        internal static void FinishCallout(LHandle callout) => Events.RaiseCalloutFinished(callout);

        /// <summary>Starts a traffic stop of the suspect (counted on its persona); it stays current from then on.</summary>
        internal static LHandle StartPullover(Ped suspect)
        {
            var handle = new LHandle { PulloverSuspect = suspect };
            Functions.GetPersonaForPed(suspect).TimesStopped++;
            Functions.CurrentPullover = handle;
            return handle;
        }

        /// <summary>Forgets every persona, owner, zone, pull-over and pursuit and goes off duty without raising the event.</summary>
        internal static void Reset() => Functions.Reset();
    }
}
