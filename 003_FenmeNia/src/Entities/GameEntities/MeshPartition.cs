using System;
using System.IO;
using AdvancedModelSystem;
using FenmeNia.Entities.CollisionShapes;
using Microsoft.Xna.Framework;

namespace FenmeNia.Entities.GameEntities
{
    public interface IMeshPartition
    {
        Triangle GetTriangle(int index);

        Vector3 GetVertex(int index);

        /// <summary>
        /// Fills the caller's buffer with indices of triangles overlapping the box and returns how
        /// many were written; the buffer is passed by ref so it can be replaced when too small.
        /// </summary>
        ushort GetTrianglesIntersectingAABox(ref ushort[] triangles,
            ref CollisionAxisAlignedBox box);

        /// <summary>
        /// s and t locate the closest point within the returned triangle.
        /// </summary>
        Triangle GetClosestTriangle(Vector3 point, out float s, out float t);

        /// <summary>
        ///     Writes the MeshPartition data to a file
        /// </summary>
        /// <param name="writer">BinaryWriter to write to</param>
        void SaveToFile(BinaryWriter writer);

        void Unload();
    }

    // Simple structure with an associated tree node for easier lookup
    internal struct Node
    {
        /// <summary>
        /// Indices are ushort, so a partition can address at most 65536 triangles.
        /// </summary>
        public ushort[] indices;                    // Array of trangle indices referenced by the node
        public CollisionAxisAlignedBox box;                       // AA box for the node
    }

    // Used to map between octree nodes and unordered trees in CollisionTriangleData
    internal struct OctreeNode
    {
        /// <summary>
        /// Children refer to other nodes by index into a flat array rather than by reference, which
        /// keeps the layout simple to write to a file.
        /// </summary>
        public ushort[] nodeIndices;                // Array of node indices referenced by the node
        public ushort[] triangleIndices;            // Array of triangle indices referenced by the node
        public CollisionAxisAlignedBox box;                       // AA box for the node
    }

    // Used to map between octree nodes and unordered trees in RenderingTriangleData
    internal struct RenderingOctreeNode
    {
        public ushort[] nodeIndices;                // Array of node indices referenced by the node
        /// <summary>
        /// Lists mesh parts to draw for this node rather than individual triangles.
        /// </summary>
        public ushort[] meshPartIndices;            // Array of material indices used for the node
        public CollisionAxisAlignedBox box;                       // AA box for the node
    }

    // Defines a spawn point
    public struct SpawnPoint
    {
        public Matrix World;                // Location and orientation
        /// <summary>
        /// Kept as a double so long play sessions do not lose time precision.
        /// </summary>
        public double LastUsed;              // Time spawn point was last used
    }

    // Used for octree creation.
    internal enum Planes
    {
        X,
        Y,
        Z
    }
}
