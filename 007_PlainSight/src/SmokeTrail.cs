/*
 * Defines a family of smoke-trail particle systems that share one set of settings. Each trail uses
 * up to ten faint particles with no launch velocity or gravity. They grow from 1–4 to 5–20 in size
 * over five seconds and take a small share of the emitter's own motion. The three concrete classes
 * apply these base settings and then only choose a texture.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using FenmeNia.Graphics.Particles;

namespace PlainSight
{
    public abstract class SmokeTrail : ParticleSystem
    {
        public SmokeTrail(ContentManager content)
            : base(content)
        {

        }

        protected override void InitializeSettings(ParticleSettings settings)
        {
            settings.TextureName = "particle_smoke01";
            // Ten slots with a five-second lifetime allow a steady trail of about two particles
            // per second.
            settings.MaxParticles = 10;
            // Alpha ranges from 10/255 to 60/255, roughly 4% to 24% opacity.
            settings.MinColor.W = 10.0f / 255.0f;
            settings.MaxColor.W = 60.0f / 255.0f;
            // With every velocity range and gravity at zero, any movement has to come from the
            // emitter.
            settings.MinHorizontalVelocity = 0;
            settings.MaxHorizontalVelocity = 0;
            settings.MinVerticalVelocity = 0;
            settings.MaxVerticalVelocity = 0;
            settings.Gravity = new Vector3(0, 0, 0);
            settings.EndVelocity = 0.75f;
            settings.MinStartSize = 1;
            settings.MaxStartSize = 4;
            settings.MinEndSize = 5;
            settings.MaxEndSize = 20;
            settings.Duration = TimeSpan.FromSeconds(5);
            // Particles take 5% of the emitter's velocity; for example, an emitter moving at 100
            // units per second gives them 5.
            settings.EmitterVelocitySensitivity = 0.05f;
        }
    }

    public class SmokeTrail1 : SmokeTrail
    {
        public SmokeTrail1(ContentManager content)
            : base(content)
        {
        }

        protected override void InitializeSettings(ParticleSettings settings)
        {
            // The base settings are applied first, so only the texture is replaced; SmokeTrail1
            // sets the same texture the base already chose.
            base.InitializeSettings(settings);

            settings.TextureName = "particle_smoke01";
        }
    }

    public class SmokeTrail2 : SmokeTrail
    {
        public SmokeTrail2(ContentManager content)
            : base(content)
        {
        }

        protected override void InitializeSettings(ParticleSettings settings)
        {
            base.InitializeSettings(settings);

            settings.TextureName = "particle_smoke02";
        }
    }

    public class SmokeTrail3 : SmokeTrail
    {
        public SmokeTrail3(ContentManager content)
            : base(content)
        {
        }

        protected override void InitializeSettings(ParticleSettings settings)
        {
            base.InitializeSettings(settings);
            settings.TextureName = "particle_smoke03";
        }
    }
}
