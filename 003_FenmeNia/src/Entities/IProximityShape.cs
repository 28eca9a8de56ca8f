using Microsoft.Xna.Framework;
using FenmeNia.Collision;

namespace FenmeNia.Entities
{
    public enum ProximityShapes
    {
        Mesh,
        Sphere
    }

    /// <summary>
    /// A shape that pulls characters towards its surface (gravity).
    /// </summary>
    public interface IProximityShape
    {
        ProximityShapes Shape { get; }
        float Influence { get; }
        Vector3 GetClosestPoint(Vector3 comparisonPoint);
        bool SegmentIntersectFindClosest(Segment segment, out Vector3 closePoint);
        void SaveToFile(System.IO.BinaryWriter writer);
        void Unload();
    }
}
