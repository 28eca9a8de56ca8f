/*
 * Holds the runtime geometry for AdvancedModel. ModelVertex defines a 52-byte vertex.
 * AdvancedModelMeshPart reads and writes one part's vertices, triangles and edges, builds GPU
 * buffers on request, and draws with either its own effect or one the caller supplies.
 * AdvancedModelMesh merges its parts' positions and triangles into one collision array with
 * bounds. Parts must be loaded before BuildMeshData runs, and CreateBuffers must run before either
 * draw method renders anything.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;

namespace AdvancedModelSystem
{
    public struct ModelVertex : IVertexType
    {
        public Vector3 Position;
        public Vector3 Normal;
        public Vector2 TextureCoordinate;
        /// <summary>
        /// The four palette slots come packed from the pipeline, with slot 0 in the low byte.
        /// </summary>
        public Byte4 BlendIndices;
        public Vector4 BlendWeights;

        /// <summary>
        /// The offsets follow the field sizes (Vector3 12, Vector2 8, Byte4 4, Vector4 16 bytes),
        /// giving a 52-byte stride in the struct's field order.
        /// </summary>
        public static readonly VertexDeclaration Declaration = new VertexDeclaration(
            new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
            new VertexElement(12, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0),
            new VertexElement(24, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0),
            new VertexElement(32, VertexElementFormat.Byte4, VertexElementUsage.BlendIndices, 0),
            new VertexElement(36, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 0));

        VertexDeclaration IVertexType.VertexDeclaration { get { return Declaration; } }
    }

    public class RawVertexData
    {
        public Vector3[] VertexPositions;
    }

    public class AdvancedModelMesh
    {
        public string Name;
        public List<AdvancedModelMeshPart> MeshParts = new List<AdvancedModelMeshPart>();
        public BoundingSphere BoundingSphere;
        public BoundingBox BoundingBox;
        // All parts' positions in one array, with Triangles indexing into it.
        public RawVertexData RawVertexData = new RawVertexData();
        public Triangle[] Triangles;

        /// <summary>
        /// Merges the parts so that mesh-wide triangles index one position array, with each part's
        /// indices shifted by the number of positions before it. For example, with parts of 100 and
        /// 50 vertices, the second part's triangle (0,1,2) becomes (100,101,102). Offsets are
        /// ushort, so more than 65535 positions in total wrap around.
        /// </summary>
        internal void BuildMeshData()
        {
            List<Vector3> positions = new List<Vector3>();
            List<Triangle> triangles = new List<Triangle>();
            foreach (AdvancedModelMeshPart part in MeshParts)
            {
                ushort offset = (ushort)positions.Count;
                positions.AddRange(part.RawVertexPositions);
                foreach (Triangle t in part.Triangles)
                    triangles.Add(new Triangle((ushort)(t.PointA + offset), (ushort)(t.PointB + offset), (ushort)(t.PointC + offset), t.Normal, t.D));
            }
            RawVertexData.VertexPositions = positions.ToArray();
            Triangles = triangles.ToArray();
            // With no positions, the bounds keep their default zero values.
            if (positions.Count > 0)
            {
                BoundingSphere = BoundingSphere.CreateFromPoints(positions);
                BoundingBox = BoundingBox.CreateFromPoints(positions);
            }
        }
    }

    public class AdvancedModelMeshPart
    {
        public Effect Effect;
        public bool IsEmissive;
        public float Specularity;
        public float SurfaceArea;
        public Vector3[] RawVertexPositions;
        public Triangle[] Triangles;
        public Edge[] Edges;

        /// <summary>
        /// The vertex array is kept after the buffers are created, because Save writes from it.
        /// </summary>
        internal ModelVertex[] m_vertices;
        // Paths of the part's effect and diffuse texture, relative to the model asset ("" for none).
        internal string m_effectName;
        internal string m_textureName;
        /// <summary>
        /// Both buffers stay null until CreateBuffers runs, and for parts with no vertices they
        /// stay null for good. Both draw methods then return without drawing.
        /// </summary>
        VertexBuffer m_vertexBuffer;
        IndexBuffer m_indexBuffer;

        internal static AdvancedModelMeshPart Load(BinaryReader reader)
        {
            AdvancedModelMeshPart part = new AdvancedModelMeshPart();
            part.Specularity = reader.ReadSingle();
            part.IsEmissive = reader.ReadBoolean();
            part.SurfaceArea = reader.ReadSingle();
            part.m_effectName = reader.ReadString();
            part.m_textureName = reader.ReadString();

            part.m_vertices = new ModelVertex[reader.ReadInt32()];
            part.RawVertexPositions = new Vector3[part.m_vertices.Length];
            for (int i = 0; i < part.m_vertices.Length; i++)
            {
                ModelVertex v;
                v.Position = AdvancedModel.ReadVector3(reader);
                v.Normal = AdvancedModel.ReadVector3(reader);
                // C# evaluates arguments left to right, so the two reads fill X and then Y.
                v.TextureCoordinate = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                // The UInt32 becomes PackedValue directly, so each byte lands in its own palette
                // slot unchanged.
                v.BlendIndices = new Byte4 { PackedValue = reader.ReadUInt32() };
                v.BlendWeights = new Vector4(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                part.m_vertices[i] = v;
                part.RawVertexPositions[i] = v.Position;
            }

            part.Triangles = new Triangle[reader.ReadInt32()];
            for (int i = 0; i < part.Triangles.Length; i++)
                part.Triangles[i] = Triangle.LoadFromFile(reader);

            part.Edges = new Edge[reader.ReadInt32()];
            for (int i = 0; i < part.Edges.Length; i++)
                part.Edges[i] = new Edge(reader.ReadUInt16(), reader.ReadUInt16(), reader.ReadUInt16(), reader.ReadUInt16(),
                    AdvancedModel.ReadVector3(reader), reader.ReadSingle());
            return part;
        }

        internal void Save(BinaryWriter writer)
        {
            writer.Write(Specularity);
            writer.Write(IsEmissive);
            writer.Write(SurfaceArea);
            writer.Write(m_effectName);
            writer.Write(m_textureName);

            writer.Write(m_vertices.Length);
            foreach (ModelVertex v in m_vertices)
            {
                AdvancedModel.WriteVector3(writer, v.Position);
                AdvancedModel.WriteVector3(writer, v.Normal);
                writer.Write(v.TextureCoordinate.X);
                writer.Write(v.TextureCoordinate.Y);
                writer.Write(v.BlendIndices.PackedValue);
                writer.Write(v.BlendWeights.X);
                writer.Write(v.BlendWeights.Y);
                writer.Write(v.BlendWeights.Z);
                writer.Write(v.BlendWeights.W);
            }

            writer.Write(Triangles.Length);
            foreach (Triangle t in Triangles)
                t.SaveToFile(writer);

            writer.Write(Edges.Length);
            foreach (Edge e in Edges)
            {
                writer.Write(e.StartIndex);
                writer.Write(e.EndIndex);
                // Triangle indices are narrowed to ushort, matching the UInt16 reads in Load.
                writer.Write((ushort)e.FirstTriangleIndex);
                writer.Write((ushort)e.SecondTriangleIndex);
                AdvancedModel.WriteVector3(writer, e.EdgeVector);
                writer.Write(e.Length);
            }
        }

        internal void CreateBuffers(GraphicsDevice device)
        {
            if (m_vertices.Length == 0)
                return;
            m_vertexBuffer = new VertexBuffer(device, ModelVertex.Declaration, m_vertices.Length, BufferUsage.WriteOnly);
            m_vertexBuffer.SetData(m_vertices);
            // The index buffer is rebuilt from Triangles, with three 16-bit indices per triangle
            // in triangle order.
            ushort[] indices = new ushort[Triangles.Length * 3];
            for (int i = 0; i < Triangles.Length; i++)
            {
                indices[i * 3] = Triangles[i].PointA;
                indices[i * 3 + 1] = Triangles[i].PointB;
                indices[i * 3 + 2] = Triangles[i].PointC;
            }
            m_indexBuffer = new IndexBuffer(device, IndexElementSize.SixteenBits, indices.Length, BufferUsage.WriteOnly);
            m_indexBuffer.SetData(indices);
        }

        void DrawBuffers(GraphicsDevice device)
        {
            device.SetVertexBuffer(m_vertexBuffer);
            device.Indices = m_indexBuffer;
            // Base vertex and start index are zero, and the primitive count is the triangle count.
            device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, Triangles.Length);
        }

        /// <summary>
        /// Draws the part with its own effect, every pass of the current technique.
        /// </summary>
        public void Draw()
        {
            if (m_vertexBuffer == null || Effect == null)
                return;
            foreach (EffectPass pass in Effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                DrawBuffers(m_vertexBuffer.GraphicsDevice);
            }
        }

        /// <summary>
        /// Draws the part with an effect the caller has set up. Applying the caller's pass again (the
        /// pass index in effect.Tag, else the first) commits the parameters set since the last draw
        /// (XNA 3.1's CommitChanges).
        /// </summary>
        public void DrawPresetSinglePass(ref Effect effect)
        {
            if (m_vertexBuffer == null)
                return;
            // Any Tag that is not a boxed int, null included, selects pass 0.
            effect.CurrentTechnique.Passes[effect.Tag is int pass ? pass : 0].Apply();
            DrawBuffers(m_vertexBuffer.GraphicsDevice);
        }
    }
}
