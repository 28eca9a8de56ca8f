#region Using Statements
using System.Collections.Generic;
using System.IO;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using FenmeNia.Entities.CollisionShapes;
using AdvancedModelSystem;
#endregion

namespace FenmeNia.Entities.GameEntities
{
    public class MeshEntity : CollidableEntity
    {
        #region Field Declarations
        /// <summary>
        /// A model that holds mesh information necessary for the model and its animations.
        /// </summary>
        private AdvancedModelMesh mesh;

        /// <summary>
        /// A bounding box of the model
        /// </summary>
        private CollisionAxisAlignedBox boundingAABox;

        /// <summary>
        /// The ID of the mesh corresponding to the index at which it is stored in Media.Meshes
        /// </summary>
        private ushort meshID;
       
        /// <summary>
        /// Textures associated with this mesh
        /// </summary>
        private Texture2D[] textures;

        /// <summary>
        /// Whether the mesh should glow or not
        /// </summary>
        private bool glow;
        /// <summary>
        /// Whether the Pulse needs to be drawn
        /// </summary>
        private bool pulse;
        /// <summary>
        /// Color of the glow
        /// </summary>
        private Vector4 glowColor;
        /// <summary>
        /// Size of the glow pulse
        /// </summary>
        private float glowPulseScale;
        /// <summary>
        /// Alpha for the pulse
        /// </summary>
        private float pulseAlpha;
        /// <summary>
        /// Alpha for the mesh entity
        /// </summary>
        private float alpha;
        #endregion

        #region Properties
        /// <summary>
        /// Set whether or not the MeshEntity glows
        /// </summary>
        public bool Glow
        {
            get { return glow; }
            set { glow = value; }
        }
        /// <summary>
        /// Set whether or not the MeshEntity pulses
        /// </summary>
        public bool Pulse
        {
            get { return pulse; }
            set { pulse = value; }
        }
        /// <summary>
        /// Set the glow colour of the MeshEntity
        /// </summary>
        public Vector4 GlowColor
        {
            get { return glowColor; }
            set { glowColor = value; }
        }
        /// <summary>
        /// Set how strong the pulse effect is
        /// </summary>
        public float GlowPulseScale
        {
            get { return glowPulseScale; }
            set { glowPulseScale = value; }
        }

        /// <summary>
        /// The bounding box of the model for collisions
        /// </summary>
        public CollisionAxisAlignedBox BoundingBox
        {
            get { return boundingAABox; }
        }

        /// <summary>
        /// The mesh of the model
        /// </summary>
        public AdvancedModelMesh Mesh
        {
            get { return mesh; }
        }

        /// <summary>
        /// The index of the mesh the entity holds in the Media.Meshes list
        /// </summary>
        public int MeshID
        {
            get { return meshID; }
        }
        #endregion

        #region Constructors
        public MeshEntity()
            :base()
        {
        }
        public MeshEntity(AdvancedModelMesh mesh, ushort meshID)
        {
            this.mesh = mesh;
            this.meshID = meshID;
            alpha = 1f;

            Vector3 centre = mesh.BoundingSphere.Center;
            Matrix at = Matrix.CreateTranslation(centre);

            boundingAABox = new CollisionAxisAlignedBox(mesh.BoundingBox);

            // The sphere sits at the bounding sphere's centre with its radius grown by 10%, so a
            // radius of 2 becomes 2.2.
            this.OuterCollisionSphere = new CollisionSphere(
                mesh.BoundingSphere.Radius * 1.1f, at);
            // Offsets the sphere from the mesh centre, and makes it bigger
            // to account for innacurate collision spheres.
            this.OuterCollisionSphere.Offset = centre;
            // The collision mesh is always at index 0. SaveToFile and Unload only touch
            // collisionShapes[0].
            this.collisionShapes.Add(new CollisionMesh(
                mesh.RawVertexData.VertexPositions,
                mesh.Triangles, Matrix.Identity, meshID));

            this.CurrentWorld = Matrix.Identity;
            // Each mesh constructor allocates textures. BatchDrawAmbient indexes this array once
            // per mesh part.
            this.textures = new Texture2D[mesh.MeshParts.Count];
        }

        public MeshEntity(AdvancedModelMesh mesh,
            List<CollisionShape> collision, CollisionSphere outerCollision)
            : base(collision, outerCollision)
        {
            this.mesh = mesh;
            this.CurrentWorld = Matrix.Identity;
            this.textures = new Texture2D[mesh.MeshParts.Count];
        }
        #endregion

        public void BatchDrawAmbient(ref Effect effect)
        {
            effect.Parameters["World"].SetValue(currentWorld);

            // A glowing mesh gets 80% of its glow colour as ambient light. A non-glowing mesh gets
            // none.
            if (glow)
                EffectParameterManager
                    .SetParameter(ref effect, EffectParameterName.AmbientColor, glowColor * 0.8f);
            else
                EffectParameterManager.SetParameter(ref effect,
                    EffectParameterName.AmbientColor, Vector4.Zero);

            // Specifically only draw parts with the effect attached
            int i = 0;
            foreach (AdvancedModelMeshPart part in mesh.MeshParts)
            {
                // The texture is cached from the part's own DiffuseMap on first draw. i must stay
                // in step with the order of MeshParts.
                if (textures[i] == null)
                    textures[i] = part.Effect.Parameters["DiffuseMap"].GetValueTexture2D();
                
                EffectParameterManager.SetParameter(ref effect,
                        EffectParameterName.Texture, ref textures[i]);

                part.DrawPresetSinglePass(ref effect);
                i++;
            }
        }

        public void DrawPulse(ref Effect effect)
        {
            effect.Parameters["World"].SetValue(currentWorld);
            
                // The values come from UpdatePulse. Ambient power is (glowPulseScale - 1) * 5, so
                // a scale of 1.2 gives 1.0.
                EffectParameterManager
                    .SetParameter(ref effect, EffectParameterName.AmbientColor, glowColor);
                // Pulse fades out as it gets bigger
                EffectParameterManager
                    .SetParameter(ref effect, EffectParameterName.Alpha, pulseAlpha);
                // Pulse gets bigger as it pulses.
                EffectParameterManager
                    .SetParameter(ref effect, EffectParameterName.AmbientPower, (glowPulseScale - 1.0f) * 5);

            // Specifically only draw parts with the effect attached
            foreach (AdvancedModelMeshPart part in mesh.MeshParts)
            {
                part.DrawPresetSinglePass(ref effect);
            }
        }

        public void UpdatePulse()
        {
            // Each call adds 0.04 to the scale and sets alpha to 2 minus the scale. Starting at 1,
            // the alpha drops below zero after about 26 calls. Only the pulse flag is cleared
            // afterwards, so the scale has to be reset before the next pulse.
            glowPulseScale = glowPulseScale + 0.04f;
            pulseAlpha = 2f - glowPulseScale;
            if (pulseAlpha < 0)
                pulse = false;
        }

        public bool IncrementAlpha(float elapsedTime)
        {
            // The rate is time-based at 0.6 per second, so fading in from 0 takes about 1.7 s.
            // Alpha is not clamped and can pass 1.
            alpha += 0.6f * elapsedTime;
            return alpha >= 1f;
        }

        public void DecrementAlpha()
        {
            // The step is a fixed 0.01 per call, not per second, and fading stops once alpha is at
            // or below 0.6.
            if(alpha > 0.6f)
                alpha -= 0.01f;
        }

        /// <summary>
        /// The write order must match LoadFromFile: bounding box, outer sphere, then collision
        /// mesh.
        /// </summary>
        public void SaveToFile(BinaryWriter writer)
        {
            boundingAABox.SaveToFile(writer);
            OuterCollisionSphere.SaveToFile(writer);
            collisionShapes[0].SaveToFile(writer);
        }
        public static MeshEntity LoadFromFile(BinaryReader reader)
        {
            MeshEntity entity = new MeshEntity();
            entity.boundingAABox = CollisionAxisAlignedBox.LoadFromFile(reader);
            entity.OuterCollisionSphere = CollisionSphere.LoadFromFile(reader);
            // The sphere's world matrix is rebuilt from the saved offset alone, matching the
            // translation the constructor sets.
            entity.OuterCollisionSphere.CurrentWorld
                = Matrix.CreateTranslation(entity.OuterCollisionSphere.Offset);
            // Both simulation states start equal to actualState.
            entity.simulationState = entity.actualState;
            entity.previousSimulationState = entity.actualState;
            // Only collision data is restored. The loaded entity has no mesh, textures or mesh ID.
            entity.collisionShapes = new List<CollisionShape>();
            entity.collisionShapes.Add(CollisionMesh.LoadFromFile(reader));

            return entity;
        }
        public void Unload()
        {
            mesh = null;
            boundingAABox = null;
            
            if (textures != null)
            {
                for (int i = 0; i < textures.Length; i++)
                {
                    if (textures[i] != null)
                    {
                        textures[i] = null;
                    }
                }
            }

            // After Unload the entity cannot be used again, and a second call throws when it
            // reaches collisionShapes[0].
            outerCollisionSphere = null;

            collisionShapes[0].Unload();
            collisionShapes = null;
        }
    }
}
