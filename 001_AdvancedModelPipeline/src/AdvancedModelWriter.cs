/*
 * Serialises AdvancedModelContent in a fixed order: bones, then clips with their per-bone
 * keyframes, then meshes with their skin palette and parts. Each list is preceded by its Int32
 * count so the reader can size its loops. WriteModel is public and static, so another writer can
 * place a model at the start of its own content. The two GetRuntime overrides name the runtime
 * reader and type that consume this layout.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Serialization.Compiler;

namespace AdvancedModelPipeline
{
    /// <summary>
    /// Writes the layout AdvancedModelSystem.AdvancedModel.Read reads (and SaveToFile writes).
    /// </summary>
    [ContentTypeWriter]
    public class AdvancedModelWriter : ContentTypeWriter<AdvancedModelContent>
    {
        protected override void Write(ContentWriter output, AdvancedModelContent value)
        {
            WriteModel(output, value);
        }

        public static void WriteModel(ContentWriter output, AdvancedModelContent model)
        {
            // Bones are written in index order with only name, parent index and local transform.
            // Child lists are not stored, because the parent index carries the hierarchy.
            output.Write(model.Bones.Count);
            foreach (AdvancedModelBoneContent bone in model.Bones)
            {
                output.Write(bone.Name);
                output.Write(bone.Parent);
                output.Write(bone.Transform);
            }

            output.Write(model.Animations.Count);
            foreach (AdvancedModelAnimationClipContent clip in model.Animations)
            {
                output.Write(clip.Name);
                // Duration is written as an Int64 tick count.
                output.Write(clip.Duration.Ticks);
                output.Write(clip.BoneAnimations.Count);
                foreach (BoneAnimationContent boneAnimation in clip.BoneAnimations)
                {
                    output.Write(boneAnimation.BoneName);
                    output.Write(boneAnimation.Keyframes.Count);
                    foreach (KeyframeContent keyframe in boneAnimation.Keyframes)
                    {
                        output.Write(keyframe.Time);
                        output.Write(keyframe.Transform);
                    }
                }
            }

            output.Write(model.Meshes.Count);
            foreach (AdvancedModelMeshContent mesh in model.Meshes)
            {
                output.Write(mesh.Name);
                output.Write(mesh.SkinBones.Count);
                // The palette is interleaved by index, so SkinBones and InverseBindPoses must have
                // the same length.
                for (int i = 0; i < mesh.SkinBones.Count; i++)
                {
                    output.Write(mesh.SkinBones[i]);
                    output.Write(mesh.InverseBindPoses[i]);
                }
                output.Write(mesh.Parts.Count);
                foreach (AdvancedModelMeshPartContent part in mesh.Parts)
                {
                    output.Write(part.Specularity);
                    output.Write(part.IsEmissive);
                    output.Write(part.SurfaceArea);
                    // The runtime loader reads each reference back as a string path.
                    output.WriteExternalReference(part.Effect);
                    output.WriteExternalReference(part.Texture);

                    output.Write(part.Positions.Count);
                    // Vertex data is interleaved per vertex. Normals, TextureCoordinates,
                    // BlendIndices and BlendWeights must each be at least as long as Positions.
                    for (int v = 0; v < part.Positions.Count; v++)
                    {
                        output.Write(part.Positions[v]);
                        output.Write(part.Normals[v]);
                        output.Write(part.TextureCoordinates[v]);
                        output.Write(part.BlendIndices[v]);
                        output.Write(part.BlendWeights[v]);
                    }

                    // The triangle count comes from TrianglePlanes, and triangle t's indices are
                    // taken from t*3 onwards, so Indices must hold three entries per plane.
                    output.Write(part.TrianglePlanes.Count);
                    for (int t = 0; t < part.TrianglePlanes.Count; t++)
                    {
                        output.Write(part.Indices[t * 3]);
                        output.Write(part.Indices[t * 3 + 1]);
                        output.Write(part.Indices[t * 3 + 2]);
                        output.Write(part.TrianglePlanes[t].Normal);
                        output.Write(part.TrianglePlanes[t].D);
                    }

                    output.Write(part.Edges.Count);
                    foreach (EdgeContent edge in part.Edges)
                    {
                        // AdvancedModelMeshPart.Load reads these back as four UInt16 values, then
                        // a Vector3 and a Single, in this order.
                        output.Write(edge.StartIndex);
                        output.Write(edge.EndIndex);
                        output.Write(edge.FirstTriangleIndex);
                        output.Write(edge.SecondTriangleIndex);
                        output.Write(edge.EdgeVector);
                        output.Write(edge.Length);
                    }
                }
            }
        }

        public override string GetRuntimeReader(TargetPlatform targetPlatform)
        {
            return "AdvancedModelSystem.AdvancedModelReader, AdvancedModelSystem";
        }

        public override string GetRuntimeType(TargetPlatform targetPlatform)
        {
            return "AdvancedModelSystem.AdvancedModel, AdvancedModelSystem";
        }
    }
}
