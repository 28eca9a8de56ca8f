using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FenmeNia
{
    /// <summary>
    /// Draws screen-space quads (corners in -1..1 clip space) through every pass of an effect's
    /// current technique.
    /// </summary>
    public static class QuadRenderer
    {
        /// <summary>
        /// Shared by both draw methods. DrawScreenAligned overwrites it, so after that the
        /// fullscreen corners exist only in the vertex buffer.
        /// </summary>
        private static VertexPositionTexture[] vertices = new VertexPositionTexture[4];
        private static VertexBuffer fullscreen;

        /// <summary>
        /// Must run before DrawFullscreen, which draws from the buffer made here.
        /// </summary>
        public static void Initialise(GraphicsDevice device)
        {
            SetCorners(-Vector2.One, Vector2.One);
            fullscreen = new VertexBuffer(device, typeof(VertexPositionTexture), 4, BufferUsage.WriteOnly);
            fullscreen.SetData(vertices);
        }

        private static void SetCorners(Vector2 min, Vector2 max)
        {
            // Triangle-strip order is top-left, top-right, bottom-left, bottom-right, making two
            // triangles. Clip-space y points up but texture v points down, so max.Y takes v = 0.
            vertices[0] = new VertexPositionTexture(new Vector3(min.X, max.Y, 0), new Vector2(0, 0));
            vertices[1] = new VertexPositionTexture(new Vector3(max.X, max.Y, 0), new Vector2(1, 0));
            vertices[2] = new VertexPositionTexture(new Vector3(min.X, min.Y, 0), new Vector2(0, 1));
            vertices[3] = new VertexPositionTexture(new Vector3(max.X, min.Y, 0), new Vector2(1, 1));
        }

        public static void DrawFullscreen(GraphicsDevice device, ref Effect effect)
        {
            // Leaves the fullscreen buffer bound on the device.
            device.SetVertexBuffer(fullscreen);
            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                device.DrawPrimitives(PrimitiveType.TriangleStrip, 0, 2);
            }
        }

        public static void DrawScreenAligned(GraphicsDevice device, ref Effect effect, Vector2 min, Vector2 max)
        {
            SetCorners(min, max);
            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                // Draws from the array on every call, so corners that change per call need no
                // vertex buffer.
                device.DrawUserPrimitives(PrimitiveType.TriangleStrip, vertices, 0, 2);
            }
        }
    }
}
