using System.Collections.Generic;
using System.ComponentModel;
using System.Text.RegularExpressions;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Graphics;
using Microsoft.Xna.Framework.Content.Pipeline.Serialization.Compiler;

namespace AdvancedModelPipeline
{
    public class LevelContent
    {
        public AdvancedModelContent Model;
        // Centre and radius (W) of each gravity sphere.
        public List<Vector4> GravitySpheres = new List<Vector4>();
        public List<Matrix> SpawnPoints = new List<Matrix>();
        public List<Vector3> PowerUpSpawns = new List<Vector3>();
        public List<Vector3> FlagSpawns = new List<Vector3>();
        public List<Matrix> Triggers = new List<Matrix>();
        public List<string> TriggerNames = new List<string>();
    }

    /// <summary>
    /// Builds a level: the scene as an AdvancedModel (meshes named with "gravity" become gravity
    /// shapes, with "horse" tag points, in Level.Read) plus markers. Marker convention: a node
    /// without a mesh named spawnN, powerupN, flagN, triggerN or gravityN (N a number, any case);
    /// each kind is ordered by N. Spawns and triggers keep the node's world matrix, power-ups and
    /// flags its position; a gravityN node is a sphere whose radius is the node's scale.
    /// </summary>
    [ContentProcessor(DisplayName = "Level - AdvancedModelPipeline")]
    public class LevelProcessor : ContentProcessor<NodeContent, LevelContent>
    {
        [DefaultValue("")]
        public virtual string Effect { get; set; } = "";

        public override LevelContent Process(NodeContent input, ContentProcessorContext context)
        {
            LevelContent level = new LevelContent();
            level.Model = new AdvancedModelProcessor { Effect = Effect }.Process(input, context);
            SortedDictionary<int, NodeContent>[] markers = new SortedDictionary<int, NodeContent>[5];
            for (int i = 0; i < markers.Length; i++)
                markers[i] = new SortedDictionary<int, NodeContent>();
            CollectMarkers(input, markers);

            foreach (NodeContent node in markers[0].Values)
            {
                Vector3 scale, position;
                Quaternion rotation;
                node.AbsoluteTransform.Decompose(out scale, out rotation, out position);
                level.GravitySpheres.Add(new Vector4(position, scale.X));
            }
            foreach (NodeContent node in markers[1].Values)
                level.SpawnPoints.Add(node.AbsoluteTransform);
            foreach (NodeContent node in markers[2].Values)
                level.PowerUpSpawns.Add(node.AbsoluteTransform.Translation);
            foreach (NodeContent node in markers[3].Values)
                level.FlagSpawns.Add(node.AbsoluteTransform.Translation);
            foreach (KeyValuePair<int, NodeContent> trigger in markers[4])
            {
                level.Triggers.Add(trigger.Value.AbsoluteTransform);
                level.TriggerNames.Add("trigger" + trigger.Key);
            }
            return level;
        }

        static void CollectMarkers(NodeContent node, SortedDictionary<int, NodeContent>[] markers)
        {
            Match match = Regex.Match(node.Name ?? "", "^(gravity|spawn|powerup|flag|trigger)([0-9]+)$", RegexOptions.IgnoreCase);
            if (!(node is MeshContent) && match.Success)
            {
                int kind = System.Array.IndexOf(new string[] { "gravity", "spawn", "powerup", "flag", "trigger" }, match.Groups[1].Value.ToLowerInvariant());
                markers[kind][int.Parse(match.Groups[2].Value)] = node;
            }
            foreach (NodeContent child in node.Children)
                CollectMarkers(child, markers);
        }
    }

    /// <summary>
    /// Writes in the order FenmeNia's Level.Read reads: model, gravity spheres, spawn points,
    /// power-up spawns, flag spawns, triggers.
    /// </summary>
    [ContentTypeWriter]
    public class LevelWriter : ContentTypeWriter<LevelContent>
    {
        protected override void Write(ContentWriter output, LevelContent value)
        {
            AdvancedModelWriter.WriteModel(output, value.Model);
            output.Write(value.GravitySpheres.Count);
            foreach (Vector4 sphere in value.GravitySpheres)
            {
                output.Write(new Vector3(sphere.X, sphere.Y, sphere.Z));
                output.WriteObject<float>(sphere.W);
            }
            output.Write(value.SpawnPoints.Count);
            foreach (Matrix spawn in value.SpawnPoints)
                output.Write(spawn);
            output.Write(value.PowerUpSpawns.Count);
            foreach (Vector3 powerUp in value.PowerUpSpawns)
                output.Write(powerUp);
            output.Write(value.FlagSpawns.Count);
            foreach (Vector3 flag in value.FlagSpawns)
                output.Write(flag);
            output.Write(value.Triggers.Count);
            for (int i = 0; i < value.Triggers.Count; i++)
            {
                output.Write(value.Triggers[i]);
                output.WriteObject<string>(value.TriggerNames[i]);
            }
        }

        public override string GetRuntimeReader(TargetPlatform targetPlatform)
        {
            return "FenmeNia.Entities.GameEntities.LevelReader, FenmeNia";
        }

        public override string GetRuntimeType(TargetPlatform targetPlatform)
        {
            return "FenmeNia.Entities.GameEntities.Level, FenmeNia";
        }
    }
}
