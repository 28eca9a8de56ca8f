using System;
using System.IO;
using System.Collections.Generic;

using Microsoft.Xna.Framework;

using Microsoft.Xna.Framework.Graphics;

using AdvancedModelSystem;

using FenmeNia.Entities.CollisionShapes;

namespace FenmeNia.Entities.GameEntities
{
    /// <summary>
    /// A subset entity of a mesh entity, which is movable inside the level
    /// </summary>
    public class MeshPartEntity : CollidableEntity
    {
        #region Class variables

        /// <summary>
        /// The mesh part which represents this mesh part
        /// </summary>
        AdvancedModelMeshPart m_meshPart;

        /// <summary>
        /// The emmissive colour parameter of the effect connected to this mesh part - Saves lookup
        /// </summary>
        EffectParameter m_emmissiveColorParam;

        /// <summary>
        /// A bounding box aligned to the axis which surrounds this mesh part
        /// </summary>
        CollisionAxisAlignedBox m_boundingAABox;

        /// <summary>
        /// The mesh ID of the mesh which contains this mesh part
        /// </summary>
        ushort m_meshID;

        /// <summary>
        /// The ID of this mesh part
        /// </summary>
        ushort m_meshPartID;

        /// <summary>
        /// The amount of characters standing on this mesh part
        /// </summary>
        byte m_charactersInContact = 0;

        /// <summary>
        /// The diffuse texture of this mesh part (2D orm Diffuse X Tangent- and Bitangent sign)
        /// Note: We cache this for performance
        /// </summary>
        Texture2D m_texture;

        /// <summary>
        /// Indidicates whether this part is currently glowing
        /// </summary>
        bool m_isGlowing = false;

        /// <summary>
        /// Indidicates whether this part is currently pulsing 
        /// </summary>
        bool m_isPulsing = false;

        /// <summary>
        /// Indidicates whether this part should transition to an alpha / transparent state
        /// </summary>
        bool m_isTransparent = false;

        /// <summary>
        /// The colour to fade away - used for fading
        /// </summary>
        Vector4 m_colourToFade = Vector4.Zero;

        /// <summary>
        /// The target colour. Characters can apply colours, and these get instantly blended 
        /// into this target colour, which then fades into the actual colour
        /// </summary>
        Vector4 m_targetColour = Vector4.Zero;

        /// <summary>
        /// The pulse size of glow
        /// </summary>
        float m_glowPulseScale = 0f;

        /// <summary>
        /// The pulse alpha of glow
        /// </summary>
        float m_pulseAlpha = 0f;

        /// <summary>
        /// The alpha value of this mesh part - used by the transparency system
        /// </summary>
        float m_alpha = 1f;

        #endregion


        #region Properties

        /// <summary>
        /// Indicates whether this mesh part should be transferring to the alpha / non-visible state - Useful for obstacles that
        /// the player couldn't see
        /// </summary>
        public bool Transparent
        {
            get { return m_isTransparent; }
            set { m_isTransparent = value; }
        }

        /// <summary>
        /// The bounding box which fits aligned to the axis around this mesh part
        /// </summary>
        public CollisionAxisAlignedBox BoundingAABox
        {
            get { return m_boundingAABox; }
        }

        /// <summary>
        /// The mesh ID which contains this mesh part
        /// </summary>
        public ushort MeshID
        {
            get { return m_meshID; }
        }

        /// <summary>
        /// The mesh part ID of this mesh part object
        /// </summary>
        public ushort MeshPartID
        {
            get { return m_meshPartID; }
        }

        /// <summary>
        /// The surface area of this mesh part, in metres squared, calculated by the modelling program
        /// </summary>
        public float SurfaceArea
        {
            get
            {
                return m_meshPart.SurfaceArea;
            }
        }

        /// <summary>
        /// The amount of characters that are standing on this mesh part
        /// </summary>
        public byte CharactersInContact
        {
            get { return m_charactersInContact; }
            set { m_charactersInContact = value; }
        }

        #endregion


        #region (De-)Constructors

        /// <summary>
        /// Empty constructor, for loading this mesh part from a custom file
        /// </summary>
        public MeshPartEntity()
        {
        }

        /// <summary>
        /// Constructor to use when creating programmatically
        /// </summary>
        /// <param name="meshPart">The mesh part object which represents the actual single mesh part</param>
        /// <param name="meshID">The mesh ID which contains this mesh part</param>
        /// <param name="meshPartID">The ID of this mesh part object</param>
        public MeshPartEntity(AdvancedModelMeshPart meshPart, ushort meshID, ushort meshPartID)
        {
            // The constructor sets the world to identity and builds the collision mesh with an
            // identity transform, so the box and mesh stay in the model's raw vertex space.
            m_meshPart = meshPart;
            m_meshID = meshID;
            m_meshPartID = meshPartID;

            // Explicitly reset so a reused construction path never starts with characters counted
            // or a faded alpha.
            m_charactersInContact = 0;
            m_alpha = 1f;

            // Create bounding box
            m_boundingAABox = new CollisionAxisAlignedBox(BoundingBox.CreateFromPoints(meshPart.RawVertexPositions));

            // Create collision mesh
            CollisionShapes.Add(new CollisionMesh(meshPart.RawVertexPositions, meshPart.Triangles, Matrix.Identity, meshPartID));
            CurrentWorld = Matrix.Identity;
        }
        #endregion


        #region Class methods

        /// <summary>
        /// Draws this mesh part - ugly method which is just used for testing purposes
        /// </summary>
        public override void Draw()
        {
            if (m_emmissiveColorParam == null)
            {
                // The parameter is looked up once and cached; later draws reuse it, so the effect
                // must not be swapped after the first draw.
                m_emmissiveColorParam = m_meshPart.Effect.Parameters["EmissiveColor"];
            }
            // Set the emmissive colour
            m_emmissiveColorParam.SetValue(colour);

            m_meshPart.Draw();
        }

        /// <summary>
        /// Draws this mesh part, using manual batching - this should only be used by 3DObject classes!
        /// Note that a valid effect must already be set!
        /// </summary>
        /// <param name="effect">The effect to use</param>
        public void BatchDrawAmbient(ref Effect effect)
        {
            // Set the texture
            if (m_texture == null)
            {
                // The diffuse texture is fetched from the part's own effect once and cached,
                // because the batch effect passed in does not carry it.
                m_texture = m_meshPart.Effect.Parameters["DiffuseMap"].GetValueTexture2D();
            }
            
            // Set the effect variables
            EffectParameterManager.SetParameter(ref effect, EffectParameterName.EmissiveColor, colour);
            EffectParameterManager.SetParameter(ref effect, EffectParameterName.DiffuseMap, ref m_texture);
            // Ambient batching sends specularity but no alpha; transparent batching sends alpha
            // but no specularity, so each pass relies on the shared effect keeping the other
            // value.
            EffectParameterManager.SetParameter(ref effect, EffectParameterName.SpecularIntensity, m_meshPart.Specularity);
            
            // Draw this mesh part             
            m_meshPart.DrawPresetSinglePass(ref effect);
        }

        /// <summary>
        /// Draws this mesh part, using manual batching - this should only be used by 3DObject classes!
        /// Note that a valid effect must already be set!
        /// </summary>
        /// <param name="effect"></param>
        public void BatchDrawTransparent(ref Effect effect)
        {
            // Set the texture
            if (m_texture == null)
            {
                m_texture = m_meshPart.Effect.Parameters["DiffuseMap"].GetValueTexture2D();
            }

            // Set the effect parameters
            EffectParameterManager.SetParameter(ref effect, EffectParameterName.Alpha, m_alpha);
            EffectParameterManager.SetParameter(ref effect, EffectParameterName.EmissiveColor, colour);
            EffectParameterManager.SetParameter(ref effect, EffectParameterName.DiffuseMap, ref m_texture);
            
            // Draw this mesh part
            m_meshPart.DrawPresetSinglePass(ref effect);
        }

        /// <summary>
        /// Draws the pulse shader around this mesh part
        /// Note that this should be used in conjunction with the batching rendering technique!
        /// </summary>
        /// <param name="effect">The effect to use</param>
        public void DrawPulse(ref Effect effect)
        {
            if (m_isPulsing)
            {
                // Set the effect parameters
                EffectParameterManager.SetParameter(ref effect, EffectParameterName.EmissiveColor, colour);
                EffectParameterManager.SetParameter(ref effect, EffectParameterName.Alpha, m_pulseAlpha);
                // Pulse width grows with the pulse scale; at scale 0.4 the width is 1.0, and the
                // scale never passes 1 before pulsing stops.
                EffectParameterManager.SetParameter(ref effect, EffectParameterName.PulseWidth, m_glowPulseScale * 2.5f);
                
                // Draw the mesh part
                m_meshPart.DrawPresetSinglePass(ref effect);
            }
        }

        /// <summary>
        /// Apply glow (to target colour) to this mesh part
        /// </summary>
        /// <param name="colourToApply"></param>
        public void ApplyGlow(Vector4 colourToApply)
        {
            // Glow is applied only while someone stands here; with zero contacts the call does
            // nothing, which also avoids the division below by zero.
            if (m_charactersInContact > 0)
            {
                if (!m_isGlowing)
                {
                    // Start glow and pulse
                    m_isGlowing = true;
                    m_isPulsing = true;
                }

                // NOT a set method - the characters can add on to the target colour independently - We scale down when more than one character
                // is in contact
                m_targetColour += colourToApply / m_charactersInContact;

                // Only if no-one has applied glow we instantly blend
                // Note that we don't have to recalculate this if the characters are still in contact with this mesh - It won't have changed
                if (m_charactersInContact == 1 && colour == Vector4.Zero)
                {
                    // Snap straight to the target for the first character on a dark part;
                    // otherwise UpdateGlow blends toward it over time.
                    colour = m_targetColour;
                }
            }
        }

        /// <summary>
        /// Set a glow colour for this mesh part, works independent of contact value - Needed for attachments
        /// </summary>
        /// <param name="colourToApply">The colour to set this meshpart to</param>
        public void SetGlowColour(Vector4 colourToApply)
        {
            m_isGlowing = true;
            
            // Set target colour and instantly blend
            m_targetColour = colourToApply;
            // Both target and current colour are set so the change shows at once, without a blend
            // step.
            colour = colourToApply;
        }

        /// <summary>
        /// Fade certain amount
        /// </summary>
        /// <param name="elapsedTime">Time elapsed</param>
        public void Fade(float elapsedTime)
        {
            // We can only fade when we are glowing
            if (m_isGlowing)
            {
                // The fade start colour is captured once per fade; a zero value marks that no fade
                // is in progress.
                if (m_colourToFade == Vector4.Zero)
                {   
                    // New fade sequence started
                    m_colourToFade = colour;
                }

                // Subtracting half the start colour per second makes a full fade last about two
                // seconds, whatever the start brightness.
                colour -= m_colourToFade * elapsedTime * 0.5f;

                // We want to cap off here
                if (colour == Vector4.Zero || colour.X < 0f || colour.Y < 0f || colour.Z < 0f)
                {
                    // Any channel dropping below zero ends the fade; everything is reset so the
                    // next glow starts a fresh sequence.
                    colour = Vector4.Zero;
                    m_colourToFade = Vector4.Zero;
                    m_isGlowing = false;
                }
            }
        }

        /// <summary>
        /// Update the pulsation
        /// </summary>
        /// <param name="elapsedTime">The time elapsed</param>
        public void UpdatePulse(float elapsedTime)
        {
            // Are we pulsing?
            if (m_isPulsing)
            {
                // The scale rises by 2 per second, so alpha goes from 1 to below 0 in about half a
                // second.
                m_glowPulseScale += elapsedTime * 2f;
                m_pulseAlpha = 1f - m_glowPulseScale;

                // Cap off
                if (m_pulseAlpha < 0f)
                {
                    // Only the scale is reset here; the alpha stays negative but is unused until
                    // the next pulse recomputes it.
                    m_isPulsing = false;
                    m_glowPulseScale = 0f;
                }
            }
        }

        /// <summary>
        /// Update the alpha of this mesh part
        /// </summary>
        /// <param name="elapsedTime">Time elapsed</param>
        /// <returns>Whether this part is fully opaque or not</returns>
        public bool UpdateAlpha(float elapsedTime)
        {
            if (m_isTransparent) // We need to transform this mesh to be partially invisible
            {
                // Only transition if we are higher than 0.6, as 0.6 is max transparency
                if (m_alpha > 0.6f)
                {
                    // 20 * 0.06 gives 1.2 alpha per second, so fading from 1 to 0.6 takes about a
                    // third of a second.
                    m_alpha -= 20f * 0.06f * elapsedTime;
                }

                // Cap off
                if (m_alpha < 0.6f)
                {
                    m_alpha = 0.6f;
                }
            }
            else // We need to transform this mesh to be opaque
            {
                m_alpha += 20f * 0.06f * elapsedTime;
                if (m_alpha > 1f)
                {
                    m_alpha = 1f;
                }
            }
            
            // Transparency must be requested again every frame; without a fresh request the part
            // drifts back to opaque.
            m_isTransparent = false; // Reset variable

            // Exact equality is reliable here because the clamp above writes the literal 1.
            return m_alpha == 1f;
        }

        /// <summary>
        /// The update method which updates glow and pulse
        /// </summary>
        /// <param name="elapsedTime">The time elapsed</param>
        public void UpdateGlow(float elapsedTime)
        {
            // The pulse advances even when the glow has ended, so a pulse started by ApplyGlow
            // always finishes.
            UpdatePulse(elapsedTime);
            
            // Are skin glowing?
            if (m_isGlowing)
            {
                // Do we have a character still in contact with this mesh part? Otherwise we fade on over time
                if (m_charactersInContact > 0)
                {
                    // Blend colour over time
                    colour = Vector4.Lerp(colour, m_targetColour, elapsedTime);
                    // The target is cleared after each blend because ApplyGlow adds to it every
                    // frame; without this it would grow without bound.
                    m_targetColour = Vector4.Zero;
                }
                else
                {
                    // Same fade logic as Fade, run when no character remains in contact.
                    if (m_colourToFade == Vector4.Zero)
                    {
                        // New fade sequence started
                        m_colourToFade = colour;
                    }

                    colour -= m_colourToFade * elapsedTime * 0.5f;

                    // We want to cap off here
                    if (colour == Vector4.Zero || colour.X < 0f || colour.Y < 0f || colour.Z < 0f)
                    {
                        colour = Vector4.Zero;
                        m_colourToFade = Vector4.Zero;
                        m_isGlowing = false;
                    }
                }
            }
        }

        /// <summary>
        /// Saves this mesh part to a file
        /// </summary>
        /// <param name="writer">The binary writer, writing to the correct file</param>
        public void SaveToFile(BinaryWriter writer)
        {
            // Only the first collision shape is written, matching LoadFromFile which reads exactly
            // one mesh.
            Console.WriteLine("Mesh: " + m_meshID + "  MeshPart: " + m_meshPartID);

            // Save first the mesh and mesh part IDs
            writer.Write(m_meshID);
            writer.Write(m_meshPartID);

            // Save the bounding volumes
            m_boundingAABox.SaveToFile(writer);

            // Save all collision shapes
            collisionShapes[0].SaveToFile(writer);
        }

        /// <summary>
        /// Reads all data of this mesh part from a file
        /// </summary>
        /// <param name="reader">The binary reader, reading from the correct file</param>
        public static MeshPartEntity LoadFromFile(BinaryReader reader)
        {
            // We are static to not recreate the object - not very nice way of coding...
            MeshPartEntity meshPart = new MeshPartEntity();

            // Read all mesh data
            meshPart.m_meshID = reader.ReadUInt16();
            meshPart.m_meshPartID = reader.ReadUInt16();

            // Read bounding volumes

            meshPart.m_boundingAABox = CollisionAxisAlignedBox.LoadFromFile(reader);

            // A part loaded from a file has no model mesh part attached, so Draw and the batch
            // methods cannot be used on it as is.
            meshPart.collisionShapes = new List<CollisionShape>();
            // Read collision shape
            meshPart.collisionShapes.Add(CollisionMesh.LoadFromFile(reader));

            return meshPart;
        }

        /// <summary>
        /// Explicitly unloads this mesh part - good practice
        /// </summary>
        public void Unload()
        {
            // This shouldn't be necessary...
            m_meshPart = null;
            m_boundingAABox = null;
            // The disposed texture came from the model's effect, so other users of that effect
            // lose it too.
            if (m_texture != null) { m_texture.Dispose(); }

            // Dispose collision data
            outerCollisionSphere = null;
            // Unload assumes at least one collision shape exists and must be called at most once,
            // since the list is nulled afterwards.
            collisionShapes[0].Unload();
            collisionShapes[0] = null;
            collisionShapes = null;
        }
        #endregion
    }
}
