/*
 * Converts an imported scene tree into AdvancedModelContent in three passes over one depth-first
 * node list. AddBones flattens the tree so that each node's list index is its bone index and
 * parents come before children. The animation pass merges every node's AnimationContent by clip
 * name. The mesh pass hands each MeshContent to ProcessMesh together with that same index.
 * ProcessMesh fills each mesh's skin palette lazily through PaletteIndex, bakes vertices into
 * model space, and builds triangle planes, surface area and a shared-edge list for each geometry
 * batch.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Graphics;
using Microsoft.Xna.Framework.Content.Pipeline.Processors;

namespace AdvancedModelPipeline
{
    /// <summary>
    /// Turns an imported scene into an AdvancedModel: every node becomes a bone, every MeshContent a
    /// mesh whose geometry batches become parts (vertices baked into model space), and every
    /// AnimationContent a clip. Unskinned meshes follow their own node's bone.
    /// </summary>
    [ContentProcessor(DisplayName = "Advanced Model - AdvancedModelPipeline")]
    public class AdvancedModelProcessor : ContentProcessor<NodeContent, AdvancedModelContent>
    {
        /// <summary>
        /// Asset name, from the content root, of a compiled effect each part clones at load time
        /// (its DiffuseMap gets the part's texture). Empty: the parts have no effect.
        /// </summary>
        [DefaultValue("")]
        public virtual string Effect { get; set; } = "";

        public override AdvancedModelContent Process(NodeContent input, ContentProcessorContext context)
        {
            AdvancedModelContent model = new AdvancedModelContent();
            List<NodeContent> nodes = new List<NodeContent>();
            List<AdvancedModelBoneContent> bones = new List<AdvancedModelBoneContent>();
            AddBones(input, -1, nodes, bones);
            model.Bones = new AdvancedModelBoneContentCollection(bones);
            Dictionary<string, int> boneIndices = new Dictionary<string, int>();
            // Walking backwards means that when names repeat, the lowest index wins, because
            // earlier nodes overwrite later ones. For example, two nodes named "Arm" at indices 3
            // and 7 both map to 3. Unnamed nodes all share the key "".
            for (int i = nodes.Count - 1; i >= 0; i--)
                boneIndices[bones[i].Name] = i;

            List<string> clipNames = new List<string>();
            Dictionary<string, TimeSpan> durations = new Dictionary<string, TimeSpan>();
            Dictionary<string, Dictionary<string, List<KeyframeContent>>> channels = new Dictionary<string, Dictionary<string, List<KeyframeContent>>>();
            // Clips are keyed by name across all nodes. clipNames keeps the order in which each
            // name was first seen, and that order becomes the clip order written out.
            foreach (NodeContent node in nodes)
            {
                foreach (KeyValuePair<string, AnimationContent> animation in node.Animations)
                {
                    if (!channels.ContainsKey(animation.Key))
                    {
                        clipNames.Add(animation.Key);
                        channels[animation.Key] = new Dictionary<string, List<KeyframeContent>>();
                        durations[animation.Key] = TimeSpan.Zero;
                    }
                    // A clip's duration is the longest duration any node reports under that clip
                    // name.
                    if (animation.Value.Duration > durations[animation.Key])
                        durations[animation.Key] = animation.Value.Duration;
                    // A channel name that appears under the same clip on several nodes is replaced
                    // each time, so the one from the last node in list order is kept.
                    foreach (KeyValuePair<string, AnimationChannel> channel in animation.Value.Channels)
                    {
                        List<KeyframeContent> keyframes = new List<KeyframeContent>();
                        foreach (AnimationKeyframe keyframe in channel.Value)
                            keyframes.Add(new KeyframeContent(keyframe.Time.Ticks, keyframe.Transform));
                        // Keyframes are sorted by tick, so the stored list is always in ascending
                        // time whatever order the importer produced.
                        keyframes.Sort((a, b) => a.Time.CompareTo(b.Time));
                        channels[animation.Key][channel.Key] = keyframes;
                    }
                }
            }
            List<AdvancedModelAnimationClipContent> clips = new List<AdvancedModelAnimationClipContent>();
            foreach (string name in clipNames)
                clips.Add(new AdvancedModelAnimationClipContent(name, durations[name], channels[name]));
            model.Animations = new AdvancedModelAnimationClipContentCollection(clips);

            // The reference points at the effect's compiled .xnb inside the output directory. When
            // Effect is empty, every part gets a null reference.
            ExternalReference<CompiledEffectContent> effect = string.IsNullOrEmpty(Effect) ? null
                : new ExternalReference<CompiledEffectContent>(Path.Combine(context.OutputDirectory, Effect + ".xnb"));
            // Passing i, the node's bone index, lets the unskinned vertices of this mesh bind to
            // the mesh's own node.
            for (int i = 0; i < nodes.Count; i++)
            {
                MeshContent mesh = nodes[i] as MeshContent;
                if (mesh != null)
                    model.Meshes.Add(ProcessMesh(mesh, i, nodes, boneIndices, effect, context));
            }
            return model;
        }

        /// <summary>
        /// Pre-order recursion gives the node nodes.Count before any child is visited. A parent's
        /// index is therefore always lower than its children's, and the root's parent is -1.
        /// </summary>
        static void AddBones(NodeContent node, int parent, List<NodeContent> nodes, List<AdvancedModelBoneContent> bones)
        {
            int index = nodes.Count;
            nodes.Add(node);
            AdvancedModelBoneContent bone = new AdvancedModelBoneContent(node.Name ?? "", index, node.Transform, parent);
            bone.Children = new List<int>();
            bones.Add(bone);
            if (parent >= 0)
                bones[parent].Children.Add(index);
            foreach (NodeContent child in node.Children)
                AddBones(child, index, nodes, bones);
        }

        /// <summary>
        /// Returns the bone's slot in the mesh's matrix palette. On first use it appends the bone
        /// along with the inverse of its absolute transform, so SkinBones and InverseBindPoses grow
        /// together and their indices stay aligned. Slots follow first-use order and hold only
        /// bones some vertex references.
        /// </summary>
        static int PaletteIndex(AdvancedModelMeshContent mesh, int bone, List<NodeContent> nodes)
        {
            int index = mesh.SkinBones.IndexOf(bone);
            if (index < 0)
            {
                index = mesh.SkinBones.Count;
                mesh.SkinBones.Add(bone);
                mesh.InverseBindPoses.Add(Matrix.Invert(nodes[bone].AbsoluteTransform));
            }
            return index;
        }

        static AdvancedModelMeshContent ProcessMesh(MeshContent mesh, int meshBone, List<NodeContent> nodes,
            Dictionary<string, int> boneIndices, ExternalReference<CompiledEffectContent> effect, ContentProcessorContext context)
        {
            AdvancedModelMeshContent meshContent = new AdvancedModelMeshContent();
            meshContent.Name = mesh.Name ?? "";
            // Passing false computes normals only where the geometry lacks them, which guarantees
            // that the Normal channel read below exists.
            MeshHelper.CalculateNormals(mesh, false);
            // Every vertex is transformed by the mesh node's absolute transform. The inverse bind
            // poses from PaletteIndex are what bring these model-space positions back into bone
            // space.
            Matrix world = mesh.AbsoluteTransform;
            foreach (GeometryContent geometry in mesh.Geometry)
            {
                AdvancedModelMeshPartContent part = new AdvancedModelMeshPartContent();
                part.Effect = effect;
                if (geometry.Material != null)
                {
                    object value;
                    // Specularity stays 0 unless the material carries a float SpecularPower.
                    // IsEmissive needs a Vector3 EmissiveColor that is not zero.
                    if (geometry.Material.OpaqueData.TryGetValue("SpecularPower", out value) && value is float)
                        part.Specularity = (float)value;
                    part.IsEmissive = geometry.Material.OpaqueData.TryGetValue("EmissiveColor", out value)
                        && value is Vector3 && (Vector3)value != Vector3.Zero;
                    ExternalReference<TextureContent> texture;
                    // The texture is built through TextureProcessor as a dependent asset, and the
                    // part keeps the returned reference.
                    if (geometry.Material.Textures.TryGetValue("Texture", out texture))
                        part.Texture = context.BuildAsset<TextureContent, TextureContent>(texture, "TextureProcessor");
                }

                VertexChannelCollection vertexChannels = geometry.Vertices.Channels;
                VertexChannel<Vector3> normals = vertexChannels.Get<Vector3>(VertexChannelNames.Normal());
                // Missing texture coordinates become (0,0) for every vertex. A missing Weights
                // channel makes the whole batch unskinned.
                VertexChannel<Vector2> uvs = vertexChannels.Contains(VertexChannelNames.TextureCoordinate(0))
                    ? vertexChannels.Get<Vector2>(VertexChannelNames.TextureCoordinate(0)) : null;
                VertexChannel<BoneWeightCollection> weights = vertexChannels.Contains(VertexChannelNames.Weights())
                    ? vertexChannels.Get<BoneWeightCollection>(VertexChannelNames.Weights()) : null;
                for (int v = 0; v < geometry.Vertices.VertexCount; v++)
                {
                    part.Positions.Add(Vector3.Transform(geometry.Vertices.Positions[v], world));
                    part.Normals.Add(Vector3.Normalize(Vector3.TransformNormal(normals[v], world)));
                    part.TextureCoordinates.Add(uvs == null ? Vector2.Zero : uvs[v]);
                    uint blendIndices = 0;
                    Vector4 blendWeights = Vector4.UnitX;
                    if (weights == null)
                    {
                        // For an unskinned vertex, only the low byte holds a slot, the mesh node's
                        // own bone. The default weight (1,0,0,0) puts the whole vertex on that
                        // bone.
                        blendIndices = (uint)PaletteIndex(meshContent, meshBone, nodes);
                    }
                    else
                    {
                        BoneWeightCollection vertexWeights = weights[v];
                        // NormalizeWeights(4) limits the vertex to at most four influences. That
                        // is what lets the loop pack the indices into four bytes and the weights
                        // into one Vector4, with unused slots left at zero.
                        vertexWeights.NormalizeWeights(4);
                        float[] w = new float[4];
                        for (int k = 0; k < vertexWeights.Count; k++)
                        {
                            // Influence k occupies byte k. For example, palette slots 2 and 5 give
                            // 2 | 5 << 8 = 0x0502. A bone name that matches no node throws
                            // KeyNotFoundException.
                            blendIndices |= (uint)PaletteIndex(meshContent, boneIndices[vertexWeights[k].BoneName], nodes) << (8 * k);
                            w[k] = vertexWeights[k].Weight;
                        }
                        blendWeights = new Vector4(w[0], w[1], w[2], w[3]);
                    }
                    part.BlendIndices.Add(blendIndices);
                    part.BlendWeights.Add(blendWeights);
                }

                // openEdges maps a directed edge key, start << 16 | end, to the edge its first
                // triangle created, until a neighbour claims it.
                Dictionary<int, EdgeContent> openEdges = new Dictionary<int, EdgeContent>();
                for (int t = 0; t < geometry.Indices.Count / 3; t++)
                {
                    ushort[] points = new ushort[3];
                    for (int k = 0; k < 3; k++)
                    {
                        // Each index is cast to ushort, so a vertex index above 65535 wraps
                        // around.
                        points[k] = (ushort)geometry.Indices[t * 3 + k];
                        part.Indices.Add(points[k]);
                    }
                    Vector3 a = part.Positions[points[0]], b = part.Positions[points[1]], c = part.Positions[points[2]];
                    // The points go in as a, c, b, the reverse of the index order. The plane's
                    // normal is therefore the negation of the cross product used for the area
                    // below.
                    part.TrianglePlanes.Add(new Plane(a, c, b));
                    // Half the cross product's length is the triangle's area. For example,
                    // a=(0,0,0), b=(2,0,0) and c=(0,3,0) give a cross length of 6 and an area of
                    // 3.
                    part.SurfaceArea += Vector3.Cross(b - a, c - a).Length() * 0.5f;
                    for (int k = 0; k < 3; k++)
                    {
                        ushort start = points[k], end = points[(k + 1) % 3];
                        EdgeContent edge;
                        // A neighbour with consistent winding walks a shared edge in the opposite
                        // direction, so the lookup uses end << 16 | start. For example, triangle 0
                        // stores 4→7 under 4 << 16 | 7, and triangle 1 walking 7→4 finds it.
                        // Removing the key means a third triangle on that edge starts a new edge.
                        if (openEdges.TryGetValue(end << 16 | start, out edge))
                        {
                            edge.SecondTriangleIndex = (ushort)t;
                            openEdges.Remove(end << 16 | start);
                        }
                        else
                        {
                            // An unmatched edge is added to Edges straight away, so the list keeps
                            // first-seen order, and it waits in openEdges for a reversed match.
                            edge = new EdgeContent(start, end, t, part.Positions);
                            part.Edges.Add(edge);
                            openEdges[start << 16 | end] = edge;
                        }
                    }
                }
                meshContent.Parts.Add(part);
            }
            return meshContent;
        }
    }
}
