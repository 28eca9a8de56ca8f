/*
 * Configures a particle system of rotating, additively blended sparkles that grow over a
 * two-second life.
 */
using System;
using FenmeNia.Graphics.Particles;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using FenmeNia;
using FenmeNia.ScreenSystem;

namespace PlainSight
{
    public class SparkleRing : ParticleSystem
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public SparkleRing(ContentManager content)
            : base(content)
        { }

        public SparkleRing()
        { }

        /// <summary>
        /// Set the properties that describe the sparkle ring particle system.
        /// </summary>
        protected override void InitializeSettings(ParticleSettings settings)
        {
            settings.TextureName = "sparkle";
            settings.TechniqueName = "RotatingEmittedParticles";

            // With 2-second lives, the cap of 30 live particles fills up if particles are emitted
            // faster than 15 per second.
            settings.MaxParticles = 30;

            settings.Duration = TimeSpan.FromSeconds(2);

            settings.EndVelocity = 1.0f;

            settings.MinStartSize = 0.6f;
            settings.MaxStartSize = 1.2f;

            settings.MinEndSize = 2.0f;
            settings.MaxEndSize = 4.0f;

            settings.MinRotateSpeed = -10;
            settings.MaxRotateSpeed = 10;

            settings.MinHorizontalVelocity = -1.0f;
            settings.MaxHorizontalVelocity = 1.0f;

            settings.MinVerticalVelocity = -0.3f;
            settings.MaxVerticalVelocity = 0.3f;

            // Colours are picked between a yellow and white, both at half alpha.
            settings.MinColor = new Vector4(1f, 0.84f, 0f, 0.5f);
            settings.MaxColor = new Vector4(1f, 1f, 1f, 0.5f);

            // Destination blend One adds each sparkle to what is behind it, so overlapping
            // sparkles brighten.
            settings.DestinationBlend = Blend.One;
            // A sensitivity of 1 passes the emitter's full velocity on to new particles.
            settings.EmitterVelocitySensitivity = 1.0f;
        }
    }
}
