// Build tooling for the placeholder content (no art ships with the project): stands in for the importers and
// the effect compiler that can't run here; see README.md, "Content".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Graphics;

namespace PlaceholderPipeline
{
    /// <summary>
    /// Reads a placeholder model or level description, one statement a line ('#' starts a comment):
    ///   texture FILE                         diffuse texture of the meshes that follow
    ///   node NAME PARENT X Y Z [SCALE]       node (bone or level marker) placed relative to PARENT ('-': root)
    ///   mesh NAME PARENT                     mesh node; the box lines after it are its parts
    ///   box X Y Z SX SY SZ [BONE]            box part (centre, size in the mesh's space), skinned to BONE
    ///   clip SECONDS BONE DX DY DZ NAME...   clips moving BONE by (DX DY DZ) and back
    /// </summary>
    [ContentImporter(".model", ".level", DisplayName = "Placeholder model - PlaceholderPipeline")]
    public class PlaceholderModelImporter : ContentImporter<NodeContent>
    {
        public override NodeContent Import(string filename, ContentImporterContext context)
        {
            NodeContent root = new NodeContent { Name = Path.GetFileNameWithoutExtension(filename), Identity = new ContentIdentity(filename) };
            Dictionary<string, NodeContent> nodes = new Dictionary<string, NodeContent>();
            MeshContent mesh = null;
            string texture = null;
            foreach (string line in File.ReadAllLines(filename))
            {
                string[] w = line.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0)
                    continue;
                switch (w[0])
                {
                    case "texture":
                        texture = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(filename), w[1]));
                        break;
                    case "node":
                    case "mesh":
                        NodeContent node = w[0] == "mesh" ? mesh = new MeshContent() : new NodeContent();
                        node.Name = w[1];
                        if (w[0] == "node")
                            node.Transform = Matrix.CreateScale(w.Length > 6 ? F(w[6]) : 1f) * Matrix.CreateTranslation(F(w[3]), F(w[4]), F(w[5]));
                        (w[2] == "-" ? root : nodes[w[2]]).Children.Add(node);
                        nodes[node.Name] = node;
                        break;
                    case "box":
                        AddBox(mesh, new Vector3(F(w[1]), F(w[2]), F(w[3])), new Vector3(F(w[4]), F(w[5]), F(w[6])), w.Length > 7 ? w[7] : null, texture);
                        break;
                    case "clip":
                        NodeContent bone = nodes[w[2]];
                        Matrix moved = Matrix.CreateTranslation(F(w[3]), F(w[4]), F(w[5])) * bone.Transform;
                        TimeSpan duration = TimeSpan.FromSeconds(F(w[1]));
                        for (int i = 6; i < w.Length; i++)
                        {
                            AnimationChannel channel = new AnimationChannel();
                            channel.Add(new AnimationKeyframe(TimeSpan.Zero, bone.Transform));
                            channel.Add(new AnimationKeyframe(new TimeSpan(duration.Ticks / 2), moved));
                            channel.Add(new AnimationKeyframe(duration, bone.Transform));
                            AnimationContent clip = new AnimationContent { Name = w[i], Duration = duration };
                            clip.Channels.Add(bone.Name, channel);
                            root.Animations.Add(w[i], clip);
                        }
                        break;
                    default:
                        throw new InvalidContentException("Unknown statement: " + line, root.Identity);
                }
            }
            return root;
        }

        static float F(string s)
        {
            return float.Parse(s, CultureInfo.InvariantCulture);
        }

        // Eight shared corners, twelve triangles wound clockwise seen from outside (XNA's front face).
        static void AddBox(MeshContent mesh, Vector3 centre, Vector3 size, string bone, string texture)
        {
            int first = mesh.Positions.Count;
            GeometryContent geometry = new GeometryContent();
            for (int i = 0; i < 8; i++)
            {
                mesh.Positions.Add(centre + size * 0.5f * new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1));
                geometry.Vertices.Add(first + i);
            }
            int[] faces = { 0, 2, 6, 4, 1, 3, 7, 5, 0, 1, 5, 4, 2, 3, 7, 6, 0, 1, 3, 2, 4, 5, 7, 6 };
            for (int f = 0; f < 24; f += 4)
            {
                foreach (int[] t in new int[][] { new int[] { 0, 1, 2 }, new int[] { 0, 2, 3 } })
                {
                    int a = faces[f + t[0]], b = faces[f + t[1]], c = faces[f + t[2]];
                    Vector3 pa = mesh.Positions[first + a];
                    Vector3 outward = (pa + mesh.Positions[first + b] + mesh.Positions[first + c]) / 3 - centre;
                    if (Vector3.Dot(Vector3.Cross(mesh.Positions[first + b] - pa, mesh.Positions[first + c] - pa), outward) > 0)
                        geometry.Indices.AddRange(new int[] { a, c, b });
                    else
                        geometry.Indices.AddRange(new int[] { a, b, c });
                }
            }
            Vector2[] uvs = new Vector2[8];
            for (int i = 0; i < 8; i++)
                uvs[i] = new Vector2(i & 1, (i >> 1) & 1);
            geometry.Vertices.Channels.Add(VertexChannelNames.TextureCoordinate(0), uvs);
            if (bone != null)
            {
                BoneWeightCollection[] weights = new BoneWeightCollection[8];
                for (int i = 0; i < 8; i++)
                    weights[i] = new BoneWeightCollection { new BoneWeight(bone, 1f) };
                geometry.Vertices.Channels.Add(VertexChannelNames.Weights(), weights);
            }
            BasicMaterialContent material = new BasicMaterialContent();
            if (texture != null)
                material.Texture = new ExternalReference<TextureContent>(texture);
            geometry.Material = material;
            mesh.Geometry.Add(geometry);
        }
    }
}
