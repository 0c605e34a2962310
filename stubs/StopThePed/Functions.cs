// Stands in for Stop The Ped's StopThePed.API.Functions and StopThePed.API.STPVehicleStatus: the
// functions pdComp calls by name (StpApi, StpDiagnosticsLogger), keeping per-ped and per-vehicle state,
// and the traffic-stop menu's hand-over of an outstanding ticket, which the host plays.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using Rage;

namespace StopThePed.API
{
    public enum STPVehicleStatus
    {
        Valid,
        Expired,
        None
    }

    public static class Functions
    {
        /// <summary>Metadata keys the add-on's search results are written under.</summary>
        private const string PedSearchKey = "searchPed";
        private const string VehicleSearchKey = "searchVehicle";

        /// <summary>Metadata flags of a ticket another plug-in leaves for the traffic-stop menu to hand over.</summary>
        private const string OutstandingTicketKey = "CompuLiteHasOutstandingTicket";
        private const string GiveTicketKey = "STPTrafficStopGiveTicket";

        private sealed class PedState
        {
            public bool Stopped;
            public bool Grabbed;
            public bool AlcoholOverLimit;
            public bool UnderDrugsInfluence;
            public List<string> SearchItems = new List<string>();
        }

        private sealed class VehicleState
        {
            public STPVehicleStatus Registration = STPVehicleStatus.Valid;
            public STPVehicleStatus Insurance = STPVehicleStatus.Valid;
            public List<string> SearchItems = new List<string>();
        }

        private static readonly object Gate = new object();

        /// <summary>State per entity, keyed by its handle.</summary>
        private static readonly Dictionary<PoolHandle, PedState> Peds = new Dictionary<PoolHandle, PedState>();
        private static readonly Dictionary<PoolHandle, VehicleState> Vehicles = new Dictionary<PoolHandle, VehicleState>();

        public static STPVehicleStatus getVehicleRegistrationStatus(Vehicle vehicle)
        {
            lock (Gate) return VehicleOf(vehicle).Registration;
        }

        public static STPVehicleStatus getVehicleInsuranceStatus(Vehicle vehicle)
        {
            lock (Gate) return VehicleOf(vehicle).Insurance;
        }

        public static void setVehicleRegistrationStatus(Vehicle vehicle, STPVehicleStatus status)
        {
            lock (Gate) VehicleOf(vehicle).Registration = status;
        }

        public static void setVehicleInsuranceStatus(Vehicle vehicle, STPVehicleStatus status)
        {
            lock (Gate) VehicleOf(vehicle).Insurance = status;
        }

        public static bool isPedAlcoholOverLimit(Ped ped)
        {
            lock (Gate) return PedOf(ped).AlcoholOverLimit;
        }

        public static bool isPedUnderDrugsInfluence(Ped ped)
        {
            lock (Gate) return PedOf(ped).UnderDrugsInfluence;
        }

        public static bool isPedStopped(Ped ped)
        {
            lock (Gate) return PedOf(ped).Stopped;
        }

        public static bool isPedGrabbed(Ped ped)
        {
            lock (Gate) return PedOf(ped).Grabbed;
        }

        /// <summary>Writes the vehicle's search items into its metadata, where a search reads them.</summary>
        public static void injectVehicleSearchItems(Vehicle vehicle)
        {
            List<string> items;
            lock (Gate) items = VehicleOf(vehicle).SearchItems.ToList();
            if (items.Count > 0) SetMetadata(vehicle, VehicleSearchKey, items);
        }

        /// <summary>Writes the ped's search items into its metadata, where a pat-down reads them.</summary>
        public static void injectPedSearchItems(Ped ped)
        {
            List<string> items;
            lock (Gate) items = PedOf(ped).SearchItems.ToList();
            if (items.Count > 0) SetMetadata(ped, PedSearchKey, items);
        }

        // ---------- host-facing: the state the add-on would decide in game ----------

        internal static void SetPedStopped(Ped ped, bool stopped)
        {
            lock (Gate) PedOf(ped).Stopped = stopped;
        }

        /// <summary>What a pat-down of this ped finds; written to metadata by injectPedSearchItems.</summary>
        internal static void SetPedSearchItems(Ped ped, IEnumerable<string> items)
        {
            lock (Gate) PedOf(ped).SearchItems = (items ?? Enumerable.Empty<string>()).ToList();
        }

        /// <summary>
        /// The officer hands the ped its outstanding ticket from the traffic-stop menu: the give-ticket
        /// flag is set. False, and nothing changes, when the ped has no outstanding ticket.
        /// </summary>
        internal static bool GiveOutstandingTicket(Ped ped)
        {
            object metadata = ped?.Metadata;
            if (!(metadata is DynamicObject store) || !store.TryGetMember(new KeyGetter(OutstandingTicketKey), out object outstanding)
                || !(outstanding is bool owed) || !owed)
                return false;
            return SetMetadata(ped, GiveTicketKey, true);
        }

        // ---------- state and metadata ----------

        private static PedState PedOf(Ped ped)
        {
            if (ped == null) throw new ArgumentNullException(nameof(ped));
            if (!Peds.TryGetValue(ped.Handle, out PedState state)) Peds[ped.Handle] = state = new PedState();
            return state;
        }

        private static VehicleState VehicleOf(Vehicle vehicle)
        {
            if (vehicle == null) throw new ArgumentNullException(nameof(vehicle));
            if (!Vehicles.TryGetValue(vehicle.Handle, out VehicleState state)) Vehicles[vehicle.Handle] = state = new VehicleState();
            return state;
        }

        private static bool SetMetadata(Entity entity, string key, object value)
        {
            object metadata = entity?.Metadata;
            return metadata is DynamicObject store && store.TrySetMember(new KeySetter(key), value);
        }

        /// <summary>Names a metadata key to read, known only at run time.</summary>
        private sealed class KeyGetter : GetMemberBinder
        {
            public KeyGetter(string name) : base(name, false) { }

            public override DynamicMetaObject FallbackGetMember(DynamicMetaObject target, DynamicMetaObject errorSuggestion)
                => errorSuggestion ?? throw new InvalidOperationException("Metadata key " + Name + " cannot be read.");
        }

        /// <summary>Names a metadata key known only at run time.</summary>
        private sealed class KeySetter : SetMemberBinder
        {
            public KeySetter(string name) : base(name, false) { }

            public override DynamicMetaObject FallbackSetMember(DynamicMetaObject target, DynamicMetaObject value, DynamicMetaObject errorSuggestion)
                => errorSuggestion ?? throw new InvalidOperationException("Metadata key " + Name + " cannot be written.");
        }
    }
}
