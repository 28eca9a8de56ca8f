/*
 * Configures a particle system for short-lived sparks: up to 500 particles, each living one
 * second, starting with a random velocity of up to 0.3 either way on each axis and a random size
 * between 0.05 and 0.3.
 */
using System;
using FenmeNia.Graphics.Particles;
using Microsoft.Xna.Framework.Content;

namespace PlainSight
{
    public class RepelSparks : ParticleSystem
    {
        public RepelSparks(ContentManager content) : base(content) { }

        protected override void InitializeSettings(ParticleSettings settings)
        {
            settings.TextureName = "ParticleB";

            settings.MaxParticles = 500;

            settings.Duration = TimeSpan.FromSeconds(1);

            settings.EndVelocity = 0.1f;

            settings.MinStartSize = 0.05f;
            settings.MaxStartSize = 0.3f;

            settings.MinEndSize = 0.05f;
            settings.MaxEndSize = 0.3f;

            settings.MinHorizontalVelocity = -0.3f;
            settings.MaxHorizontalVelocity = 0.3f;

            settings.MinVerticalVelocity = -0.3f;
            settings.MaxVerticalVelocity = 0.3f;

            // A destination blend of One keeps the colour already drawn at full strength and adds
            // the spark over it, so overlapping sparks brighten.
            settings.DestinationBlend = Microsoft.Xna.Framework.Graphics.Blend.One;

            settings.EmitterVelocitySensitivity = 1.5f;
        }
    }
}
