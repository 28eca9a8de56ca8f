/*
 * Builds a Level by hand, with no content pipeline, saves it, loads it back and requires a second
 * save to give identical bytes. It then spot-checks the octree, spawn, trigger, flag and gravity
 * data that came back.
 */
using System.IO;
using System.Reflection;
using AdvancedModelSystem;
using FenmeNia.Entities;
using FenmeNia.Entities.GameEntities;
using Microsoft.Xna.Framework;
using Xunit;

public class LevelFileTests
{
    static byte[] Save(Level level)
    {
        MemoryStream stream = new MemoryStream();
        level.SaveToFile(new BinaryWriter(stream));
        return stream.ToArray();
    }

    [Fact]
    public void DedicatedServerLevelReadsBackWhatWasSaved()
    {
        AdvancedModelMeshPart floor = CollisionTests.Floor(0);
        // The gravity mesh shares the floor's triangles and positions, so the closest-point check
        // below works against that same floor.
        AdvancedModelMesh gravityMesh = new AdvancedModelMesh { Triangles = floor.Triangles };
        gravityMesh.RawVertexData.VertexPositions = floor.RawVertexPositions;
        Level level = new Level
        {
            MeshPartOctree = new MeshPartOctree(new[] { new MeshPartEntity(floor, 0, 0), new MeshPartEntity(CollisionTests.Floor(100), 1, 1) }),
            GravityShapes = new IProximityShape[] { new ProximitySphere(new Vector3(1, 2, 3), 50, 1), new ProximityMesh(gravityMesh, 2) },
            SpawnPoints = new[] { new SpawnPoint { World = Matrix.CreateTranslation(4, 5, 6) } },
        };
        // Read fills these from the level content; they have no setters.
        void Set(string field, object value) => typeof(Level).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(level, value);
        Set("m_powerUpSpawns", new[] { new Vector3(7, 8, 9) });
        Set("m_flagSpawns", new[] { Vector3.One, -Vector3.One });
        Set("m_triggerPoints", new[] { new TriggerPoint(Matrix.CreateTranslation(1, 1, 1), 3) });
        Set("m_tagPoints", new ushort[] { 1 });

        byte[] saved = Save(level);
        Level loaded = Level.LoadFromFile(new BinaryReader(new MemoryStream(saved)));

        Assert.Equal(saved, Save(loaded));
        Assert.Equal(2, loaded.MeshPartOctree.MeshPartCount);
        Assert.Equal(new Vector3(4, 5, 6), loaded.SpawnPoints[0].World.Translation);
        Assert.Equal(3, loaded.TriggerPoints[0].Number);
        Assert.Equal(-Vector3.One, loaded.FlagSpawns[1]);
        // For a point straight above the sphere centred at (1,2,3), the closest point is expected
        // 50 units up, at (1,52,3). That matches the second constructor argument.
        Assert.Equal(new Vector3(1, 52, 3), loaded.GravityShapes[0].GetClosestPoint(new Vector3(1, 100, 3)));
        // The mesh shape is expected to drop the point straight down to y 0. A tolerance is used
        // because the result is computed from triangles.
        Assert.True(Vector3.Distance(new Vector3(2, 0, 1), loaded.GravityShapes[1].GetClosestPoint(new Vector3(2, 5, 1))) < 1e-3f);
    }
}
