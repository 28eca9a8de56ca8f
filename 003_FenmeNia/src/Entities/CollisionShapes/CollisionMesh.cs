using System;
using Microsoft.Xna.Framework;
using FenmeNia.Entities.GameEntities;
using FenmeNia.Collision;
using FenmeNia.Collision.CollisionTests;
using AdvancedModelSystem;
using System.Collections.Generic;

namespace FenmeNia.Entities.CollisionShapes
{
    public class CollisionMesh : CollisionShape
    {
        /// <summary>
        /// Despite the name, both constructors build or load a kdTree.
        /// </summary>
        IMeshPartition octree;  
        ushort parentMeshIndex;

        // Storage for a triangle used in the collision detection update
        static AdvancedModelSystem.Triangle testTriangle;
        /// <summary>
        /// Shared static scratch state avoids allocation per test, but makes these methods unsafe
        /// to run on several threads at once.
        /// </summary>
        static float tv1;
        static float tv2;
        static float tempFraction;
        
        public IMeshPartition Octree
        {
            get { return octree; }
        }

        /// <summary>
        /// Constructor used for loading from a file
        /// </summary>
        private CollisionMesh()
            : base(CollisionShapeType.Mesh)
        {
            if (rotatedBox == null)
            {
                // The box starts inverted at infinity as a placeholder; each query overwrites Min
                // and Max before use.
                rotatedBox = new CollisionAxisAlignedBox(new Vector3(float.PositiveInfinity), new Vector3(float.NegativeInfinity));
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="vertices">World space vertex list</param>
        /// <param name="triangles">Triangle list</param>
        public CollisionMesh(Vector3[] vertices, AdvancedModelSystem.Triangle[] triangles, Matrix world, ushort parentMeshIndex)
            : base(CollisionShapeType.Mesh, world)
        {
            this.octree = new FenmeNia.Entities.GameEntities.kdTree(vertices, triangles);
            this.parentMeshIndex = parentMeshIndex;
            if (rotatedBox == null)
            {
                rotatedBox = new CollisionAxisAlignedBox(new Vector3(float.PositiveInfinity), new Vector3(float.NegativeInfinity));
            }
        }

        /// <summary>
        /// Retrieves a triangle from the mesh
        /// </summary>
        /// <param name="triangleIndex">The index of the triangle</param>
        /// <returns>A triangle</returns>
        public AdvancedModelSystem.Triangle GetTriangle(ushort triangleIndex)
        {
            return octree.GetTriangle(triangleIndex);
        }

        /// <summary>
        /// Retrieves a vertex from the mesh
        /// </summary>
        /// <param name="index">Index of the vertex</param>
        /// <returns>A vertex</returns>
        public Vector3 GetVertex(ushort index)
        {
            return octree.GetVertex(index);
        }

        // For passing into triangle search functions, so the octree doesn't have to create a rotated box every time it tests a node
        private static CollisionAxisAlignedBox rotatedBox;

        /// <summary>
        /// Retrieves the triangles from the mesh that potentially intersect an axis aligned bounding box
        /// </summary>
        /// <param name="triangles">Where to store the triangles</param>
        /// <param name="box">Bounding box</param>
        /// <returns>The number of triangles</returns>
        public ushort GetTrianglesIntersectingAABox(ref ushort[] triangles, ref CollisionAxisAlignedBox box)
        {
            // To compare an AABB against the mesh, take the union of the world space and model space boxes
            Matrix inverseWorld = Matrix.Invert(CurrentWorld);
            Vector3 rotatedMin = new Vector3(float.MaxValue);
            Vector3 rotatedMax = new Vector3(float.MinValue);
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 point = Vector3.Transform(new Vector3(
                    (corner & 1) == 0 ? box.Min.X : box.Max.X,
                    (corner & 2) == 0 ? box.Min.Y : box.Max.Y,
                    (corner & 4) == 0 ? box.Min.Z : box.Max.Z), inverseWorld);
                rotatedMin = Vector3.Min(rotatedMin, point);
                rotatedMax = Vector3.Max(rotatedMax, point);
            }
            if (rotatedBox == null)
            {
                rotatedBox = new CollisionAxisAlignedBox(new Vector3(float.PositiveInfinity), new Vector3(float.NegativeInfinity));
            }
            
            rotatedBox.Min = Vector3.Min(rotatedMin, box.Min);
            rotatedBox.Max = Vector3.Max(rotatedMax, box.Max);

            return octree.GetTrianglesIntersectingAABox(ref triangles, ref rotatedBox);
        }

        /// <summary>
        /// Retrieves the closest triangle to a point
        /// </summary>
        /// <param name="point">The point</param>
        /// <param name="s">The fraction along the edge from vertex A to vertex B in the triangle closest to the point</param>
        /// <param name="t">The fraction along the edge from vertex A to vertex C in the triangle closest to the point</param>
        /// <returns>The closest triangle.</returns>
        public AdvancedModelSystem.Triangle GetClosestTriangleToPoint(Vector3 point, out float s, out float t)
        {
            return octree.GetClosestTriangle(point, out s, out t);
        }

        /// <summary>
        /// Retrieves a point specified by 2 scalars along the edges of a triangle. 
        /// </summary>
        /// <param name="triangle">The triangle</param>
        /// <param name="s">The fraction along the edge from vertex A to vertex B</param>
        /// <param name="t">The fraction along the edge from vertex A to vertex C</param>
        /// <returns>Point along the triangle</returns>
        public Vector3 GetPointOnTriangle(AdvancedModelSystem.Triangle triangle, float s, float t)
        {
            Vector3 edgeB = octree.GetVertex(triangle.PointB) - octree.GetVertex(triangle.PointA);
            Vector3 edgeC = octree.GetVertex(triangle.PointC) - octree.GetVertex(triangle.PointA);
            return octree.GetVertex(triangle.PointA) + edgeB * s + edgeC * t;
        }

        /// <summary>
        /// Checks whether a segment intersects with the mesh, and find the closest intersection
        /// </summary>
        /// <param name="segment">Segment to test</param>
        /// <param name="segmentFraction">Fraction along segment closest intersection occurred</param>
        /// <param name="normal">World space normal of the triangle the segment intersected with</param>
        /// <returns>If the segment intersected with the mesh</returns>
        public bool SegmentIntersectFindClosest(Segment segment, out float segmentFraction, out Vector3 normal)
        {
            // Get all the triangles potentially intersected
            ushort numberOfPotentialTriangles = GetTrianglesIntersectingAABox
                (ref SphereMeshCollisionTester.PotentialTriangleBuffer, ref segment.AABox);

            // Variables to store results in case there is a closer intersection later on with another triangle
            normal = Vector3.Zero;
            // MaxValue marks "no hit"; any accepted intersection fraction is smaller.
            segmentFraction = float.MaxValue;
            
            for (int potentialTriangle = 0; potentialTriangle < numberOfPotentialTriangles; potentialTriangle++)
            {
                // Retrieve next triangle
                testTriangle = GetTriangle
                    (SphereMeshCollisionTester.PotentialTriangleBuffer[potentialTriangle]);

                // If the centre is on the triangle's front side and it passed the AABB test
                if (testTriangle.DistanceToPlane(segment.Origin) > 0
                    && Intersection.SegmentTriangleIntersection(segment, octree, ref testTriangle, out tempFraction, out tv1, out tv2)
                    && tempFraction < segmentFraction)
                {
                    segmentFraction = tempFraction;
                    normal = testTriangle.Normal;
                }
            }
            if (segmentFraction < float.MaxValue)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks whether a segment intersects with the mesh, and find the closest intersection
        /// </summary>
        /// <param name="segment">Segment to test</param>
        /// <param name="triangle">Triangle intersected</param>
        /// <returns>If the segment intersected with the mesh</returns>
        public bool SegmentIntersectFindClosest(Segment segment, out AdvancedModelSystem.Triangle triangle)
        {
            // Get all the triangles potentially intersected
            ushort numberOfPotentialTriangles = GetTrianglesIntersectingAABox
                (ref SphereMeshCollisionTester.PotentialTriangleBuffer, ref segment.AABox);

            // Variables to store results in case there is a closer intersection later on with another triangle
            float segmentFraction = float.MaxValue;
            // The output must be assigned even on a miss, so triangle 0 is returned; check the
            // return value before using it. This throws on a mesh with no triangles.
            triangle = GetTriangle(0);
            for (int potentialTriangle = 0; potentialTriangle < numberOfPotentialTriangles; potentialTriangle++)
            {
                // Retrieve next triangle
                testTriangle = GetTriangle
                    (SphereMeshCollisionTester.PotentialTriangleBuffer[potentialTriangle]);

                // If the centre is on the triangle's front side and it passed the AABB test
                if (testTriangle.DistanceToPlane(segment.Origin) > 0
                    && Intersection.SegmentTriangleIntersection(segment, octree, ref testTriangle, out tempFraction, out tv1, out tv2)
                    && tempFraction < segmentFraction)
                {
                    segmentFraction = tempFraction;
                    triangle = testTriangle;
                }
            }
            if (segmentFraction < float.MaxValue)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks whether a segment intersects with the mesh where the segment starts behind the
        /// plane of the triangle, and find the furthest intersection
        /// </summary>
        /// <param name="segment">Segment to test</param>
        /// <param name="segmentFraction">Fraction along segment furthest intersection occurred</param>
        /// <param name="normal">World space normal of the triangle the segment intersected with</param>
        /// <returns>If the segment intersected with the mesh</returns>
        public bool SegmentIntersectFindFurthest(Segment segment, out float segmentFraction, out Vector3 normal)
        {
            // Get all the triangles potentially intersected
            ushort numberOfPotentialTriangles = GetTrianglesIntersectingAABox
                (ref SphereMeshCollisionTester.PotentialTriangleBuffer, ref segment.AABox);

            // Variables to store results in case there is a further intersection later on with another triangle
            normal = Vector3.Zero;
            // Starting at zero means a hit exactly at fraction 0 is never reported as furthest.
            segmentFraction = 0;

            for (int potentialTriangle = 0; potentialTriangle < numberOfPotentialTriangles; potentialTriangle++)
            {
                // Retrieve next triangle
                testTriangle = GetTriangle
                    (SphereMeshCollisionTester.PotentialTriangleBuffer[potentialTriangle]);

                // If the point has to intersect the triangle's back side, and it passed the AABB test
                if (testTriangle.DistanceToPlane(segment.Origin) < 0
                    && Intersection.SegmentTriangleIntersection(segment, octree, ref testTriangle, out tempFraction, out tv1, out tv2)
                    && tempFraction > segmentFraction)
                {
                    segmentFraction = tempFraction;
                    normal = testTriangle.Normal;
                }
            }
            if (segmentFraction > 0)
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// Checks whether a segment intersects with the mesh, and find all intersections
        /// </summary>
        /// <param name="segment">Segment to test</param>
        /// <param name="intersections">Stores the intersections</param>
        /// <returns>If there was any intersections</returns>
        public bool SegmentIntersectFindAll(Segment segment, ref List<CollisionSurface> intersections)
        {
            // Get all the triangles potentially intersected
            ushort numberOfPotentialTriangles = GetTrianglesIntersectingAABox
                (ref SphereMeshCollisionTester.PotentialTriangleBuffer, ref segment.AABox);

            bool foundIntersection = false;

            for (ushort potentialTriangle = 0; potentialTriangle < numberOfPotentialTriangles; potentialTriangle++)
            {
                // Retrieve next triangle
                testTriangle = GetTriangle
                    (SphereMeshCollisionTester.PotentialTriangleBuffer[potentialTriangle]);
                // Unlike the closest and furthest searches, both faces are accepted here.
                if (Intersection.SegmentTriangleIntersection(segment, octree, ref testTriangle, out tempFraction, out tv1, out tv2))
                {
                    // FacingForward is true when the segment moves along the normal, meaning it
                    // hits the back face.
                    intersections.Add(new CollisionSurface
                        (tempFraction, testTriangle.Normal,
                        Vector3.Dot(segment.Delta, testTriangle.Normal) > 0, parentMeshIndex));
                    foundIntersection = true;
                }
            }
            return foundIntersection;
        }

        /// <summary>
        /// Checks whether a segment intersects with the mesh, and stop at the first intersection found
        /// </summary>
        /// <param name="segment">Segment to test</param>
        /// <returns>If the segment intersected with the mesh</returns>
        public bool SegmentIntersectFindAny(Segment segment)
        {
            // Get all the triangles potentially intersected
            ushort numberOfPotentialTriangles = GetTrianglesIntersectingAABox
                (ref SphereMeshCollisionTester.PotentialTriangleBuffer, ref segment.AABox);
            for (ushort potentialTriangle = 0; potentialTriangle < numberOfPotentialTriangles; potentialTriangle++)
            {
                // Retrieve next triangle
                testTriangle = GetTriangle
                    (SphereMeshCollisionTester.PotentialTriangleBuffer[potentialTriangle]);
                if (Intersection.SegmentTriangleIntersection(segment, octree, ref testTriangle, out tempFraction, out tv1, out tv2))
                {
                    return true;
                }
            }
            return false;
        }
        
        #region Save/Load function
        
        /// <summary>
        /// Saves the collision mesh to an open file
        /// </summary>
        /// <param name="writer">BinaryWriter attached to file for saving to</param>
        public override void SaveToFile(System.IO.BinaryWriter writer)
        {
            octree.SaveToFile(writer);
        }

        public override void Unload()
        {
            octree.Unload();
            octree = null;
            // The shared statics are cleared here; the box is recreated on the next query.
            testTriangle = null;
            rotatedBox = null;
        }


        /// <summary>
        /// Loads the collision mesh from an open file
        /// </summary>
        /// <param name="reader">BinaryReader attached to file for reading</param>
        /// <returns>CollisionShape in the file. Must be a collision mesh.</returns>
        public static CollisionMesh LoadFromFile(System.IO.BinaryReader reader)
        {
            CollisionMesh mesh = new CollisionMesh();
            // Loaded meshes keep parentMeshIndex at 0 and their world transform at the base
            // default.
            mesh.octree = kdTree.LoadFromFile(reader);
            return mesh;
        }
        #endregion
    }
}
