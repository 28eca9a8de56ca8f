using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Graphics;
using Microsoft.Xna.Framework.Content.Pipeline.Processors;

namespace AdvancedModelPipeline
{
    /// <summary>
    /// Processed model: bones (every scene node, parents first), clips and meshes.
    /// </summary>
    public class AdvancedModelContent
    {
        public AdvancedModelBoneContentCollection Bones;
        public AdvancedModelAnimationClipContentCollection Animations;
        public List<AdvancedModelMeshContent> Meshes = new List<AdvancedModelMeshContent>();
    }

    public class AdvancedModelMeshContent
    {
        public string Name;
        // Matrix palette: the bone each entry follows and its inverse bind pose.
        public List<int> SkinBones = new List<int>();
        public List<Matrix> InverseBindPoses = new List<Matrix>();
        public List<AdvancedModelMeshPartContent> Parts = new List<AdvancedModelMeshPartContent>();
    }

    public class AdvancedModelMeshPartContent
    {
        public float Specularity;
        public bool IsEmissive;
        public float SurfaceArea;
        public ExternalReference<CompiledEffectContent> Effect;
        public ExternalReference<TextureContent> Texture;
        // Model-space vertices; BlendIndices packs four palette indices, one per byte.
        public PositionCollection Positions = new PositionCollection();
        public List<Vector3> Normals = new List<Vector3>();
        public List<Vector2> TextureCoordinates = new List<Vector2>();
        public List<uint> BlendIndices = new List<uint>();
        public List<Vector4> BlendWeights = new List<Vector4>();
        public List<ushort> Indices = new List<ushort>();
        // One plane per triangle, its normal facing out of the clockwise front face.
        public List<Plane> TrianglePlanes = new List<Plane>();
        public List<EdgeContent> Edges = new List<EdgeContent>();
    }
}
