/*
 * Represents a sphere collision shape whose stored radius is multiplied by the base shape's scale.
 * A sphere can grow a bounding box to hold it, be drawn for display, and be written to or read
 * from a binary stream. GenerateVertices must run once with a device before Draw shows anything.
 * It builds one unit sphere in static buffers that every instance draws, scaled to its own Radius
 * and moved to actualState's position. SaveToFile writes the unscaled radius and then the offset,
 * and LoadFromFile reads them back in that order.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using FenmeNia.IO;

namespace FenmeNia.Entities.CollisionShapes
{
    /// <summary>
    /// Sphere shape; Radius is the original radius times the shape's scale.
    /// </summary>
    public class CollisionSphere : CollisionShape
    {
        /// <summary>
        /// Unscaled radius; Radius, RadiusSquared and the drawn size all multiply it by
        /// m_scaleValue from the base shape.
        /// </summary>
        private float radius;

        // One unit sphere mesh, shared by every sphere that is drawn.
        private static VertexBuffer vertices;
        private static IndexBuffer indices;
        private static int numVertices, numTriangles;

        public float Radius { get { return radius * m_scaleValue; } }
        public float RadiusSquared { get { return Radius * Radius; } }
        public float OriginalRadius { get { return radius; } }

        public CollisionSphere(float radius, Matrix world)
            : base(CollisionShapeType.Sphere, world)
        {
            this.radius = radius;
        }

        /// <summary>
        /// Grows the box to hold this sphere placed at position.
        /// </summary>
        public void AddToBoundingBox(ref CollisionAxisAlignedBox box, Vector3 position)
        {
            // The sphere's box reaches Radius out from position on every axis. Min and Max only
            // widen, so the box must start empty or already hold earlier shapes.
            Vector3 extent = new Vector3(Radius);
            box.Min = Vector3.Min(box.Min, position - extent);
            box.Max = Vector3.Max(box.Max, position + extent);
        }

        /// <summary>
        /// Builds the shared unit sphere with the given number of rings and segments.
        /// </summary>
        public static void GenerateVertices(int tessellation, GraphicsDevice device)
        {
            // The grid has (t+1)² vertices because the first and last segment of each ring meet at
            // the seam but need different texture coordinates; t = 2 gives 9.
            VertexPositionNormalTexture[] v = new VertexPositionNormalTexture[(tessellation + 1) * (tessellation + 1)];
            for (int ring = 0; ring <= tessellation; ring++)
            {
                // Latitude runs from 0 at the +Y pole to π at the -Y pole, so Y is cos(latitude).
                float latitude = MathHelper.Pi * ring / tessellation;
                for (int segment = 0; segment <= tessellation; segment++)
                {
                    float longitude = MathHelper.TwoPi * segment / tessellation;
                    // On a unit sphere the normal is also the position, so it fills both slots of
                    // the vertex.
                    Vector3 normal = new Vector3((float)(Math.Sin(latitude) * Math.Cos(longitude)), (float)Math.Cos(latitude), (float)(Math.Sin(latitude) * Math.Sin(longitude)));
                    v[ring * (tessellation + 1) + segment] = new VertexPositionNormalTexture(normal, normal, new Vector2((float)segment / tessellation, (float)ring / tessellation));
                }
            }
            // Each ring-segment cell is a quad made of two triangles, so it takes 6 indices; t = 2
            // gives 24 indices and 8 triangles.
            int[] index = new int[tessellation * tessellation * 6];
            int n = 0;
            for (int ring = 0; ring < tessellation; ring++)
            {
                for (int segment = 0; segment < tessellation; segment++)
                {
                    // a is a cell's corner on this ring and b the same corner one ring further,
                    // since a ring holds t + 1 vertices.
                    int a = ring * (tessellation + 1) + segment, b = a + tessellation + 1;
                    index[n++] = a; index[n++] = a + 1; index[n++] = b;
                    index[n++] = a + 1; index[n++] = b + 1; index[n++] = b;
                }
            }
            // The buffers are static, so calling this again replaces the sphere every instance
            // draws.
            vertices = new VertexBuffer(device, typeof(VertexPositionNormalTexture), v.Length, BufferUsage.WriteOnly);
            vertices.SetData(v);
            indices = new IndexBuffer(device, IndexElementSize.ThirtyTwoBits, index.Length, BufferUsage.WriteOnly);
            indices.SetData(index);
            numVertices = v.Length;
            numTriangles = index.Length / 3;
        }

        /// <summary>
        /// Draws the shared sphere at actualState's position with this radius; nothing before
        /// GenerateVertices has run.
        /// </summary>
        public override void Draw(ref GraphicsDevice device, ref Effect effect, Vector4 color)
        {
            if (vertices == null)
                return;
            // The unit sphere is scaled by Radius and then translated, so the scale does not move
            // the centre.
            effect.Parameters["World"].SetValue(Matrix.CreateScale(Radius) * Matrix.CreateTranslation(actualState.Position));
            EffectParameterManager.SetParameter(ref effect, EffectParameterName.Color, color);
            DrawIndexedTriangleList(device, ref effect, vertices, indices, numVertices, numTriangles);
        }

        public override void SaveToFile(BinaryWriter writer)
        {
            // Only the unscaled radius and offset are written; the world matrix and scale are not,
            // so a loaded sphere starts at identity and unscaled.
            writer.Write(radius);
            FileIO.WriteVector3(writer, offset);
        }

        public static CollisionSphere LoadFromFile(BinaryReader reader)
        {
            // Reads the fields in the order SaveToFile writes them: radius first, then offset.
            CollisionSphere sphere = new CollisionSphere(reader.ReadSingle(), Matrix.Identity);
            sphere.offset = FileIO.ReadVector3(reader);
            return sphere;
        }
    }
}
