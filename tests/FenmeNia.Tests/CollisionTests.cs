/*
 * Exercises the collision testers pair by pair, each with one separate case and one penetrating
 * case, checking the hit flag and the depth. It then checks the spatial searches. MeshPartOctree
 * picks mesh parts by box and drives a sphere's response through Level.Instance. kdTree and
 * AlternativeOctree each find the triangle nearest a point. Floor builds the shared test geometry,
 * and Check holds the common assertion.
 */
using System;
using AdvancedModelSystem;
using FenmeNia.Collision;
using FenmeNia.Collision.CollisionTests;
using FenmeNia.Entities;
using FenmeNia.Entities.CollisionShapes;
using FenmeNia.Entities.GameEntities;
using Microsoft.Xna.Framework;
using Xunit;

// The engine runs on one thread: its collision searches share static state (kdTree's stack), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class CollisionTests
{
    // A 10 x 10 floor at y = 0 made of two triangles facing up, centred on x.
    internal static AdvancedModelMeshPart Floor(float x)
    {
        // Corners run (x-5, -5), (x+5, -5), (x+5, 5), (x-5, 5) in x and z. Triangles (0, 2, 1) and
        // (0, 3, 2) split the square along one diagonal, with normal Up and plane offset 0.
        Vector3[] v = { new Vector3(x - 5, 0, -5), new Vector3(x + 5, 0, -5), new Vector3(x + 5, 0, 5), new Vector3(x - 5, 0, 5) };
        return new AdvancedModelMeshPart { RawVertexPositions = v, Triangles = new[] { new Triangle(0, 2, 1, Vector3.Up, 0), new Triangle(0, 3, 2, Vector3.Up, 0) } };
    }

    static CollisionSphere Sphere(float radius, Vector3 position)
    {
        return new CollisionSphere(radius, Matrix.CreateTranslation(position));
    }

    static void Check(CollisionTester tester, CollisionShape a, CollisionShape b, sbyte hit, float depth)
    {
        Assert.Equal(hit, tester.TestCollision(a, b, out _, out _, out float intersection));
        // Only the size of the intersection depth is compared, to three decimals, so its sign
        // convention is not pinned down.
        Assert.Equal(depth, Math.Abs(intersection), 3);
    }

    /// <summary>
    /// Two unit spheres overlap when their centres are under 2 apart. At 1.5 apart the depth is 2 -
    /// 1.5 = 0.5, and at 3 apart there is no contact.
    /// </summary>
    [Theory]
    [InlineData(3f, 0, 0f)]     // separate
    [InlineData(1.5f, 1, 0.5f)] // penetrating
    public void SphereSphere(float distance, sbyte hit, float depth)
    {
        Check(SphereSphereCollisionTester.Singleton, Sphere(1, Vector3.Zero), Sphere(1, new Vector3(distance, 0, 0)), hit, depth);
    }

    /// <summary>
    /// A unit sphere at height 0.5 sinks 1 - 0.5 = 0.5 below the plane y = 0.
    /// </summary>
    [Theory]
    [InlineData(3f, 0, 0f)]
    [InlineData(0.5f, 1, 0.5f)]
    public void SpherePlane(float height, sbyte hit, float depth)
    {
        Check(SpherePlaneCollisionTester.Singleton, Sphere(1, new Vector3(0, height, 0)), new CollisionPlane { Normal = Vector3.Up }, hit, depth);
    }

    /// <summary>
    /// The sphere centre (2, h, -2) lies inside the floor's -5 to 5 square. At height 1 it only
    /// touches the floor and reports no hit, while at 0.5 it sinks 0.5.
    /// </summary>
    [Theory]
    [InlineData(1f, 0, 0f)]     // touching needs no push
    [InlineData(3f, 0, 0f)]
    [InlineData(0.5f, 1, 0.5f)]
    public void SphereMesh(float height, sbyte hit, float depth)
    {
        AdvancedModelMeshPart floor = Floor(0);
        CollisionMesh mesh = new CollisionMesh(floor.RawVertexPositions, floor.Triangles, Matrix.Identity, 0);
        Check(SphereMeshCollisionTester.Singleton, Sphere(1, new Vector3(2, height, -2)), mesh, hit, depth);
    }

    [Theory]
    [InlineData(4f, 0, 0f)]
    [InlineData(1.5f, 1, 0.5f)]
    public void BoxBox(float distance, sbyte hit, float depth)
    {
        // Both boxes measure 2 along each axis: at 1.5 apart they overlap 2 - 1.5 = 0.5 in x, and
        // at 4 apart they are clear.
        CollisionBox a = new CollisionBox(2, 2, 2, Matrix.Identity), b = new CollisionBox(2, 2, 2, Matrix.CreateTranslation(distance, 0, 0));
        Check(BoxBoxCollisionTester.Singleton, a, b, hit, depth);
        if (hit == 1)
        {
            // The normal is +X, pointing from box a toward box b along the axis of least overlap.
            BoxBoxCollisionTester.Singleton.TestCollision(a, b, out Vector3 normal, out _, out _);
            Assert.Equal(Vector3.UnitX, normal);
        }
    }

    [Fact]
    public void OctreeFindsAndCollidesWithTheMeshPartNearAPoint()
    {
        // The third MeshPartEntity argument is the id the octree reports, so a search near x = 100
        // must return 1 and not the floor at x = 0.
        MeshPartOctree octree = new MeshPartOctree(new[] { new MeshPartEntity(Floor(0), 0, 0), new MeshPartEntity(Floor(100), 0, 1) });
        ushort[] found = new ushort[8];
        CollisionAxisAlignedBox box = new CollisionAxisAlignedBox(new Vector3(99, -1, -1), new Vector3(101, 1, 1));
        // The box spans x 99 to 101, which meets only the far floor, so exactly one id is written
        // into the eight-slot buffer.
        Assert.Equal(1, octree.GetMeshesIntersectingAABox(ref found, ref box));
        Assert.Equal(1, found[0]);

        // The collision system reads the octree from Level.Instance, so the test installs a level
        // holding only this octree.
        Level.Instance = new Level { MeshPartOctree = octree };
        Vector3 pos = new Vector3(100, 0.5f, 0), velocity = Vector3.Zero;
        CollidableEntity target = new CollidableEntity(Matrix.CreateTranslation(pos)) { OuterCollisionSphere = Sphere(1.5f, pos) };
        target.CollisionShapes.Add(Sphere(1, Vector3.Zero));
        Quaternion rotation = Quaternion.Identity;
        ActionStates actions = ActionStates.None;
        int contactMeshPart = -1;
        // A unit sphere centred 0.5 above the far floor is pushed out to y = 1, where it rests on
        // the floor, and the contact is reported as mesh part 1.
        Assert.True(OctreeCollisionSystem.TestTargetWithEntities(pos, Vector3.Zero, ref pos, ref velocity, ref rotation, ref actions, ref contactMeshPart, target, CollisionTypes.PlayerWithOctree, 1 / 60f));
        Assert.Equal(1, contactMeshPart);
        Assert.Equal(1f, pos.Y, 3);
    }

    [Fact]
    public void ClosestTriangleSearchCrossesTheRootSplit()
    {
        // Twenty 1 x 1 floor squares from x = -10 to 10, the left half at y = 0 and the right half at
        // y = -10: forty triangles make a root split at x = 0.5 with one level of leaves below it.
        Vector3[] v = new Vector3[80];
        // Square q starts at x = q - 10 for q < 10, which is -10 to -1, and at x = q - 9
        // otherwise, which is 1 to 10, each one unit wide. Each triangle's offset is -y, so 0 for
        // the upper floor and 10 for the plane at y = -10.
        Triangle[] t = new Triangle[40];
        for (int q = 0; q < 20; q++)
        {
            float x = q < 10 ? q - 10 : q - 9, y = q < 10 ? 0 : -10;
            int b = q * 4;
            v[b] = new Vector3(x, y, -0.5f); v[b + 1] = new Vector3(x + 1, y, -0.5f);
            v[b + 2] = new Vector3(x + 1, y, 0.5f); v[b + 3] = new Vector3(x, y, 0.5f);
            t[q * 2] = new Triangle((ushort)b, (ushort)(b + 2), (ushort)(b + 1), Vector3.Up, -y);
            t[q * 2 + 1] = new Triangle((ushort)b, (ushort)(b + 3), (ushort)(b + 2), Vector3.Up, -y);
        }
        // Distances from (0.9, 1, 0): the upper floor edge at x = 0 is about sqrt(0.81 + 1) = 1.35
        // away, and the lower floor is over 10 away. The search must leave the side the point
        // falls in to find the upper floor.
        kdTree tree = new kdTree(v, t);
        // The point lies on the lower floor's side of the split, one unit above the upper floor.
        Assert.Equal(0f, tree.GetVertex(tree.GetClosestTriangle(new Vector3(0.9f, 1, 0), out _, out _).PointA).Y);
    }

    [Fact]
    public void AlternativeOctreeFindsTheTriangleUnderAPoint()
    {
        // Two floors 100 units apart; the point lies above the far one.
        Vector3[] v = new Vector3[8];
        Floor(0).RawVertexPositions.CopyTo(v, 0);
        Floor(100).RawVertexPositions.CopyTo(v, 4);
        Triangle[] t = { new Triangle(0, 2, 1, Vector3.Up, 0), new Triangle(0, 3, 2, Vector3.Up, 0), new Triangle(4, 6, 5, Vector3.Up, 0), new Triangle(4, 7, 6, Vector3.Up, 0) };
        AlternativeOctree tree = new AlternativeOctree(v, t);

        // s and u weight the edges AB and AC, so rebuilding a + s(b - a) + u(c - a) gives the
        // closest point on the returned triangle. Matching x = 102 and z = 2 shows it lies
        // directly under the query point on the far floor.
        Triangle closest = tree.GetClosestTriangle(new Vector3(102, 1, 2), out float s, out float u);
        Vector3 a = tree.GetVertex(closest.PointA);
        Vector3 point = a + s * (tree.GetVertex(closest.PointB) - a) + u * (tree.GetVertex(closest.PointC) - a);
        Assert.Equal(102f, point.X, 3);
        Assert.Equal(2f, point.Z, 3);
    }
}
