// Stands in for the game's plug-in host API: Model, a model name and its hash. What a model is
// (vehicle, police car, bike...) is what the host declared for it (Host.DefineVehicleModel).
using System;
using System.Collections.Generic;

namespace Rage
{
    public struct Model
    {
        /// <summary>What the host declared about a model, by hash.</summary>
        internal sealed class Info
        {
            public bool IsVehicle, IsLawEnforcementVehicle, IsEmergencyVehicle, IsBike, IsBicycle, IsQuadBike;

            /// <summary>The manufacturer's text label (GET_MAKE_NAME_FROM_VEHICLE_MODEL); null when none.</summary>
            public string Make;
        }

        internal static readonly Dictionary<uint, Info> Declared = new Dictionary<uint, Info>();

        private readonly string _name;

        public Model(string name)
        {
            _name = name ?? string.Empty;
            Hash = HashOf(_name);
        }

        public string Name => _name;
        public uint Hash { get; }

        public bool IsVehicle => Find()?.IsVehicle == true;
        public bool IsLawEnforcementVehicle => Find()?.IsLawEnforcementVehicle == true;
        public bool IsEmergencyVehicle => Find()?.IsEmergencyVehicle == true;
        public bool IsBike => Find()?.IsBike == true;
        public bool IsBicycle => Find()?.IsBicycle == true;
        public bool IsQuadBike => Find()?.IsQuadBike == true;

        /// <summary>Models need no streaming here: loading is immediate.</summary>
        public void LoadAndWait() { }

        public void Dismiss() { }

        private Info Find()
        {
            lock (Declared) return Declared.TryGetValue(Hash, out var info) ? info : null;
        }

        /// <summary>The game's name hash (Jenkins one-at-a-time over the lower-case name).</summary>
        internal static uint HashOf(string name)
        {
            uint h = 0;
            foreach (char ch in name.ToLowerInvariant())
            {
                h += (byte)ch;
                h += h << 10;
                h ^= h >> 6;
            }
            h += h << 3;
            h ^= h >> 11;
            h += h << 15;
            return h;
        }
    }
}
