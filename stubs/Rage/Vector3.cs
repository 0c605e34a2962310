// Stands in for the game's plug-in host API: Vector3 (a world position or offset) and Rotator.
using System;

namespace Rage
{
    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

        public static float DistanceSquared(Vector3 a, Vector3 b)
        {
            float dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z;
            return dx * dx + dy * dy + dz * dz;
        }
    }

    public struct Rotator
    {
        public float Pitch;
        public float Roll;
        public float Yaw;

        public Rotator(float pitch, float roll, float yaw) { Pitch = pitch; Roll = roll; Yaw = yaw; }
    }
}
