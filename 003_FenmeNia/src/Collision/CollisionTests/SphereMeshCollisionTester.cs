/*
 * Tests a moving sphere against a triangle mesh. A box around the sphere's previous and current
 * centres selects candidate triangles into a static buffer. Each candidate is culled by its
 * distance from the triangle's plane. The sphere is then either pushed out along the triangle
 * normal when it overlaps the triangle, or given a swept test when it moved toward the plane. The
 * sphere's position is changed during the loop and restored at the end. The total push becomes the
 * returned normal, and its length becomes the intersection depth. The buffer and box are static
 * and shared by every call.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using FenmeNia.Entities;
using FenmeNia.Entities.CollisionShapes;
using FenmeNia.Entities.GameEntities;

using AdvancedModelSystem;

namespace FenmeNia.Collision.CollisionTests
{
    public sealed class SphereMeshCollisionTester : CollisionTester
    {
        static SphereMeshCollisionTester()
        {
            singleton = new SphereMeshCollisionTester();
            // One box reused by every call; it is reset with SetToInitial at the start of each
            // test.
            bb = new CollisionAxisAlignedBox(Vector3.Zero, Vector3.Zero);
        }

        public SphereMeshCollisionTester()
            : base(CollisionShapeType.Sphere, CollisionShapeType.Mesh)
        {
            // Every constructor call replaces the shared buffer with a new one of 1024 entries.
            // GetTrianglesIntersectingAABox writes candidate indices into it and returns their
            // count as a ushort.
            SphereMeshCollisionTester.PotentialTriangleBuffer = new ushort[1024];
        }
        public static SphereMeshCollisionTester Singleton { get { return singleton; } }

        protected override sbyte ShapeCollisionTest(CollisionShape shape1, CollisionShape shape2, out Vector3 shape1CollisionNormal, out Vector3 shape2CollisionNormal, out float intersection)
        {
            CollisionSphere sphere = shape1 as CollisionSphere;
            CollisionMesh mesh = shape2 as CollisionMesh;

            shape1CollisionNormal = Vector3.Zero;
            shape2CollisionNormal = Vector3.Zero;
            intersection = 0;

            Vector3 oldPosition = sphere.simulationState.Position;

            bb.SetToInitial();
            sphere.AddToBoundingBox(ref bb, sphere.simulationState.Position);
            sphere.AddToBoundingBox(ref bb, sphere.previousSimulationState.Position);

            // The tolerance is scaled by the sphere's scale, but the radius is not. For example,
            // tolerance 0.01, scale 2 and radius 1 give an effective radius of 1.02.
            float effectiveRadius = collisionTolerance * sphere.Scale + sphere.Radius;
            float effectiveRadiusSquared = effectiveRadius * effectiveRadius;

            ushort potentialCount = mesh.GetTrianglesIntersectingAABox(ref PotentialTriangleBuffer, ref bb);
            for (int i = 0; i < potentialCount; i++)
            {
                Triangle triangle = mesh.GetTriangle(PotentialTriangleBuffer[i]);

                float distancePrevSphereCenterToTrianglePlane = triangle.DistanceToPlane(sphere.previousSimulationState.Position);
                // The triangle is skipped when the previous centre already lay more than the
                // effective radius behind its plane.
                if (distancePrevSphereCenterToTrianglePlane <= -effectiveRadius)
                    continue;

                float distanceSphereCenterToTrianglePlane = triangle.DistanceToPlane(sphere.simulationState.Position);
                // The triangle is skipped when the current centre lies more than the effective
                // radius in front of the plane.
                if (distanceSphereCenterToTrianglePlane > effectiveRadius)
                    continue;

                float u, v;
                // u and v are the weights along the triangle's two edges for the closest point,
                // used on the lines below.
                float distanceSqr = Distance.PointTriangleDistanceSq(mesh.Octree, sphere.simulationState.Position, triangle, out u, out v);
                if (distanceSqr < effectiveRadiusSquared)
                {
                    // Despite their names, pointA and pointC hold the edge vectors B-A and C-A.
                    // The closest point is A + u*(B-A) + v*(C-A) in mesh space, then moved to
                    // world space by CurrentWorld.
                    Vector3 pointA = mesh.GetVertex(triangle.PointB) - mesh.GetVertex(triangle.PointA);
                    Vector3 pointC = mesh.GetVertex(triangle.PointC) - mesh.GetVertex(triangle.PointA);

                    Vector3 localClosestPoint = mesh.GetVertex(triangle.PointA) + u * pointA + v * pointC;
                    Vector3 closestPoint = Global.SafeTransform(localClosestPoint, mesh.CurrentWorld);

                    Vector3 penVector = sphere.simulationState.Position - closestPoint;
                    // The depth is the radius minus the distance to the closest point, applied
                    // along the direction from that point to the centre. It is then projected onto
                    // the triangle normal, and the sphere is pushed by its absolute value, so the
                    // push always goes along the normal.
                    float penLength = sphere.Radius - penVector.Length();
                    penVector = Global.SafeNormalise(penVector);
                    penVector *= penLength;

                    Vector3 normal = triangle.Normal;
                    intersection = Vector3.Dot(normal, penVector);

                    // The moved centre is what later triangles in this loop are tested against, so
                    // pushes add up across triangles.
                    sphere.simulationState.Position += normal * Math.Abs(intersection);
                }
                else if (distanceSphereCenterToTrianglePlane < distancePrevSphereCenterToTrianglePlane)
                {
                    Vector3 intersectionPoint, normal;
                    float amount;

                    if (Intersection.SweptSphereTriangleIntersection(sphere, mesh, PotentialTriangleBuffer[i], distancePrevSphereCenterToTrianglePlane, distanceSphereCenterToTrianglePlane, out intersectionPoint, out normal, out amount))
                    {
                        sphere.simulationState.Position += triangle.Normal * Math.Abs(amount);
                    }
                }

            }
            // The net displacement over all triangles becomes the normal, and the original
            // position is put back so the tester itself leaves the sphere unmoved.
            shape2CollisionNormal = sphere.simulationState.Position - oldPosition;
            sphere.simulationState.Position = oldPosition;

            // A hit needs a total push of at least the tolerance. Comparing squared lengths avoids
            // a square root on the miss path.
            if (shape2CollisionNormal.LengthSquared() >= collisionToleranceSquared)
            {
                intersection = shape2CollisionNormal.Length();
                Global.SafeNormalise(ref shape2CollisionNormal);
                return 1;
            }

            return 0;
        }

        public static ushort[] PotentialTriangleBuffer = null;
        private static readonly SphereMeshCollisionTester singleton;
        private static CollisionAxisAlignedBox bb;
    }
}
