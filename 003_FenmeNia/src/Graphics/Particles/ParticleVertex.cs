using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FenmeNia.Graphics.Particles
{

    public struct ParticleVertex
    {
        /// <summary>
        /// SizeInBytes must match the layout below: Position 12 + Velocity 12 + Color 4 + Time 4 =
        /// 32 bytes.
        /// </summary>
        public const int SizeInBytes = 32;

        public Vector3 Position;
        public Vector3 Velocity;
        public Color Random;
        public float Time;

        /// <summary>
        /// The offsets must follow the field order. Velocity is passed in the Normal slot and Time
        /// in a texture coordinate slot.
        /// </summary>
        public static readonly VertexElement[] VertexElements =
        {
            new VertexElement(0, 0, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.Position, 0),
            new VertexElement(0, 12, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.Normal, 0),
            new VertexElement(0, 24, VertexElementFormat.Color, VertexElementMethod.Default, VertexElementUsage.Color, 0),
            new VertexElement(0, 28, VertexElementFormat.Single, VertexElementMethod.Default, VertexElementUsage.TextureCoordinate, 0)
        };
    }
}
