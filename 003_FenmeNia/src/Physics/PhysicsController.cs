using System;
using Microsoft.Xna.Framework;
using FenmeNia.Entities;

namespace FenmeNia.Physics
{
    public static class PhysicsController
    {
        /// <summary>
        /// Unit direction from the position towards the gravity shape that pulls hardest (nearest
        /// surface, distance divided by influence); defaultDirection when no shape pulls.
        /// </summary>
        public static Vector3 GetGravityDirection(Vector3 position, Vector3 defaultDirection, IProximityShape[] gravityShapes)
        {
            Vector3 direction = defaultDirection;
            float best = float.MaxValue;
            if (gravityShapes != null)
            {
                foreach (IProximityShape shape in gravityShapes)
                {
                    if (shape == null || shape.Influence <= 0)
                        continue;
                    Vector3 toSurface = shape.GetClosestPoint(position) - position;
                    float distance = toSurface.Length() / shape.Influence;
                    if (distance > 1e-5f && distance < best)
                    {
                        best = distance;
                        direction = toSurface;
                    }
                }
            }
            return Global.SafeNormalise(direction);
        }

        /// <summary>
        /// Rotation that turns the rotated local axis ("forward", "up" or "right") onto the given
        /// direction; identity for a zero direction.
        /// </summary>
        public static Quaternion GetRotationDifference(Vector3 direction, string axis, Quaternion rotation)
        {
            if (direction.LengthSquared() < 1e-10f)
                return Quaternion.Identity;
            direction.Normalize();
            Vector3 local = axis == "forward" ? Vector3.Forward : axis == "up" ? Vector3.Up : Vector3.Right;
            Vector3 current = Vector3.Transform(local, rotation);
            float dot = MathHelper.Clamp(Vector3.Dot(current, direction), -1f, 1f);
            if (dot > 0.99999f)
                return Quaternion.Identity;
            // Opposite vectors have no cross product: turn about the rotated axis next to the given one.
            Vector3 rotationAxis = dot < -0.99f
                ? Vector3.Transform(axis == "forward" ? Vector3.Up : axis == "up" ? Vector3.Right : Vector3.Forward, rotation)
                : Vector3.Cross(current, direction);
            rotationAxis.Normalize();
            return Quaternion.CreateFromAxisAngle(rotationAxis, (float)Math.Acos(dot));
        }

        /// <summary>
        /// Turns the rotation's axis towards the direction by rate * elapsedTime of the way (all of
        /// it at 1 or more).
        /// </summary>
        public static void GetAlignment(Vector3 direction, string axis, ref Quaternion rotation, float rate, float elapsedTime)
        {
            Quaternion difference = Quaternion.Slerp(Quaternion.Identity, GetRotationDifference(direction, axis, rotation), MathHelper.Clamp(rate * elapsedTime, 0f, 1f));
            rotation = Quaternion.Normalize(difference * rotation);
        }
    }
}
