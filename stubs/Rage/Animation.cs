// Stands in for the game's plug-in host API: animation dictionaries, animation flags and ped bone ids.
using System;

namespace Rage
{
    public sealed class AnimationDictionary
    {
        public AnimationDictionary(string name) { }

        /// <summary>Dictionaries need no streaming here: loading is immediate.</summary>
        public void LoadAndWait() { }

        public void Dismiss() { }
    }

    [Flags]
    public enum AnimationFlags
    {
        Loop = 1,
        UpperBodyOnly = 16,
        SecondaryTask = 32,
    }

    /// <summary>Bone ids are passed as numbers (cast from ushort).</summary>
    public enum PedBoneId : ushort
    {
    }
}
