/*
 * Builds a fixed-depth spatial tree over a triangle mesh and answers closest-triangle and
 * box-overlap queries against it. The constructor stores the vertex and triangle arrays and calls
 * Build. Build computes a box per triangle, fits a cube around the whole mesh and picks a depth by
 * halving the cube's size until it is 20 or less. It then inserts each triangle through
 * CheckContainment into temporary ConstructNodes and copies them into a flat Node array with the
 * root at position 0. Queries walk that array: nodes above the leaf depth list child node
 * positions, and leaves list triangle indices. SaveToFile writes only the triangles and vertices,
 * and LoadFromFile rebuilds the tree from them.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using AdvancedModelSystem;
using FenmeNia.Entities.CollisionShapes;

namespace FenmeNia.Entities.GameEntities
{
    /// <summary>
    /// Build-time node. Above the leaf depth, indices holds the buildNodes positions of its
    /// children, and childTypeMap maps each occupied child slot 0 to 7 to that position. In a leaf,
    /// indices holds triangle indices. childType records which slot the node fills in its parent.
    /// </summary>
    internal class ConstructNode
    {
        public Dictionary<byte, int> childTypeMap = new Dictionary<byte, int>(8);
        public List<ushort> indices = new List<ushort>();
        public byte childType;
        public CollisionAxisAlignedBox box;

        public ConstructNode() { }
    }

    public class AlternativeOctree : IMeshPartition
    {
        
        Vector3[] vertices;
        Triangle[] triangles;
        /// <summary>
        /// Bounding box of each triangle, by triangle index, computed once in Build and tested both
        /// during insertion and in box queries.
        /// </summary>
        CollisionAxisAlignedBox[] triangleBoxes;
        CollisionAxisAlignedBox rootNodeBox;

        /// <summary>
        /// Number of subdivision levels below the root; only nodes at exactly this depth hold
        /// triangles.
        /// </summary>
        int childDepth;
        /// <summary>
        /// Static scratch fields, shared by every instance of the class.
        /// </summary>
        static CollisionAxisAlignedBox result;
        static float tempS;
        static float tempT;

        Node[] nodes;
        /// <summary>
        /// Positions in nodes of every leaf, scanned by GetClosestLeaf.
        /// </summary>
        List<ushort> leafNodeIndices;

        /// <summary>
        /// Three vertex indices per triangle, in triangle order, filled by Build.
        /// </summary>
        ushort[] indices;

        ushort numVertices;
        ushort numTriangles;

        /// <summary>
        /// Collects triangle indices during one box query and is emptied before that query returns.
        /// </summary>
        List<ushort> potentialTriangles;

        public AlternativeOctree(Vector3[] vertices, Triangle[] triangles)
        {
            this.vertices = vertices;
            this.triangles = triangles;
            Build();
        }

        public void Build()
        {
            triangleBoxes = new CollisionAxisAlignedBox[triangles.Length];
            
            float minx = float.PositiveInfinity;
            float maxx = float.NegativeInfinity;
            indices = new ushort[triangles.Length * 3];
            // Triangle indices are held as ushort, so the mesh is expected to have no more than
            // 65535 triangles.
            for (ushort i = 0; i < triangles.Length; i++)
            {
                triangleBoxes[i] = new CollisionAxisAlignedBox(Vector3.Min(vertices[triangles[i].PointA],
                    Vector3.Min(vertices[triangles[i].PointB], vertices[triangles[i].PointC])),
                    Vector3.Max(vertices[triangles[i].PointA],
                    Vector3.Max(vertices[triangles[i].PointB], vertices[triangles[i].PointC])));
                indices[i * 3] = triangles[i].PointA;
                indices[i * 3 + 1] = triangles[i].PointB;
                indices[i * 3 + 2] = triangles[i].PointC;
                // minx and maxx take the smallest and largest coordinate on any axis, so the root
                // box built below is a cube covering every triangle box. For triangle boxes
                // spanning x 0..10, y -5..3 and z 2..40, the root runs from -5 to 40 on all three
                // axes.
                minx = Math.Min(minx, Math.Min(triangleBoxes[i].Min.X,
                    Math.Min(triangleBoxes[i].Min.Y,triangleBoxes[i].Min.Z)));
                maxx = Math.Max(maxx, Math.Max(triangleBoxes[i].Max.X,
                    Math.Max(triangleBoxes[i].Max.Y, triangleBoxes[i].Max.Z)));
            }

            rootNodeBox = new CollisionAxisAlignedBox(new Vector3(minx),
                new Vector3(maxx));

            numTriangles = (ushort)triangles.Length;

            List<ConstructNode> buildNodes = new List<ConstructNode>();

            leafNodeIndices = new List<ushort>();

            
            buildNodes.Add(new ConstructNode());
            buildNodes[0].box = rootNodeBox;

            // Depth is the number of halvings needed to bring the cube's side to 20 or less: a
            // side of 100 goes 50, 25, 12.5, giving childDepth 3. A side of 20 or less gives depth
            // 0, so the root itself holds the triangles.
            float dimension = maxx - minx;
            childDepth = 0;
            while (dimension > 20)
            {
                dimension /= 2;
                childDepth++;
            }

            for (ushort i = 0; i < triangles.Length; i++)
            {
                // Each triangle starts at the root with newNode false, because the root is already
                // at position 0 and must not be appended again.
                CheckContainment(ref buildNodes, buildNodes[0], i, 0,false);
            }

            nodes = new Node[buildNodes.Count];
            potentialTriangles = new List<ushort>(triangles.Length);
            // convert temporary ConstructNodes to efficient data format (array of Nodes).
            for (int i = 0; i < nodes.Length; i++)
            {
                // Positions in nodes match positions in buildNodes, so the child positions copied
                // in indices stay valid.
                nodes[i].indices = new ushort[buildNodes[i].indices.Count];
                for (int j = 0; j < nodes[i].indices.Length; j++)
                {
                    nodes[i].indices[j] = buildNodes[i].indices[j];
                }
                nodes[i].box = buildNodes[i].box;
            }

            // no more need for the buildnodes that took up temporary memory
            buildNodes.Clear();
            buildNodes = null;
            // Clears the static scratch box last set by CreateChildBox.
            result = null;
        }

        /// <summary>
        /// Returns one octant of parent. center holds half the parent's size, and multiplier picks
        /// the lower half (0) or upper half (1) on each axis. For a parent from 0 to 40 and
        /// multiplier (1,0,1), the child runs from (20,0,20) to (40,20,40). The box is then widened
        /// by a hundred-thousandth of that half size on each side, so a triangle lying exactly on a
        /// shared face overlaps both neighbours.
        /// </summary>
        CollisionAxisAlignedBox CreateChildBox(CollisionAxisAlignedBox parent,
            NodeLocation location)
        {
            Vector3 center = 0.5f * (parent.Max - parent.Min);
            Vector3 multiplier=new Vector3();

            // The slot number from CheckContainment is cast to NodeLocation; a value matching none
            // of these cases leaves multiplier at zero, the lower-corner octant.
            switch(location)
            {
                case NodeLocation.PPP: multiplier = new Vector3(1,1,1); break;
                case NodeLocation.PPM: multiplier = new Vector3(1,1,0); break;
                case NodeLocation.PMP: multiplier = new Vector3(1,0,1); break;
                case NodeLocation.XP : multiplier = new Vector3(1,0,0); break;
                case NodeLocation.MPP: multiplier = new Vector3(0,1,1); break;
                case NodeLocation.YP : multiplier = new Vector3(0,1,0); break;
                case NodeLocation.ZP : multiplier = new Vector3(0,0,1); break;
                case NodeLocation.MMM: multiplier = new Vector3(0,0,0); break;     
            }

            Vector3 newMin = parent.Min + new Vector3(multiplier.X * center.X, 
                multiplier.Y * center.Y, multiplier.Z * center.Z);
            Vector3 newMax = newMin + center;
            result = new CollisionAxisAlignedBox(newMin, newMax);
            float expand = 0.00001f;
            result.Min -= expand * center;
            result.Max += expand * center;

            return result;
        }

        /// <summary>
        /// Inserts one triangle into node and its subtree and returns whether the node's box
        /// overlaps the triangle's box. At the leaf depth it stores the triangle index. Above that
        /// depth it tries all eight child slots, reusing existing children and creating the missing
        /// ones on demand. A new child is appended to buildNodes by its own recursive call, after
        /// its own new descendants, so on return its position is buildNodes.Count - 1. A new node
        /// is kept only when the triangle overlapped it, so every leaf holds at least one triangle.
        /// </summary>
        bool CheckContainment(ref List<ConstructNode> buildNodes, ConstructNode node,
            ushort triangle, int depth, bool newNode)
        {
            if (node.box.Contains(triangleBoxes[triangle]) != ContainmentType.Disjoint)
            {
                if (depth == childDepth)
                {
                
                    node.indices.Add(triangle);
                    
                }
                else
                {
                    ConstructNode newNode2;

                    for(byte i=0;i<8;i++)
                    {
                        // node already belongs to another node. no need to copy it over.
                        if (node.childTypeMap.ContainsKey(i))
                        {
                            CheckContainment(ref buildNodes, buildNodes[node.childTypeMap[i]],
                                    triangle, depth + 1,false);
                        }
                        else
                        {
                            newNode2 = new ConstructNode();
                            newNode2.box = CreateChildBox(node.box, (NodeLocation)i);

                            newNode2.childType = i;

                            if (CheckContainment(ref buildNodes, newNode2, triangle, depth + 1, true))
                            {  

                                node.indices.Add((ushort)(buildNodes.Count - 1));
                                

                                node.childTypeMap.Add(i, buildNodes.Count - 1);
                                    
                                

                                // Children created one level above the leaf depth are leaves, so
                                // their positions are recorded for GetClosestLeaf.
                                if (depth + 1 == childDepth)
                                {
                                    leafNodeIndices.Add((ushort)(buildNodes.Count - 1));
                                }
                            }
                        }
                    }
                }
                // Appending after the recursion puts each new node behind all of its new
                // descendants. The root never takes this branch.
                if (newNode)
                {
                    buildNodes.Add(node);
                }

                return true;
            }
  
            return false;
        }

        public Triangle GetTriangle(int triangleIndex)
        {
            return triangles[triangleIndex];
        }

        public Vector3 GetVertex(int index)
        {
            return vertices[index];
        }

        /// <summary>
        /// Finds the leaf whose box is nearest the point, then the nearest triangle inside that
        /// leaf only, so triangles in other leaves are not compared. s and t are the values
        /// PointTriangleDistanceSq returned for the chosen triangle.
        /// </summary>
        public Triangle GetClosestTriangle(Vector3 point, out float s, out float t)
        {
            float closestDistance = float.PositiveInfinity;
            ushort closestTriangle = 0;
            s = t = 0;


            // With childDepth 0 there are no leaf entries, so GetClosestLeaf returns 0 and the
            // root, which then holds the triangles, is searched.
            ushort closestLeaf = GetClosestLeaf(point, ref closestDistance, 0);

            // The closest triangle is searched among the triangles of the nearest leaf only.
            closestDistance = float.PositiveInfinity;
            foreach (ushort triangle in nodes[closestLeaf].indices)
            {
                float distance = Collision.Distance.PointTriangleDistanceSq(this, point, triangles[triangle], out tempS, out tempT);
                if (distance < closestDistance)
                {
                    closestDistance = distance;
                    s = tempS;
                    t = tempT;
                    closestTriangle = triangle;
                }
            }

            return triangles[closestTriangle];
        }

        /// <summary>
        /// Linear scan of every leaf by squared distance from its box to the point, updating
        /// closestDistance through the reference. On a tie the earlier leaf wins because the
        /// comparison is strict.
        /// </summary>
        ushort GetClosestLeaf(Vector3 point, ref float closestDistance, byte depth)
        {
           
            float dist;
            ushort closestLeaf = 0;
            for (int i = 0; i < leafNodeIndices.Count; i++)
            {
                dist = nodes[leafNodeIndices[i]].box.DistanceSquaredToPoint(point);

                if (closestDistance > dist)
                {
                    closestDistance = dist;
                    closestLeaf = leafNodeIndices[i];
                }
            }
            return closestLeaf;
        }

        /// <summary>
        /// Copies into the caller's array the indices of triangles whose boxes overlap box and
        /// returns how many were written. Matches past the end of the array are dropped, so the
        /// count never exceeds triangles.Length.
        /// </summary>
        public ushort GetTrianglesIntersectingAABox(ref ushort[] triangles,ref CollisionAxisAlignedBox box)
        {
            if (nodes.Length == 0)
                return 0;
            ushort count = 0;
            GetChildrenIntersections(box, 0, 0);
            for (int i = 0; i < potentialTriangles.Count; i++)
            {
                if (count >= triangles.Length)
                    break;
                triangles[count++] = potentialTriangles[i];
            }
            // Emptied here so the next query starts with no leftover results.
            potentialTriangles.Clear();
            return count;
        }

        /// <summary>
        /// Recursive descent from the root at depth 0. Depth tells how to read a node's indices:
        /// above childDepth they are child node positions, and at childDepth they are triangle
        /// indices. A triangle stored in several leaves is added once, because of the linear
        /// Contains check on potentialTriangles.
        /// </summary>
        void GetChildrenIntersections(CollisionAxisAlignedBox box,
            int nodeIndex, byte depth)
        {
            if (nodes[nodeIndex].box.Contains(box) != ContainmentType.Disjoint)
            {
                if (depth < childDepth)
                {
                    // A byte counter is enough here because a node has at most eight children.
                    for (byte i = 0; i < nodes[nodeIndex].indices.Length; i++)
                    {
                        GetChildrenIntersections(box, nodes[nodeIndex].indices[i], (byte)(depth + 1));
                    }
                }
                else
                {
                    for (int i = 0; i < nodes[nodeIndex].indices.Length; i++)
                    {
                        if (!potentialTriangles.Contains(nodes[nodeIndex].indices[i]) &&
                            triangleBoxes[nodes[nodeIndex].indices[i]].Contains(box) != ContainmentType.Disjoint)
                        {
                            potentialTriangles.Add(nodes[nodeIndex].indices[i]);
                        }
                    }
                }
            }

        }


        public void DrawPlanes(Vector3 positionBasis, GraphicsDevice device, BasicEffect basicEffect)
        {
        }

        /// <summary>
        /// Format: the triangle count as Int32, each triangle in its own format, the vertex count
        /// as Int32, then the X, Y and Z floats of each vertex. The tree itself is not written, and
        /// LoadFromFile reads the data back in the same order.
        /// </summary>
        public void SaveToFile(System.IO.BinaryWriter writer)
        {
            writer.Write(triangles.Length);
            for (int i = 0; i < triangles.Length; i++)
            {
                triangles[i].SaveToFile(writer);
            }
            
            writer.Write(vertices.Length);
            for (int i = 0; i < vertices.Length; i++)
            {
                writer.Write(vertices[i].X);
                writer.Write(vertices[i].Y);
                writer.Write(vertices[i].Z);
            }
        }

        public static AlternativeOctree LoadFromFile(System.IO.BinaryReader reader)
        {
            Triangle[] triangles = new Triangle[reader.ReadInt32()];
            for (int i = 0; i < triangles.Length; i++)
            {
                triangles[i] = Triangle.LoadFromFile(reader);
            }

            Vector3[] vertices = new Vector3[reader.ReadInt32()];
            for (int i = 0; i < vertices.Length; i++)
            {
                vertices[i] = new Vector3();
                vertices[i].X = reader.ReadSingle();
                vertices[i].Y = reader.ReadSingle();
                vertices[i].Z = reader.ReadSingle();
            }

            // The constructor runs Build, so loading always rebuilds the whole tree.
            AlternativeOctree tree = new AlternativeOctree(vertices, triangles);

            return tree;
        }


        /// <summary>
        /// Drops the mesh and tree arrays. Queries read these fields, so none may run after this
        /// call.
        /// </summary>
        public void Unload()
        {
            triangles = null;
            triangleBoxes = null;
            vertices = null;
            nodes = null;
        }
    }
}
