/*
 * Gives a triangle mesh, held in a kd-tree built from the mesh's vertex positions and triangles, a
 * closest-point query and a segment hit query. Each turns a triangle and two edge parameters into
 * a point. Both write the static scratch fields, so calls on different instances share them.
 */
using AdvancedModelSystem;
using Microsoft.Xna.Framework;
using FenmeNia.Collision;
using FenmeNia.Collision.CollisionTests;
using FenmeNia.Entities.GameEntities;

namespace FenmeNia.Entities
{
    public class ProximityMesh : IProximityShape
    {
        kdTree m_kdTree;

        /// <summary>
        /// Static scratch filled by the kd-tree calls; every instance writes the same fields.
        /// </summary>
        static float sParam, tParam;
        static Vector3 edge1, edge2;

        float m_influence;

        public ProximityShapes Shape
        {
            get { return ProximityShapes.Mesh; }
        }

        public float Influence
        {
            get { return m_influence; }
            set { m_influence = value; }
        }

        ProximityMesh()
        {
        }

        public ProximityMesh(AdvancedModelMesh mesh, float influence)
        {
            m_influence = influence;
            m_kdTree = new kdTree(mesh.RawVertexData.VertexPositions, mesh.Triangles);
        }

        public Vector3 GetClosestPoint(Vector3 comparisonPoint)
        {
            // The point is A + s·(B−A) + t·(C−A). For example, s = 0.5 and t = 0 gives the
            // midpoint of edge AB.
            Triangle closestTriangle = m_kdTree.GetClosestTriangle(comparisonPoint, out sParam, out tParam);
            edge1 = m_kdTree.GetVertex(closestTriangle.PointB) - m_kdTree.GetVertex(closestTriangle.PointA);
            edge2 = m_kdTree.GetVertex(closestTriangle.PointC) - m_kdTree.GetVertex(closestTriangle.PointA);
            Vector3 closestPoint = m_kdTree.GetVertex(closestTriangle.PointA) + edge1 * sParam + edge2 * tParam;
            return closestPoint;
        }

        public bool SegmentIntersectFindClosest(Segment segment, out Vector3 closePoint)
        {
            // Broad phase: indices of triangles whose bounds overlap the segment's box go into the
            // shared static buffer, and numTriangles says how many are valid.
            ushort numTriangles = m_kdTree.GetTrianglesIntersectingAABox(ref SphereMeshCollisionTester.PotentialTriangleBuffer, ref segment.AABox);
            float closestIntersection = float.MaxValue, intersection = 0.0f;
            float closestS = 0.0f, closestT = 0.0f;
            // Triangle 0 only gives closestTriangle a value; it is read only after a hit has
            // replaced it.
            Triangle curTriangle = m_kdTree.GetTriangle(0);
            Triangle closestTriangle = curTriangle;

            for (ushort i = 0; i < numTriangles; i++)
            {
                curTriangle = m_kdTree.GetTriangle(SphereMeshCollisionTester.PotentialTriangleBuffer[i]);
                // Skips triangles whose plane has the segment origin on or behind it, so only
                // triangles facing the origin can be hit.
                if (curTriangle.DistanceToPlane(segment.Origin) <= 0.0f)
                    continue;
                if (Intersection.SegmentTriangleIntersection(segment, m_kdTree, ref curTriangle, out intersection, out sParam, out tParam))
                {
                    // Keeps the hit with the smallest intersection value together with its s and
                    // t.
                    if (intersection < closestIntersection)
                    {
                        closestIntersection = intersection;
                        closestTriangle = curTriangle;
                        closestS = sParam;
                        closestT = tParam;
                    }
                }
            }

            if (closestIntersection < float.MaxValue)
            {
                edge1 = m_kdTree.GetVertex(closestTriangle.PointB) - m_kdTree.GetVertex(closestTriangle.PointA);
                edge2 = m_kdTree.GetVertex(closestTriangle.PointC) - m_kdTree.GetVertex(closestTriangle.PointA);
                closePoint = m_kdTree.GetVertex(closestTriangle.PointA) + edge1 * closestS + edge2 * closestT;
                return true;
            }
            else
            {
                closePoint = Vector3.Zero;
                return false;
            }
        }

        public void Unload()
        {
            m_kdTree.Unload();
            m_kdTree = null;
        }

        /// <summary>
        /// The order here must match LoadFromFile: kd-tree first, then the influence float.
        /// </summary>
        public void SaveToFile(System.IO.BinaryWriter writer)
        {
            m_kdTree.SaveToFile(writer);
            writer.Write(m_influence);
        }

        public static ProximityMesh LoadFromFile(System.IO.BinaryReader reader)
        {
            ProximityMesh p = new ProximityMesh();
            p.m_kdTree = kdTree.LoadFromFile(reader);
            p.m_influence = reader.ReadSingle();
            return p;
        }
    }
}
