/*
 * Builds a generated skinned strip through the real content pipeline and checks the loaded
 * AdvancedModel: its mesh geometry, bone hierarchy, skinning, animation playback and a save/load
 * round trip. StripImporter hands mgcb a fixed scene whatever the input file holds. BuildContent
 * runs mgcb as a child process and returns the output folder, and LoadModel reads the .xnb from
 * the folder that s_contentDir builds on first use. BuildContent and AssertNear are internal so
 * that the level tests can reuse them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using AdvancedModelSystem;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Graphics;
using Xunit;

namespace AdvancedModelTests
{
    /// <summary>
    /// Stands in for the assimp-based importers, whose native library needs a newer glibc than this
    /// machine has: any file imports as a two-bone skinned strip (x 0..1, y 0..2) with one clip.
    /// </summary>
    [ContentImporter(".strip", DisplayName = "Test strip importer")]
    public class StripImporter : ContentImporter<NodeContent>
    {
        /// <summary>
        /// The filename is ignored. Vertex i sits at (i % 2, i / 2), which gives rows y = 0, 1 and
        /// 2 with two vertices each. The bottom pair is bound fully to Bone0, the middle pair half
        /// to each bone, and the top pair fully to Bone1, so moving Bone1 bends the upper half of
        /// the strip.
        /// </summary>
        public override NodeContent Import(string filename, ContentImporterContext context)
        {
            NodeContent root = new NodeContent { Name = "root" };
            BoneContent bone0 = new BoneContent { Name = "Bone0" };
            // Bone1 rests one unit above Bone0, the same translation as the first key of the clip,
            // so at time 0 the pose matches the bind pose.
            BoneContent bone1 = new BoneContent { Name = "Bone1", Transform = Matrix.CreateTranslation(0, 1, 0) };
            root.Children.Add(bone0);
            bone0.Children.Add(bone1);
            MeshContent mesh = new MeshContent { Name = "Body" };
            GeometryContent geometry = new GeometryContent();
            BoneWeightCollection[] weights = new BoneWeightCollection[6];
            for (int i = 0; i < 6; i++)
            {
                // For example, i = 3 gives (1, 1, 0) and i = 4 gives (0, 2, 0).
                mesh.Positions.Add(new Vector3(i % 2, i / 2, 0));
                geometry.Vertices.Add(i);
                weights[i] = new BoneWeightCollection();
                if (i < 4)
                    weights[i].Add(new BoneWeight("Bone0", i < 2 ? 1f : 0.5f));
                if (i > 1)
                    weights[i].Add(new BoneWeight("Bone1", i < 4 ? 0.5f : 1f));
            }
            geometry.Vertices.Channels.Add(VertexChannelNames.Weights(), weights);
            // There are two triangles per unit square: (0,2,3) and (0,3,1) cover y 0..1, and
            // (2,4,5) and (2,5,3) cover y 1..2. That makes an area of 4 × 0.5 = 2, and the shared
            // diagonals and rows leave nine distinct edges.
            geometry.Indices.AddRange(new int[] { 0, 2, 3, 0, 3, 1, 2, 4, 5, 2, 5, 3 });
            mesh.Geometry.Add(geometry);
            root.Children.Add(mesh);
            AnimationContent clip = new AnimationContent { Name = "wave", Duration = TimeSpan.FromSeconds(1) };
            AnimationChannel channel = new AnimationChannel();
            // Over the one-second clip, Bone1's translation goes from (0,1,0) to (0,1,2), so only
            // z changes, from 0 to 2.
            channel.Add(new AnimationKeyframe(TimeSpan.Zero, Matrix.CreateTranslation(0, 1, 0)));
            channel.Add(new AnimationKeyframe(TimeSpan.FromSeconds(1), Matrix.CreateTranslation(0, 1, 2)));
            clip.Channels.Add("Bone1", channel);
            bone0.Animations.Add("wave", clip);
            return root;
        }
    }

    public class AdvancedModelTests
    {
        /// <summary>
        /// Lazy, so the mgcb build, which starts a separate process, runs at most once however many
        /// tests in this class load the model.
        /// </summary>
        static readonly Lazy<string> s_contentDir = new Lazy<string>(() => BuildContent("strip.strip", "StripImporter", "AdvancedModelProcessor"));

        // Builds a file with the real content builder (dotnet mgcb) through 001's processor and writer.
        internal static string BuildContent(string file, string importer, string processor)
        {
            // Climbs up from the test output folder to the folder holding the dotnet tool
            // manifest, so that "dotnet mgcb" resolves to the tool listed there.
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "dotnet-tools.json")))
                root = Path.GetDirectoryName(root);
            string dir = Path.Combine(AppContext.BaseDirectory, file + "Content");
            Directory.CreateDirectory(dir);
            // The file's text is just its own name. The importers here never read it, but mgcb
            // needs the source file to exist.
            File.WriteAllText(Path.Combine(dir, file), file);
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = root, RedirectStandardOutput = true };
            // Both the processor's assembly and this test assembly are passed as references, so
            // mgcb can find AdvancedModelProcessor and the test importers. /rebuild forces a fresh
            // build even when an earlier run left output behind.
            foreach (string arg in new string[] { "mgcb", "/workingDir:" + dir, "/outputDir:" + dir + "/out", "/intermediateDir:" + dir + "/obj",
                "/platform:DesktopGL", "/reference:" + typeof(AdvancedModelPipeline.AdvancedModelProcessor).Assembly.Location,
                "/reference:" + typeof(StripImporter).Assembly.Location, "/importer:" + importer, "/processor:" + processor, "/rebuild", "/build:" + file })
                start.ArgumentList.Add(arg);
            // Lets the tool run on a newer major .NET runtime when the major version it targets is
            // not installed.
            start.Environment["DOTNET_ROLL_FORWARD"] = "Major";
            using (Process process = Process.Start(start))
            {
                // Standard output is read to the end before waiting, so a full pipe cannot stall
                // the child. The text becomes the assertion message, so a failed build shows
                // mgcb's log.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // A zero exit code alone does not pass: the .xnb named after the source file must
                // also exist in out.
                Assert.True(process.ExitCode == 0 && File.Exists(Path.Combine(dir, "out", Path.ChangeExtension(file, "xnb"))), output);
            }
            return Path.Combine(dir, "out");
        }

        static AdvancedModel LoadModel()
        {
            // Each call makes a new ContentManager, and therefore loads a new AdvancedModel,
            // instead of reusing a cached one.
            return new ContentManager(new GameServiceContainer(), s_contentDir.Value).Load<AdvancedModel>("strip");
        }

        internal static void AssertNear(Vector3 expected, Vector3 actual)
        {
            Assert.True(Vector3.Distance(expected, actual) < 1e-4f, expected + " != " + actual);
        }

        [Fact]
        public void BuiltModelLoadsWithMeshesBonesAndClips()
        {
            AdvancedModel model = LoadModel();

            AdvancedModelMesh mesh = Assert.Single(model.Meshes);
            Assert.Equal("Body", mesh.Name);
            AdvancedModelMeshPart part = Assert.Single(mesh.MeshParts);
            // The counts of 6 vertices, 4 triangles, area 2 and 9 edges follow from the index list
            // in StripImporter.
            Assert.Equal(6, part.RawVertexPositions.Length);
            Assert.Equal(4, part.Triangles.Length);
            Assert.Equal(2f, part.SurfaceArea, 4);
            Assert.Equal(9, part.Edges.Length);
            Assert.Equal(6, mesh.RawVertexData.VertexPositions.Length);
            Assert.Equal(4, mesh.Triangles.Length);
            foreach (Triangle triangle in mesh.Triangles)
            {
                // Every triangle is expected to face +Z. A point at z = 1 then lies at distance 1
                // from the plane, and a point at z = -1 lies behind it.
                AssertNear(Vector3.Backward, triangle.Normal);
                Assert.Equal(1f, triangle.DistanceToPlane(new Vector3(0.5f, 1f, 1f)), 4);
                Assert.True(triangle.IsBehindPlane(new Vector3(0.5f, 1f, -1f)));
            }
            AssertNear(new Vector3(1, 2, 0), mesh.BoundingBox.Max);
            // Bones are expected in depth-first order over the scene nodes, with the mesh node
            // last. That puts Bone1 at index 2 with Bone0, index 1, as its parent.
            Assert.Equal(new string[] { "root", "Bone0", "Bone1", "Body" }, model.Bones.ConvertAll(b => b.Name));
            Assert.Equal(1, model.Bones[2].Parent);
            // Only Bone0 and Bone1 carry weights, so the first skin has two entries.
            Assert.Equal(2, model.SkinInfoCollections[0].Count);
            AnimationClip clip = model.Animations["wave"];
            Assert.Equal(TimeSpan.FromSeconds(1), clip.Duration);
            Assert.Equal(2, clip.BoneAnimations["Bone1"].Length);
        }

        [Fact]
        public void AnimationPlayerInterpolatesTheClip()
        {
            AdvancedModel model = LoadModel();
            AnimationPlayer player = new AnimationPlayer(ref model);
            Dictionary<string, AnimationController> controllers = new Dictionary<string, AnimationController>();
            controllers.Add("wave", new AnimationController(model.Animations["wave"]));
            bool ended = false;
            controllers["wave"].AnimationEnded += (o, e) => ended = true;
            AnimationControllerManager manager = new AnimationControllerManager(model, ref controllers);
            int frame = -1;

            Assert.True(manager.BlendNewAnimation("wave", 1f, 1f, false, false, true, ref frame));
            // Half a second in, Bone1's local translation is halfway between its keys, (0,1,1).
            // With root and Bone0 at identity, that is also its absolute position.
            manager.Update(0.5f, player, model.SkinInfoCollections);

            int bone1 = player.BonePoses["Bone1"].Index;
            AssertNear(new Vector3(0, 1, 1), player.GetAbsoluteTransform(bone1).Translation);
            // The palette entry is expected to take out the bind pose: absolute (0,1,1) against
            // Bone1's bind position (0,1,0) leaves (0,0,1).
            int paletteEntry = model.SkinInfoCollections[0].FindIndex(s => s.BoneIndex == bone1);
            AssertNear(new Vector3(0, 0, 1), player.GetPalette(0)[paletteEntry].Translation);
            // Requesting the clip that is already playing is expected to return false and to write
            // 15 into frame after the 0.5 s update.
            Assert.False(manager.BlendNewAnimation("wave", 1f, 1f, false, false, true, ref frame));
            Assert.Equal(15, frame);
            Assert.Equal("wave", manager.CurrentAnimation);

            // Another 0.6 s brings time to 1.1 s, past the one-second duration. The end event
            // fires, and Bone1 is expected to hold the last key, (0,1,2).
            manager.Update(0.6f, player, model.SkinInfoCollections);
            Assert.True(ended);
            AssertNear(new Vector3(0, 1, 2), player.GetAbsoluteTransform(bone1).Translation);
        }

        [Fact]
        public void SaveToFileThenLoadFromFileGivesTheSameModel()
        {
            AdvancedModel model = LoadModel();
            MemoryStream saved = new MemoryStream();
            model.SaveToFile(new BinaryWriter(saved));

            AdvancedModel loaded = AdvancedModel.LoadFromFile(new BinaryReader(new MemoryStream(saved.ToArray())));
            MemoryStream resaved = new MemoryStream();
            // Saving the loaded copy must give the same bytes. Any field that SaveToFile writes
            // but LoadFromFile drops or reads differently shows up as a mismatch.
            loaded.SaveToFile(new BinaryWriter(resaved));

            Assert.Equal(saved.ToArray(), resaved.ToArray());
            Assert.Equal("Body", loaded.Meshes[0].Name);
            Assert.Equal(model.Meshes[0].Triangles.Length, loaded.Meshes[0].Triangles.Length);
            Assert.Equal(model.Bones.Count, loaded.Bones.Count);
            Assert.Equal(model.Animations["wave"].Duration, loaded.Animations["wave"].Duration);
        }
    }
}
