/*
 * Configures a particle system for a shield effect: up to 10 particles, each lasting one second,
 * drawn from the "shield" texture with the anchored, non-rotating technique.
 */
using System;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework;
using FenmeNia.Graphics.Particles;

namespace PlainSight
{
    public class ShieldParticles : ParticleSystem
    {
        public ShieldParticles(ContentManager content)
            : base(content)
        {
        }

        protected override void InitializeSettings(ParticleSettings settings)
        {
            settings.TextureName = "shield";
            settings.TechniqueName = "AnchoredNonRotatingParticles";

            settings.MaxParticles = 10;

            settings.Duration = TimeSpan.FromSeconds(1.0);

            settings.AlphaFalloffRate = 2.0f;
            settings.EndVelocity = 0.0f;

            settings.MinStartSize = 1;
            settings.MaxStartSize = 1;
            
            // Every particle grows from size 1 to size 8 over its life, since the minimum and
            // maximum match at both ends.
            settings.MinEndSize = 8;
            settings.MaxEndSize = 8;

            // All velocities are zero and emitter velocity is ignored, so particles do not drift
            // on their own.
            settings.MinHorizontalVelocity = 0.0f;
            settings.MaxHorizontalVelocity = 0.0f;

            settings.MinVerticalVelocity = 0.0f;
            settings.MaxVerticalVelocity = 0.0f;

            // Colour ranges between a mostly red and a mostly blue tint, both at 0.8 alpha.
            settings.MinColor = new Vector4(0.8f, 0.1f, 0.1f, 0.8f);
            settings.MaxColor = new Vector4(0.1f, 0.1f, 0.8f, 0.8f);

            settings.EmitterVelocitySensitivity = 0.0f;

            settings.IsAnchored = true;
        }
    }
}
