#region Using Statements


using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

using AdvancedModelSystem;

#endregion

namespace FenmeNia.Entities.GameEntities
{
    /// <summary>
    /// Complex parts of AI that can be attached to limbs.
    /// </summary>
    public class Attachable : Entity
    {
        #region Declarations

        // The name of parent bone
        private string m_parentBone;

        // The model to draw.
		private AdvancedModel m_model;

        // Cached textures.
        Texture2D[] textures;

        /// <summary>
        /// The name of the bone this entity attaches to; it can be reassigned after construction.
        /// </summary>
        public string ParentBone
        {
            get { return m_parentBone; }
            set { m_parentBone = value; }
        }

        #endregion

        #region Constructors


        /// <summary>
        /// One texture slot is kept per mesh part across all meshes, filled lazily on the first
        /// batched draw.
        /// </summary>
        public Attachable(AdvancedModel model, string parentBone)
        {
            m_parentBone = parentBone;
            m_model = model;

            // Fill array with null pointers for textures.
            int nbParts = 0;
            // The total part count sizes the texture cache.
            foreach (AdvancedModelMesh mesh in model.Meshes)
            {
                foreach (AdvancedModelMeshPart part in mesh.MeshParts)
                {
                    ++nbParts;
                }
            }

            textures = new Texture2D[nbParts];
        }

        #endregion

        #region Unloading Methods

        // Unload the weapon.
		public void Unload()
        {
            // Unload the weapon model and set it to null.
            // The model has no unloading methods for Content Pipeline.
            m_model = null;

            // Unload the textures.
            for (int i = 0; i < textures.Length; ++i)
            {
                // Only slots that were filled get disposed; the rest are still null.
                if (textures[i] != null)
                    textures[i].Dispose();
            }

            // Unload all array slots to ensure no lost memory.
            textures = null;
        }

        #endregion

        #region Drawing Methods

        /// <summary>
        /// Draws the model. You can just use this for the character instances, or the weapons
        /// themselves. For performance and the large numbers of animated objects, please
        /// use DrawBatchedCharacter.
        /// </summary>
		public override void Draw()
        {
            // Draw the model.
            m_model.Draw(currentWorld);
        }

        // Draws model using a predefined batch effect.
        public void DrawBatched(ref Effect effect, Vector4 glowColor, bool emissivesOnly)
        {
            // Draw the gun's model in the alpha pass ONLY.
            // It has no textures, or transparent textures, and so
            // it never gets drawn in the opaque pass.
            effect.Parameters["World"].SetValue(currentWorld);
            // The texture cache is indexed by a running slot across all meshes, so every part has
            // its own slot.
            int slot = 0;
            for (int iM = 0; iM < m_model.Meshes.Count; ++iM)
            {
                // Set its specularity.
                for (int iP = 0; iP < m_model.Meshes[iM].MeshParts.Count; ++iP, ++slot)
                {

                    // Cache textures on first drawcall.
                    if (textures[slot] == null)
                    {
                        // The diffuse map is fetched only on the first call, and later calls reuse
                        // the cached texture.
                        textures[slot] = m_model.Meshes[iM].MeshParts[iP].Effect.
                            Parameters["DiffuseMap"].GetValueTexture2D();
                    }

                    // Draw textures.
                    EffectParameterManager.SetParameter(ref effect,
                        EffectParameterName.SpecularExponent, m_model.Meshes[iM].MeshParts[iP].Specularity);

                    // Set emissiveness
                    if (emissivesOnly && m_model.Meshes[iM].MeshParts[iP].IsEmissive)
                    {
                        // Only emissive parts get the glow colour in the emissive pass; every
                        // other part has it cleared to zero.
                        EffectParameterManager.SetParameter(ref effect, EffectParameterName.GlowColour, glowColor);
                    }
                    else
                    {
                        EffectParameterManager.SetParameter(ref effect, EffectParameterName.GlowColour, Vector4.Zero);
                    }

                    // A part is drawn only in the pass that matches its emissive flag, so each
                    // part is drawn in exactly one of the two passes.
                    if (emissivesOnly == m_model.Meshes[iM].MeshParts[iP].IsEmissive)
                    {
                        // Set textures.
                        EffectParameterManager.SetParameter(ref effect,
                            EffectParameterName.DiffuseMap, ref textures[slot]);

                        // Set world matrix and draw part.
                        m_model.Meshes[iM].MeshParts[iP].DrawPresetSinglePass(ref effect);
                    }
                }
            }
        }

        // Draws model using a predefined batch effect, using no textures.
        public void DrawBatchedNoTexture(ref Effect effect, Vector4 glowColor, bool emissivesOnly)
        {
            // Draw the gun's model in the alpha pass ONLY.
            // It has no textures, or transparent textures, and so
            // it never gets drawn in the opaque pass.
            effect.Parameters["World"].SetValue(currentWorld);
            // Unlike DrawBatched, this never touches the texture cache, so it works after Unload
            // has cleared textures. m_model, however, is still needed.
            for (int iM = 0; iM < m_model.Meshes.Count; ++iM)
            {
                // Set its specularity.
                for (int iP = 0; iP < m_model.Meshes[iM].MeshParts.Count; ++iP)
                {
                    // Draw textures.
                    EffectParameterManager.SetParameter(ref effect,
                        EffectParameterName.SpecularExponent, m_model.Meshes[iM].MeshParts[iP].Specularity);

                    // Set emissive colour.
                    if (emissivesOnly && m_model.Meshes[iM].MeshParts[iP].IsEmissive)
                    {
                        // The glow is set exactly as in DrawBatched.
                        EffectParameterManager.SetParameter(ref effect, EffectParameterName.GlowColour, glowColor);
                    }
                    else
                    {
                        EffectParameterManager.SetParameter(ref effect, EffectParameterName.GlowColour, Vector4.Zero);
                    }

                    // The same single-pass selection by emissive flag applies here.
                    if (emissivesOnly == m_model.Meshes[iM].MeshParts[iP].IsEmissive)
                    {
                        // We don't establish textures on purpose. We want this to be efficient,
                        // and so the calling class should send in textures before using this function.

                        // Set world matrix and draw part.
                        m_model.Meshes[iM].MeshParts[iP].DrawPresetSinglePass(ref effect);
                    }
                }
            }
        }


        #endregion
    }
}
