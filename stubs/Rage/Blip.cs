// Stands in for the game's plug-in host API: Blip, a map marker attached to an entity.
using System.Drawing;

namespace Rage
{
    public sealed class Blip
    {
        private bool _deleted;

        internal Blip(Entity entity) { Entity = entity; }

        internal Entity Entity { get; }

        public Color Color { get; set; }
        public float Scale { get; set; } = 1f;
        public string Name { get; set; }

        /// <summary>Flashing only shows on the map: nothing to do here.</summary>
        public void Flash(int interval, int duration) { }

        public bool IsValid() => !_deleted && Entity.Exists();

        public void Delete() { _deleted = true; }
    }
}
