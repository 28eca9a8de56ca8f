using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;

namespace FenmeNia.Graphics.Particles
{

    public struct ParticleVertex
    {
        /// <summary>
        /// SizeInBytes must match the layout below: Position 12 + Velocity 12 + Color 4 + Time 4 +
        /// Corner 4 = 36 bytes. Each particle is four vertices, one per quad corner.
        /// </summary>
        public const int SizeInBytes = 36;

        public Vector3 Position;
        public Vector3 Velocity;
        public Color Random;
        public float Time;
        public Short2 Corner;

        /// <summary>
        /// The offsets must follow the field order. Velocity is passed in the Normal slot and Time
        /// in a texture coordinate slot, Corner (-1 or 1 on each axis) in a second one.
        /// </summary>
        public static readonly VertexElement[] VertexElements =
        {
            new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
            new VertexElement(12, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0),
            new VertexElement(24, VertexElementFormat.Color, VertexElementUsage.Color, 0),
            new VertexElement(28, VertexElementFormat.Single, VertexElementUsage.TextureCoordinate, 0),
            new VertexElement(32, VertexElementFormat.Short2, VertexElementUsage.TextureCoordinate, 1)
        };
    }
}
