/*
 * Builds a particle system that copies the settings of an existing one, so its settings hook is
 * left empty.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

using FenmeNia.ScreenSystem;

namespace FenmeNia.Graphics.Particles
{
    public class CloneParticleSystem : ParticleSystem
    {
        public CloneParticleSystem(ContentManager content, ParticleSystem cloneFrom)
            : base(content, cloneFrom)
        {
        }

        protected override void InitializeSettings(ParticleSettings settings)
        {
        }
    }
}
