// Stands in for the game's plug-in host API: Vehicle, with the plate, colours and speed the host set.
using System.Drawing;
using System.Linq;

namespace Rage
{
    public class Vehicle : Entity
    {
        internal Vehicle(Model model, Vector3 position, float heading) : base(model, position, heading) { }

        public string LicensePlate { get; set; } = string.Empty;
        public Color PrimaryColor { get; internal set; } = Color.Black;
        public Color SecondaryColor { get; internal set; } = Color.Black;
        public bool IsStolen { get; set; }

        /// <summary>The ped in the driver's seat, or null.</summary>
        public Ped Driver => World.GetAllPeds().FirstOrDefault(p => p.CurrentVehicle == this && p.Seat == -1);
    }
}
