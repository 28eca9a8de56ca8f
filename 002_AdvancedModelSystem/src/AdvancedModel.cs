/*
 * Loads and saves the runtime model. Load parses the stream into bones, clips keyed by name, and
 * meshes, and stores each mesh's skin palette in SkinInfoCollections at the mesh's own index. Read
 * runs Load for the content pipeline and then, only when a graphics device service is present,
 * creates buffers and loads effects and textures. SaveToFile writes the same layout back for
 * LoadFromFile. Draw sets each part effect's World parameter and draws the parts that have an
 * effect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace AdvancedModelSystem
{
    public class AdvancedModelBone
    {
        public string Name;
        public int Index;
        public int Parent;
        // Bind-pose transform relative to the parent bone.
        public Matrix Transform;
    }

    /// <summary>
    /// One matrix-palette entry of a mesh: the bone it follows and that bone's inverse bind pose.
    /// </summary>
    public class SkinInfo
    {
        public int BoneIndex;
        public Matrix InverseBindPose;
    }

    public class SkinInfoCollection : List<SkinInfo>
    {
    }

    /// <summary>
    /// A model with meshes, a bone hierarchy (every node of the source scene, parents first),
    /// animation clips and one skin palette description per mesh. The compiled content (written by
    /// AdvancedModelPipeline) and SaveToFile use the same layout; Read also creates the vertex
    /// buffers and loads the effects and textures when a GraphicsDevice is available.
    /// </summary>
    public class AdvancedModel
    {
        public List<AdvancedModelMesh> Meshes = new List<AdvancedModelMesh>();
        public List<AdvancedModelBone> Bones = new List<AdvancedModelBone>();
        public Dictionary<string, AnimationClip> Animations = new Dictionary<string, AnimationClip>();
        public SkinInfoCollection[] SkinInfoCollections;
        public Matrix World = Matrix.Identity;

        /// <summary>
        /// Parts without an effect are skipped. World is set only where the effect declares that
        /// parameter.
        /// </summary>
        public void Draw(Matrix world)
        {
            foreach (AdvancedModelMesh mesh in Meshes)
            {
                foreach (AdvancedModelMeshPart part in mesh.MeshParts)
                {
                    if (part.Effect == null)
                        continue;
                    EffectParameter worldParameter = part.Effect.Parameters["World"];
                    if (worldParameter != null)
                        worldParameter.SetValue(world);
                    part.Draw();
                }
            }
        }

        public static AdvancedModel Read(ContentReader input)
        {
            AdvancedModel model = Load(input);
            IGraphicsDeviceService service = input.ContentManager.ServiceProvider.GetService(typeof(IGraphicsDeviceService)) as IGraphicsDeviceService;
            // Without a device, the model keeps its geometry, triangles and edges but gets no
            // buffers or effects, so Draw skips every part.
            if (service == null || service.GraphicsDevice == null)
                return model;
            foreach (AdvancedModelMesh mesh in model.Meshes)
            {
                foreach (AdvancedModelMeshPart part in mesh.MeshParts)
                {
                    part.CreateBuffers(service.GraphicsDevice);
                    if (part.m_effectName.Length > 0)
                        part.Effect = input.ContentManager.Load<Effect>(ResolvePath(input.AssetName, part.m_effectName)).Clone();
                    // The texture is loaded only when the effect exposes a DiffuseMap parameter to
                    // receive it.
                    if (part.Effect != null && part.m_textureName.Length > 0 && part.Effect.Parameters["DiffuseMap"] != null)
                        part.Effect.Parameters["DiffuseMap"].SetValue(input.ContentManager.Load<Texture2D>(ResolvePath(input.AssetName, part.m_textureName)));
                }
            }
            return model;
        }

        /// <summary>
        /// Resolves a path against the folder of the current asset: the asset's own name is
        /// dropped, ".." removes a folder and "." is ignored. For example, asset "Models/Ship" with
        /// "../Effects/Skin" goes [Models] → [] → "Effects/Skin".
        /// </summary>
        static string ResolvePath(string assetName, string relativePath)
        {
            List<string> parts = new List<string>(assetName.Replace('\\', '/').Split('/'));
            parts.RemoveAt(parts.Count - 1);
            foreach (string p in relativePath.Replace('\\', '/').Split('/'))
            {
                if (p == "..")
                    parts.RemoveAt(parts.Count - 1);
                else if (p != ".")
                    parts.Add(p);
            }
            return string.Join("/", parts);
        }

        /// <summary>
        /// Reads a stream written by SaveToFile. Unlike Read, it creates no buffers and loads no
        /// effects, so its parts do not draw.
        /// </summary>
        public static AdvancedModel LoadFromFile(BinaryReader reader)
        {
            return Load(reader);
        }

        static AdvancedModel Load(BinaryReader reader)
        {
            AdvancedModel model = new AdvancedModel();
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                AdvancedModelBone bone = new AdvancedModelBone();
                // A bone's Index is its position in the stream. Parent is kept as written, -1 for
                // the root.
                bone.Index = i;
                bone.Name = reader.ReadString();
                bone.Parent = reader.ReadInt32();
                bone.Transform = ReadMatrix(reader);
                model.Bones.Add(bone);
            }

            count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                AnimationClip clip = AnimationClip.Load(reader);
                // Dictionary.Add throws if two clips share a name.
                model.Animations.Add(clip.Name, clip);
            }

            count = reader.ReadInt32();
            // SkinInfoCollections pairs with Meshes by index, and SaveToFile relies on that
            // pairing.
            model.SkinInfoCollections = new SkinInfoCollection[count];
            for (int i = 0; i < count; i++)
            {
                AdvancedModelMesh mesh = new AdvancedModelMesh();
                mesh.Name = reader.ReadString();
                model.SkinInfoCollections[i] = new SkinInfoCollection();
                int skinCount = reader.ReadInt32();
                for (int j = 0; j < skinCount; j++)
                    model.SkinInfoCollections[i].Add(new SkinInfo { BoneIndex = reader.ReadInt32(), InverseBindPose = ReadMatrix(reader) });
                int partCount = reader.ReadInt32();
                for (int j = 0; j < partCount; j++)
                    mesh.MeshParts.Add(AdvancedModelMeshPart.Load(reader));
                // This must run after all parts are loaded, because it concatenates their
                // positions and shifts their triangle indices.
                mesh.BuildMeshData();
                model.Meshes.Add(mesh);
            }
            return model;
        }

        /// <summary>
        /// Mirrors Load field for field. Clip order follows the Animations dictionary's
        /// enumeration. Effect and texture names are written unchanged, so they stay relative to
        /// the asset they were first loaded from.
        /// </summary>
        public void SaveToFile(BinaryWriter writer)
        {
            writer.Write(Bones.Count);
            foreach (AdvancedModelBone bone in Bones)
            {
                writer.Write(bone.Name);
                writer.Write(bone.Parent);
                WriteMatrix(writer, bone.Transform);
            }

            writer.Write(Animations.Count);
            foreach (AnimationClip clip in Animations.Values)
                clip.Save(writer);

            writer.Write(Meshes.Count);
            for (int i = 0; i < Meshes.Count; i++)
            {
                writer.Write(Meshes[i].Name);
                writer.Write(SkinInfoCollections[i].Count);
                foreach (SkinInfo skin in SkinInfoCollections[i])
                {
                    writer.Write(skin.BoneIndex);
                    WriteMatrix(writer, skin.InverseBindPose);
                }
                writer.Write(Meshes[i].MeshParts.Count);
                foreach (AdvancedModelMeshPart part in Meshes[i].MeshParts)
                    part.Save(writer);
            }
        }

        internal static Vector3 ReadVector3(BinaryReader reader)
        {
            return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }

        internal static void WriteVector3(BinaryWriter writer, Vector3 v)
        {
            writer.Write(v.X);
            writer.Write(v.Y);
            writer.Write(v.Z);
        }

        // Row by row, M11 to M44, as ContentWriter.Write(Matrix) stores it.
        internal static Matrix ReadMatrix(BinaryReader reader)
        {
            float[] m = new float[16];
            for (int i = 0; i < 16; i++)
                m[i] = reader.ReadSingle();
            return new Matrix(m[0], m[1], m[2], m[3], m[4], m[5], m[6], m[7], m[8], m[9], m[10], m[11], m[12], m[13], m[14], m[15]);
        }

        internal static void WriteMatrix(BinaryWriter writer, Matrix m)
        {
            // The Matrix indexer runs M11, M12 … M44 row by row, which matches the order
            // ReadMatrix reads.
            for (int i = 0; i < 16; i++)
                writer.Write(m[i]);
        }
    }

    public class AdvancedModelReader : ContentTypeReader<AdvancedModel>
    {
        /// <summary>
        /// existingInstance is ignored, so every read builds a new model.
        /// </summary>
        protected override AdvancedModel Read(ContentReader input, AdvancedModel existingInstance)
        {
            return AdvancedModel.Read(input);
        }
    }
}
