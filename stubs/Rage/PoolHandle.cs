// Stands in for the game's plug-in host API: PoolHandle, the game's handle of an entity.
using System;

namespace Rage
{
    public struct PoolHandle : IEquatable<PoolHandle>
    {
        internal readonly uint Value;

        internal PoolHandle(uint value) { Value = value; }

        public bool Equals(PoolHandle other) => Value == other.Value;
        public override bool Equals(object obj) => obj is PoolHandle h && h.Value == Value;
        public override int GetHashCode() => (int)Value;
        public override string ToString() => Value.ToString();

        public static bool operator ==(PoolHandle a, PoolHandle b) => a.Value == b.Value;
        public static bool operator !=(PoolHandle a, PoolHandle b) => a.Value != b.Value;
    }
}
