/*
 * Builds a level scene through mgcb with LevelProcessor and checks what Level reads from the
 * marker nodes: spawn points, triggers, gravity shapes, tag points and surface area. SceneImporter
 * reuses the strip scene and adds markers whose positions encode their names, so each expected
 * position can be worked out from the name alone.
 */
using System;
using FenmeNia.Entities;
using FenmeNia.Entities.GameEntities;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Graphics;
using Xunit;

namespace AdvancedModelTests
{
    // The strip scene with its mesh renamed "horse" plus marker nodes given out of number order.
    [ContentImporter(".scene", DisplayName = "Test level importer")]
    public class SceneImporter : ContentImporter<NodeContent>
    {
        public override NodeContent Import(string filename, ContentImporterContext context)
        {
            NodeContent root = new StripImporter().Import(filename, context);
            // Children[1] is the strip's mesh node, because StripImporter adds Bone0 first and the
            // mesh second.
            root.Children[1].Name = "horse";
            foreach (string name in new string[] { "spawn10", "trigger3", "spawn2", "gravity1", "trigger1", "spawn1" })
                root.Children.Add(new NodeContent { Name = name, Transform = Matrix.CreateScale(4) * Matrix.CreateTranslation(name.Length, int.Parse(name.Substring(name.Length - 1)), 0) });
            return root;
        }
    }

    public class LevelTests
    {
        [Fact]
        public void BuiltLevelReadsBackSpawnPointsAndTriggersInOrder()
        {
            string dir = AdvancedModelTests.BuildContent("level.scene", "SceneImporter", "LevelProcessor");
            Level level = new ContentManager(new GameServiceContainer(), dir).Load<Level>("level");

            // Spawn points are expected in numeric order: spawn1 (6,1,0), spawn2 (6,2,0), spawn10
            // (7,0,0). A string sort would put spawn10 before spawn2.
            Assert.Equal(3, level.SpawnPoints.Length);
            AdvancedModelTests.AssertNear(new Vector3(6, 1, 0), level.SpawnPoints[0].World.Translation);
            AdvancedModelTests.AssertNear(new Vector3(6, 2, 0), level.SpawnPoints[1].World.Translation);
            AdvancedModelTests.AssertNear(new Vector3(7, 0, 0), level.SpawnPoints[2].World.Translation);
            Assert.Equal(4f, level.SpawnPoints[2].World.Right.X, 4);
            Assert.Equal(new int[] { 1, 3 }, Array.ConvertAll(level.TriggerPoints, t => t.Number));
            AdvancedModelTests.AssertNear(new Vector3(8, 3, 0), level.TriggerPoints[1].CurrentWorld.Translation);
            Assert.IsType<ProximitySphere>(Assert.Single(level.GravityShapes));
            Assert.Equal(new ushort[] { 0 }, level.TagPoints);
            Assert.Equal(2f, level.TotalSurfaceArea, 4);
        }
    }
}
