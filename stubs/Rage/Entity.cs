// Stands in for the game's plug-in host API: Entity, the base of peds, vehicles and objects.
// Its state is plain fields that the host sets; it lives in World until deleted.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;

namespace Rage
{
    public abstract class Entity
    {
        private static uint _nextHandle = 1;
        private Vector3 _position;
        private Entity _attachedTo;

        internal Entity(Model model, Vector3 position, float heading)
        {
            lock (World.Sync) Handle = new PoolHandle(_nextHandle++);
            Model = model;
            _position = position;
            Heading = heading;
            World.Add(this);
        }

        public PoolHandle Handle { get; }
        public Model Model { get; internal set; }

        /// <summary>An attached entity, or a ped in a vehicle, is where that entity is.</summary>
        public Vector3 Position
        {
            get
            {
                if (this is Ped ped && ped.CurrentVehicle != null) return ped.CurrentVehicle.Position;
                return _attachedTo != null && _attachedTo.Exists() ? _attachedTo.Position : _position;
            }
            internal set => _position = value;
        }

        /// <summary>Degrees; 0 faces north (+Y), 90 faces west, as in the game.</summary>
        internal float Heading { get; set; }

        /// <summary>Metres per second.</summary>
        public virtual float Speed { get; internal set; }

        public float Height { get; internal set; } = 1.5f;

        /// <summary>Per-entity store that add-ons read and write by name.</summary>
        public dynamic Metadata { get; } = new MetadataStore();

        internal bool Deleted;

        public bool Exists() => !Deleted;

        public void Delete()
        {
            if (Deleted) return;
            Deleted = true;
            World.Remove(this);
        }

        public Vector3 ForwardVector
        {
            get
            {
                double r = Heading * Math.PI / 180.0;
                return new Vector3((float)-Math.Sin(r), (float)Math.Cos(r), 0f);
            }
        }

        public Vector3 RightVector
        {
            get
            {
                double r = Heading * Math.PI / 180.0;
                return new Vector3((float)Math.Cos(r), (float)Math.Sin(r), 0f);
            }
        }

        /// <summary>Offset X is to the right, Y forward, Z up, relative to the entity's heading.</summary>
        public Vector3 GetOffsetPosition(Vector3 offset)
        {
            Vector3 p = Position, f = ForwardVector, r = RightVector;
            return new Vector3(
                p.X + r.X * offset.X + f.X * offset.Y,
                p.Y + r.Y * offset.X + f.Y * offset.Y,
                p.Z + offset.Z);
        }

        public void AttachTo(Entity entity, int boneIndex, Vector3 offset, Rotator rotation)
        {
            _attachedTo = entity;
        }

        public void Detach()
        {
            if (_attachedTo != null) _position = _attachedTo.Position;
            _attachedTo = null;
        }

        public Blip AttachBlip() => new Blip(this);

        public override string ToString() => GetType().Name + " " + Handle + " (" + Model.Name + ")";

        /// <summary>Backs Entity.Metadata: named values kept per entity.</summary>
        private sealed class MetadataStore : DynamicObject
        {
            private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            public override bool TryGetMember(GetMemberBinder binder, out object result)
            {
                lock (_values) return _values.TryGetValue(binder.Name, out result);
            }

            public override bool TrySetMember(SetMemberBinder binder, object value)
            {
                lock (_values) _values[binder.Name] = value;
                return true;
            }

            public override IEnumerable<string> GetDynamicMemberNames()
            {
                lock (_values) return _values.Keys.ToList();
            }
        }
    }
}
