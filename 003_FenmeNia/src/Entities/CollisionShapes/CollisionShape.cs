/*
 * Base for collision volumes: an Entity that also carries a shape type and a local offset, plus
 * helpers that draw indexed triangle lists. The offset is stored unscaled and is scaled by the
 * entity's current scale when read. Drawing, saving and unloading are virtual and do nothing here,
 * while the protected helpers bind buffers, apply the effect's first pass and issue one indexed
 * draw.
 */
#region Using Statements
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using AdvancedModelSystem;
using System.IO;
#endregion

namespace FenmeNia.Entities.CollisionShapes
{
    public class CollisionShape : Entity
    {
        #region Variables
        protected CollisionShapeType type;
        public CollisionShapeType Type
        {
            get { return type; }
        }

        protected static VertexDeclaration vertexDeclaration;
        #endregion

        #region Read Write - Accessors
        protected Vector3 offset = Vector3.Zero;
        public Vector3 Offset
        {
            // Scaled on read so the offset follows the entity's size: with offset (1,0,0) and
            // scale 2 this returns (2,0,0), while the setter stores the raw value.
            get { return offset * m_scaleValue; }
            set { offset = value; }
        }
        #endregion
        #region Constructors

        public CollisionShape(CollisionShapeType type, Matrix world, Vector3 offset)
            : base(world)
        {
            this.type = type;

            this.offset = offset;
            world.Translation += offset;
        }
        
        public CollisionShape(CollisionShapeType type, Matrix world)
            : base(world)
        {
            this.type = type;

            this.offset = Vector3.Zero;
        }
        
        /// <summary>
        /// Uses Entity's parameterless constructor, so the world starts as identity with scale 1.
        /// </summary>
        public CollisionShape(CollisionShapeType type)
        {
            this.type = type;
           
            this.offset = Vector3.Zero;
        }
        
        #endregion

        #region Methods
        public virtual void Draw(ref GraphicsDevice device, ref Effect effect, Vector4 color)
        {

        }
        protected void DrawIndexedTriangleList(ref GraphicsDevice device, ref Effect effect, ref VertexBuffer vertices, ref IndexBuffer indices, Vector4 color, int numVertices, int numTriangles)
        {
            // World and colour are set before Apply so this pass picks them up; the world used is
            // currentWorld as last built.
            effect.Parameters["World"].SetValue(currentWorld);
            EffectParameterManager.SetParameter(ref effect, EffectParameterName.Color, color);
            effect.CurrentTechnique.Passes[0].Apply();

            // Vertex buffers must hold VertexPositionNormalTexture vertices.
            device.SetVertexBuffer(vertices);
            device.Indices = indices;
            // Draws from the start of the index buffer with no base-vertex offset, reading 3 *
            // numTriangles indices.
            device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, numVertices, 0, numTriangles);
        }

        /// <summary>
        /// Sets no world or colour, so the effect draws with whatever parameters it already holds.
        /// </summary>
        protected static void DrawIndexedTriangleList(GraphicsDevice device, ref Effect effect, VertexBuffer vertices, IndexBuffer indices, int numVertices, int numTriangles)
        {
            device.SetVertexBuffer(vertices);
            device.Indices = indices;
            effect.CurrentTechnique.Passes[0].Apply();
            device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, numVertices, 0, numTriangles);
        }

        public static void SetVertexDeclaration(GraphicsDevice device)
        {
            // The device argument is not read; the declaration goes into a static field shared by
            // every CollisionShape.
            vertexDeclaration = VertexPositionNormalTexture.VertexDeclaration;
        }
        public virtual void SaveToFile(BinaryWriter writer)
        {
           
        }
        public virtual void Unload()
        {
            
        }
        #endregion
    }
}
