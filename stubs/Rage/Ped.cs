// Stands in for the game's plug-in host API: Ped (a person in the world) and its task invoker.
using System;
using System.Linq;

namespace Rage
{
    public class Ped : Entity
    {
        internal Ped(Model model, Vector3 position, float heading) : base(model, position, heading)
        {
            Height = 1.8f;
            Tasks = new TaskInvoker();
        }

        /// <summary>Given by the host when it adds the ped; read by the police mod's stand-in for its persona.</summary>
        internal string Forename, Surname;

        /// <summary>Seat in CurrentVehicle: -1 is the driver's seat.</summary>
        internal int Seat = -1;

        private Vehicle _vehicle;

        public bool IsDead { get; internal set; }

        public Vehicle CurrentVehicle
        {
            get => _vehicle != null && _vehicle.Exists() ? _vehicle : null;
            internal set => _vehicle = value;
        }

        /// <summary>The argument (count a ped getting in as in) makes no difference here: entering is immediate.</summary>
        public bool IsInAnyVehicle(bool atGetIn) => CurrentVehicle != null;

        /// <summary>A ped in a vehicle moves at the vehicle's speed.</summary>
        public override float Speed
        {
            get => CurrentVehicle?.Speed ?? base.Speed;
            internal set => base.Speed = value;
        }

        public TaskInvoker Tasks { get; }

        /// <summary>Every ped has the full skeleton here, so a bone's index is its id.</summary>
        public int GetBoneIndex(PedBoneId boneId) => (int)boneId;

        /// <summary>No named-bone table is kept: a name is not found.</summary>
        public int GetBoneIndex(string boneName) => -1;

        /// <summary>The vehicles nearest to the ped, up to count, nearest first.</summary>
        public Vehicle[] GetNearbyVehicles(int count)
        {
            Vector3 p = Position;
            return World.GetAllVehicles()
                .OrderBy(v => Vector3.DistanceSquared(p, v.Position))
                .Take(Math.Max(0, count))
                .ToArray();
        }
    }

    public sealed class TaskInvoker
    {
        internal TaskInvoker() { }

        /// <summary>Animations only show in the game: nothing to do here.</summary>
        public void PlayAnimation(AnimationDictionary dictionary, string animationName, float blendInSpeed, AnimationFlags flags) { }

        public void ClearSecondary() { }
    }
}
