/*
 * Stores a triangle as three ushort vertex indices plus its plane's normal and offset, gives
 * signed distances to that plane and reads or writes itself in binary. LoadFromFile relies on C#
 * evaluating the constructor arguments left to right, so the fields come back in the order
 * SaveToFile wrote them.
 */
using System.IO;
using Microsoft.Xna.Framework;

namespace AdvancedModelSystem
{
    /// <summary>
    /// A triangle of vertex indices with its plane: Normal faces outwards (clockwise front faces) and
    /// DistanceToPlane is Normal·p + D.
    /// </summary>
    public class Triangle
    {
        public ushort PointA;
        public ushort PointB;
        public ushort PointC;
        public Vector3 Normal;
        public float D;

        public Triangle(ushort pointA, ushort pointB, ushort pointC, Vector3 normal, float d)
        {
            PointA = pointA;
            PointB = pointB;
            PointC = pointC;
            Normal = normal;
            D = d;
        }

        /// <summary>
        /// Example: normal (0,1,0) and D = -2 give a point at y = 5 a distance of 3.
        /// </summary>
        public float DistanceToPlane(Vector3 point)
        {
            return Vector3.Dot(Normal, point) + D;
        }

        /// <summary>
        /// Points lying exactly on the plane count as in front.
        /// </summary>
        public bool IsBehindPlane(Vector3 point)
        {
            return DistanceToPlane(point) < 0f;
        }

        public void SaveToFile(BinaryWriter writer)
        {
            writer.Write(PointA);
            writer.Write(PointB);
            writer.Write(PointC);
            AdvancedModel.WriteVector3(writer, Normal);
            writer.Write(D);
        }

        public static Triangle LoadFromFile(BinaryReader reader)
        {
            return new Triangle(reader.ReadUInt16(), reader.ReadUInt16(), reader.ReadUInt16(),
                AdvancedModel.ReadVector3(reader), reader.ReadSingle());
        }
    }
}
