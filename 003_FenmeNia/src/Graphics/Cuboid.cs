/*
 * Builds and draws a unit cube centred on offset as a single triangle strip of 14 vertices. The
 * vertices are held in a static buffer shared by all callers. GenerateVertices must run with a
 * device before Draw does anything, and each later call replaces the buffer. Draw sets the
 * effect's World parameter, applies its first pass and draws the strip as 12 triangles.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace FenmeNia.Graphics
{
    public class Cuboid
    {
        public static void GenerateVertices(GraphicsDevice device, Vector3 offset)
        {
            VertexPositionNormalTexture[] vertices = new VertexPositionNormalTexture[14];

            // The elements are structs, so this only resets them. The texture coordinates are left
            // at their default of zero.
            for (int o = 0; o < vertices.Length; o++)
                vertices[o] = new VertexPositionNormalTexture();

            // The order follows the strip, so corners repeat: 5 and 7 are the same points as 1 and
            // 0, and 11, 12 and 13 repeat 4, 8 and 6.
            vertices[0].Position = new Vector3(-0.5f, 0.5f, -0.5f) + offset;       // Top left             
            // Each normal points from the origin toward the vertex after offset is added, so
            // normals point out from the corners only when offset is zero. For example, with a
            // zero offset the first vertex gets about (-0.577, 0.577, -0.577); with offset (1,0,0)
            // its position becomes (0.5, 0.5, -0.5) and the normal follows that.
            vertices[0].Normal = Vector3.Normalize(vertices[0].Position);
            vertices[1].Position = new Vector3(0.5f, 0.5f, -0.5f) + offset;        // Top right
            vertices[1].Normal = Vector3.Normalize(vertices[1].Position);
            vertices[2].Position = new Vector3(-0.5f, 0.5f, 0.5f) + offset;        // Back left
            vertices[2].Normal = Vector3.Normalize(vertices[2].Position);
            vertices[3].Position = new Vector3(0.5f, 0.5f, 0.5f) + offset;         // Top back right
            vertices[3].Normal = Vector3.Normalize(vertices[3].Position);
            vertices[4].Position = new Vector3(0.5f, -0.5f, 0.5f) + offset;        // Bottom back right
            vertices[4].Normal = Vector3.Normalize(vertices[4].Position);
            vertices[5].Position = new Vector3(0.5f, 0.5f, -0.5f) + offset;        // top right
            vertices[5].Normal = Vector3.Normalize(vertices[5].Position);
            vertices[6].Position = new Vector3(0.5f, -0.5f, -0.5f) + offset;       // Bottom right
            vertices[6].Normal = Vector3.Normalize(vertices[6].Position);
            vertices[7].Position = new Vector3(-0.5f, 0.5f, -0.5f) + offset;       // top left
            vertices[7].Normal = Vector3.Normalize(vertices[7].Position);
            vertices[8].Position = new Vector3(-0.5f, -0.5f, -0.5f) + offset;      // Bottom left
            vertices[8].Normal = Vector3.Normalize(vertices[8].Position);
            vertices[9].Position = new Vector3(-0.5f, 0.5f, 0.5f) + offset;       // top back down left
            vertices[9].Normal = Vector3.Normalize(vertices[9].Position);
            vertices[10].Position = new Vector3(-0.5f, -0.5f, 0.5f) + offset;      // Bottom back down left
            vertices[10].Normal = Vector3.Normalize(vertices[10].Position);
            vertices[11].Position = new Vector3(0.5f, -0.5f, 0.5f) + offset;       // Bottom back right
            vertices[11].Normal = Vector3.Normalize(vertices[11].Position);
            vertices[12].Position = new Vector3(-0.5f, -0.5f, -0.5f) + offset;     // Bottom left 
            vertices[12].Normal = Vector3.Normalize(vertices[12].Position);
            vertices[13].Position = new Vector3(0.5f, -0.5f, -0.5f) + offset;      // Bottom right
            vertices[13].Normal = Vector3.Normalize(vertices[13].Position);

            // WriteOnly fits this buffer, which is filled once with SetData and only read by the
            // device afterwards.
            m_vBuffer = new VertexBuffer(device, typeof(VertexPositionNormalTexture), vertices.Length, BufferUsage.WriteOnly);

            m_vBuffer.SetData(vertices);


            m_vertexDeclaration = VertexPositionNormalTexture.VertexDeclaration;
        }
        public static void Draw(GraphicsDevice device, ref Effect effect, Matrix world)
        {
            // Draw does nothing until GenerateVertices has created the buffer.
            if (m_vBuffer != null)
            {
                // Draw model.
                effect.Parameters["World"].SetValue(world);
                effect.CurrentTechnique.Passes[0].Apply();

                device.SetVertexBuffer(m_vBuffer);
                // A strip of n vertices gives n - 2 triangles, so 14 vertices give 12.
                device.DrawPrimitives(PrimitiveType.TriangleStrip, 0, 12);
            }
        }
        private static VertexBuffer m_vBuffer;
        private static VertexDeclaration m_vertexDeclaration;
    }
}
