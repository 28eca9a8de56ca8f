#region File Description
//-----------------------------------------------------------------------------
// kdTree.cs
//
// A KD-Tree spatial partioning class for a given set of triangles
//-----------------------------------------------------------------------------
#endregion
#region Using Statements
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using AdvancedModelSystem;
using FenmeNia.Entities.CollisionShapes;
using System.IO;
#endregion

namespace FenmeNia.Entities.GameEntities
{
#region kdTree

    /// <summary>
    /// Partitions a fixed triangle set for nearest-triangle and box-overlap queries. Triangle
    /// indices are stored as ushort, so a mesh must hold at most 65536 triangles.
    /// </summary>
    public class kdTree : IMeshPartition
    {
        //Main Mesh Information
        private Triangle[] m_triangles;
        private readonly Vector3[] m_vertices;
        private CollisionAxisAlignedBox[] m_triangleBoxes;
        //Tree Branch Information
        private Branch[] m_branches;
        private Leaf[] m_leaves;
        private ushort[] m_branchStack;
        private bool[] m_potentialTriangles;
        //Depth of the Tree
        private byte m_depth;
        //Temporal data for finding closest triangle
        private static short curStackIndex;
        private static short endStackIndex;
        private static ushort branchIndex;
        private static float tempS;
        private static float tempT;


        public kdTree(Vector3[] vertices, Triangle[] triangles)
        {
            m_triangles = triangles;
            m_vertices = vertices;
            Build();
        }

        /// <summary>
        /// Builds temporary build branches and leaves, then flattens them into the compact Branch
        /// and Leaf arrays used by the queries.
        /// </summary>
        private void Build()
        {
            //Initialize the data needed to build the kd-tree
            List<ushort> triangleIndices = new List<ushort>();
            List<BuildBranch> bBranches = new List<BuildBranch>();
            List<BuildLeaf> bLeaves = new List<BuildLeaf>();
            List<Vector3> triangleCenters = new List<Vector3>(m_triangles.Length);
            m_triangleBoxes = new CollisionAxisAlignedBox[m_triangles.Length];
            m_potentialTriangles = new bool[m_triangles.Length];
            // Every flag starts false. GetTrianglesIntersectingAABox depends on that and resets
            // each flag it reads.
            m_potentialTriangles.Initialize();
            //Triangle boxes, centers, and indices are computed and stored
            for (int i = m_triangles.Length - 1; i >= 0; i--)
            {
                // Each triangle's box spans the per-axis min and max of its three vertices.
                m_triangleBoxes[i] = new CollisionAxisAlignedBox(Vector3.Min(m_vertices[m_triangles[i].PointA], Vector3.Min(m_vertices[m_triangles[i].PointB], m_vertices[m_triangles[i].PointC])),
                    Vector3.Max(m_vertices[m_triangles[i].PointA], Vector3.Max(m_vertices[m_triangles[i].PointB], m_vertices[m_triangles[i].PointC])));
                triangleCenters.Add(m_triangleBoxes[i].Centre);
                // Triangles are added in reverse index order, so list position does not match
                // triangle index. The original index is carried along in triangleIndices.
                triangleIndices.Add((ushort)i);
            }
            m_depth = (byte)0;
            //The final depth of the tree is computed here
            int remainder = m_triangles.Length;
            // Depth counts how many halvings bring the count to 20 or fewer. For example, 100
            // triangles gives 100, 50, 25, 12, so the depth is 3.
            while (remainder > 20)
            {
                remainder = remainder / 2;
                m_depth++;
            }
            bBranches.Add(new BuildBranch());
            bBranches[0].triangles = triangleIndices;
            //The median triangle of the tree so far is found
            bBranches[0].FindMedian(ref m_triangleBoxes, ref triangleCenters, null);
            //The current branch is spliteach branch seperately.
            bBranches[0].CreateChildren(ref bBranches, ref bLeaves, ref m_triangleBoxes, ref triangleCenters, 0, m_depth);
            this.m_branches = new Branch[bBranches.Count];
            // The stack is sized to the branch count. A traversal that pushes more entries than
            // there are branches would overrun it.
            this.m_branchStack = new ushort[m_branches.Length];
            for (int i = m_branches.Length - 1; i >= 0; i--)
            {
                m_branches[i] = new Branch(bBranches[i].plane, bBranches[i].splittingPoint, bBranches[i].children, bBranches[i].childLeaves);
            }
            bBranches.Clear();
            bBranches = null;
            this.m_leaves = new Leaf[bLeaves.Count];
            for (int i = m_leaves.Length - 1; i >= 0; i--)
            {
                m_leaves[i] = new Leaf(bLeaves[i].triangles);
            }
            bLeaves.Clear();
            bLeaves = null;
        }
        /// <summary>
        /// Gets the Triangle at the specified index
        /// </summary>
        /// <param name="triangleIndex">The index of the triangle requested</param>
        /// <returns>A Triangle at the given index</returns>
        public Triangle GetTriangle(int triangleIndex)
        {
            return m_triangles[triangleIndex];
        }
        /// <summary>
        /// Gets the Vertex at the specified index
        /// </summary>
        /// <param name="index">The index of the vertex requested</param>
        /// <returns>A Vertex at the given index</returns>
        public Vector3 GetVertex(int index)
        {
            return m_vertices[index];
        }
        /// <summary>
        /// Returns the closest Triangle on the given mesh to the point given
        /// </summary>
        /// <param name="point">Point to find the closest Triangle</param>
        /// <param name="s">The scalar coefficient of edge AB</param>
        /// <param name="t">The scalar coefficient of edge AC</param>
        /// <returns>The closest triangle</returns>
        public Triangle GetClosestTriangle(Vector3 point, out float s, out float t)
        {
            // The branch stack is reset so the search starts from the root branch at index 0.
            curStackIndex = 0;
            endStackIndex = 1;
            m_branchStack[0] = 0;
            s = 0.0f;
            t = 0.0f;
            // If no triangle lies in front of the point, index 0 is returned with s and t at zero.
            ushort triangleIndex = 0;
            float closestDistance = float.PositiveInfinity;
            // The descent follows the side holding the point. The climb back up revisits other
            // sides only where the current best distance may cross the split.
            TraverseTreeDown(point, -1, ref triangleIndex, ref closestDistance, ref s, ref t);
            return m_triangles[triangleIndex];
        }
        /// <summary>
        /// Traverse Tree Downwards
        /// </summary>
        /// <param name="point">point inquiry</param>
        /// <param name="rootStackIndex">the location in the branch stack</param>
        /// <param name="triangleIndex">the closest triangle</param>
        /// <param name="closestDistance">closest distance to triangle</param>
        /// <param name="s">s value of triangle</param>
        /// <param name="t">t value of triangle</param>
        void TraverseTreeDown(Vector3 point, short rootStackIndex, ref ushort triangleIndex, ref float closestDistance, ref float s, ref float t)
        {
            while (curStackIndex < endStackIndex)
            {
                branchIndex = m_branchStack[curStackIndex];
                curStackIndex++;
                if (m_branches[branchIndex].Leaves == null)
                {
                    // A split result of 2 (both sides) is ignored on the way down, since a zero
                    // tolerance is passed.
                    switch (m_branches[branchIndex].IsPointInLowerChild(point, 0.0f))
                    {
                        case 0:
                            m_branchStack[endStackIndex++] = m_branches[branchIndex].Children[0];
                            break;
                        case 1:
                            m_branchStack[endStackIndex++] = m_branches[branchIndex].Children[1];
                            break;
                    }
                }
                else
                {
                    FindClosestTriangle(point, m_leaves[m_branches[branchIndex].Leaves[0]], ref triangleIndex, ref closestDistance, ref s, ref t);
                    FindClosestTriangle(point, m_leaves[m_branches[branchIndex].Leaves[1]], ref triangleIndex, ref closestDistance, ref s, ref t);
                    // The leaf branch is popped back off before climbing, so the climb starts at
                    // the branch that held the leaves.
                    curStackIndex--;
                    TraverseTreeUp(point, rootStackIndex, ref triangleIndex, ref closestDistance, ref s, ref t);
                }
            }
        }
        /// <summary>
        /// Traverse upwards in the Tree
        /// </summary>
        /// <param name="point">point inquiry</param>
        /// <param name="rootStackIndex">the location in the branch stack</param>
        /// <param name="triangleIndex">the closest triangle</param>
        /// <param name="closestDistance">closest distance to triangle</param>
        /// <param name="s">s value of triangle</param>
        /// <param name="t">t value of triangle</param>
        void TraverseTreeUp(Vector3 point, short rootStackIndex, ref ushort triangleIndex, ref float closestDistance, ref float s, ref float t)
        {
            // The climb stops at rootStackIndex, so a nested descent unwinds only its own part of
            // the stack.
            while (curStackIndex > rootStackIndex)
            {
                branchIndex = m_branchStack[curStackIndex];
                if (m_branches[branchIndex].Children != null)
                {
                    switch (m_branches[branchIndex].IsPointInLowerChild(point, closestDistance))
                    {
                        case 0:
                            break;
                        case 1:
                            break;
                        case 2:
                            curStackIndex++;
                            // Truncating the stack here drops any queued entries above this branch
                            // before the sibling is explored.
                            endStackIndex = (short)(curStackIndex + 1);
                            // The child already visited is swapped in place for the other child,
                            // so only the unexplored side is searched.
                            if (m_branchStack[curStackIndex] == m_branches[branchIndex].Children[0])
                            {
                                m_branchStack[curStackIndex] = m_branches[branchIndex].Children[1];
                            }
                            else
                            {
                                m_branchStack[curStackIndex] = m_branches[branchIndex].Children[0];
                            }
                            TraverseTreeDown(point, (short)(curStackIndex - 1), ref triangleIndex, ref closestDistance, ref s, ref t);
                            break;
                        default:
                            break;
                    }
                }
                curStackIndex--;
                endStackIndex = curStackIndex;
            }
            // A root that is itself a leaf never enters the loop; ending the stack here stops the
            // descent from visiting it again.
            endStackIndex = curStackIndex;
        }
        /// <summary>
        /// Find the closest triangle in a Leaf
        /// </summary>
        /// <param name="point">point inquiry</param>
        /// <param name="leaf">Closest Leaf</param>
        /// <param name="triangleIndex">the closest triangle</param>
        /// <param name="closestDistance">closest distance to triangle</param>
        /// <param name="s">s value of triangle</param>
        /// <param name="t">t value of triangle</param>
        private void FindClosestTriangle(Vector3 point, Leaf leaf, ref ushort triangleIndex, ref float closestDistance, ref float s, ref float t)
        {
            float distance = 0.0f;
            for (int i = leaf.Triangles.Length - 1; i >= 0; i--)
            {
                // Triangles with the point behind their plane are skipped, so only front-facing
                // candidates can win.
                if (m_triangles[leaf.Triangles[i]].IsBehindPlane(point) == false)
                {
                    // Distances are squared, so closestDistance stays squared throughout the
                    // search.
                    distance = Collision.Distance.PointTriangleDistanceSq(this, point, m_triangles[leaf.Triangles[i]], out tempS, out tempT);
                    if (distance < closestDistance)
                    {
                        closestDistance = distance;
                        s = tempS;
                        t = tempT;
                        triangleIndex = leaf.Triangles[i];
                    }
                }
            }
        }
        /// <summary>
        /// Gets the triangles that insect a certain AABox
        /// </summary>
        /// <param name="triangles">The resulting triangles that intersect</param>
        /// <param name="box">Source AABox</param>
        /// <returns>The number of triangles located in the "triangles" parameter</returns>
        public ushort GetTrianglesIntersectingAABox(ref ushort[] triangles, ref CollisionAxisAlignedBox box)
        {
            curStackIndex = 0;
            endStackIndex = 1;
            m_branchStack[0] = 0;
            ushort triangleCount = 0;
            while (curStackIndex < endStackIndex)
            {
                branchIndex = m_branchStack[curStackIndex];
                curStackIndex++;
                switch (m_branches[branchIndex].ChildrenIntersectingAABox(box))
                {
                    case 0:
                        if (m_branches[branchIndex].Leaves == null)
                        {
                            m_branchStack[endStackIndex++] = m_branches[branchIndex].Children[0];
                        }
                        else
                        {
                            CheckLeafTriangleIntersections(box, m_leaves[m_branches[branchIndex].Leaves[0]]);
                        }
                        break;
                    case 1:
                        if (m_branches[branchIndex].Leaves == null)
                        {
                            m_branchStack[endStackIndex++] = m_branches[branchIndex].Children[1];
                        }
                        else
                        {
                            CheckLeafTriangleIntersections(box, m_leaves[m_branches[branchIndex].Leaves[1]]);
                        }
                        break;
                    case 2:
                        if (m_branches[branchIndex].Leaves == null)
                        {
                            m_branchStack[endStackIndex++] = m_branches[branchIndex].Children[0];
                            m_branchStack[endStackIndex++] = m_branches[branchIndex].Children[1];
                        }
                        else
                        {
                            CheckLeafTriangleIntersections(box, m_leaves[m_branches[branchIndex].Leaves[0]]);
                            CheckLeafTriangleIntersections(box, m_leaves[m_branches[branchIndex].Leaves[1]]);
                        }
                        break;
                }
            }
            for (int a = m_potentialTriangles.Length - 1;
                a >= 0;
                a--)
            {
                if (m_potentialTriangles[a])
                {
                    if (m_triangleBoxes[a].Contains(box) != ContainmentType.Disjoint)
                    {
                        if (triangleCount >= triangles.Length)
                        {
                            // Leaving early here leaves the flags for lower indices set, and they
                            // carry into the next query.
                            break;
                        }

                        triangles[triangleCount++] = (ushort)a;
                    }
                    // Each flag is cleared once it is read, so the next query starts clean.
                    m_potentialTriangles[a] = false;
                }
            }
            return triangleCount;
        }
        private void CheckLeafTriangleIntersections(CollisionAxisAlignedBox box, Leaf leaf)
        {
            for (int a = leaf.Triangles.Length - 1;
                a >= 0;
                a--)
            {
                m_potentialTriangles[leaf.Triangles[a]] = true;
            }
        }
        /// <summary>
        /// Only triangles and vertices are written. The tree is rebuilt on load, not stored.
        /// </summary>
        public void SaveToFile(BinaryWriter writer)
        {
            writer.Write(m_triangles.Length);
            //Serialize the Triangles
            for (int i = 0; i < m_triangles.Length; i++)
            {
                m_triangles[i].SaveToFile(writer);
            }
            //Serialize the Vectors
            writer.Write(m_vertices.Length);
            for (int i = 0; i < m_vertices.Length; i++)
            {
                writer.Write(m_vertices[i].X);
                writer.Write(m_vertices[i].Y);
                writer.Write(m_vertices[i].Z);
            }
        }
        public static kdTree LoadFromFile(BinaryReader reader)
        {
            //Load all of the Triangles used by the mesh
            Triangle[] triangles = new Triangle[reader.ReadInt32()];
            for (int i = 0; i < triangles.Length; i++)
            {
                triangles[i] = Triangle.LoadFromFile(reader);
            }
            //Load all vectors used by the mesh
            Vector3[] vectors = new Vector3[reader.ReadInt32()];
            for (int i = 0; i < vectors.Length; i++)
            {
                vectors[i] = Vector3.Zero;
                vectors[i].X = reader.ReadSingle();
                vectors[i].Y = reader.ReadSingle();
                vectors[i].Z = reader.ReadSingle();
            }
            //Build the tree with the found triangles and vectors
            kdTree kdTree = new kdTree(vectors, triangles);
            return kdTree;
        }

        /// <summary>
        /// Unloads Unneeded Mesh Data in Memory
        /// </summary>
        public void Unload()
        {
            m_triangles = null;
            m_triangleBoxes = null;
            // Initialize on a Vector3 array does not clear its values. The vertex array stays in
            // place while the other arrays are released.
            m_vertices.Initialize();
            m_branches = null;
            m_leaves = null;
        }
    }
#endregion
}
