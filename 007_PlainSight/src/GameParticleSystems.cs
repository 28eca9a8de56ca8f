/*
 * Configures the look of each game effect: every ParticleSystem subclass overrides
 * InitializeSettings to fill the ParticleSettings object it is given, mostly through the shared
 * ParticleLook.Set helper, then adjusts the few fields the helper does not cover, such as gravity,
 * end velocity and rotation. The SwordParticles1 to SwordParticles3 variants first run
 * SwordParticles' settings and then change only the texture and one colour bound.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using FenmeNia.Graphics.Particles;

namespace PlainSight
{
    /// <summary>
    /// Shared setup for the effect particle systems below: texture, count, life, sizes, random
    /// speed, colour range and blending (additive brightens overlaps).
    /// </summary>
    static class ParticleLook
    {
        /// <summary>
        /// Fills the common fields from one set of values: each minimum is derived from its
        /// maximum, and blending is only changed when additive is requested, so a caller that
        /// passes false keeps whatever DestinationBlend the settings already hold.
        /// </summary>
        public static void Set(ParticleSettings settings, string texture, int maxParticles, double seconds, float startSize, float endSize, float speed, Vector4 minColor, Vector4 maxColor, bool additive)
        {
            settings.TextureName = texture;
            settings.MaxParticles = maxParticles;
            settings.Duration = TimeSpan.FromSeconds(seconds);
            // Sizes vary between half the given value and the full value; for Sparks, startSize
            // 0.4 gives 0.2 to 0.4 and endSize 0.1 gives 0.05 to 0.1.
            settings.MinStartSize = startSize * 0.5f;
            settings.MaxStartSize = startSize;
            settings.MinEndSize = endSize * 0.5f;
            settings.MaxEndSize = endSize;
            // One speed gives a symmetric range on both axes: Sparks' 20 allows -20 to 20
            // horizontally and vertically, and a speed of 0 collapses both ranges to zero.
            settings.MinHorizontalVelocity = -speed;
            settings.MaxHorizontalVelocity = speed;
            settings.MinVerticalVelocity = -speed;
            settings.MaxVerticalVelocity = speed;
            settings.MinColor = minColor;
            settings.MaxColor = maxColor;
            // Every system in this file passes true, so all of them use Blend.One as the
            // destination blend.
            if (additive)
                settings.DestinationBlend = Blend.One;
        }
    }

    /// <summary>
    /// Hot sparks thrown out of explosions and detonations.
    /// </summary>
    public class Sparks : ParticleSystem
    {
        public Sparks(ContentManager content) : base(content) { }

        protected override void InitializeSettings(ParticleSettings settings)
        {
            // 400 particles living 1 second each, with speeds up to 20 units a second, the widest
            // spread in this file.
            ParticleLook.Set(settings, "ParticleB", 400, 1, 0.4f, 0.1f, 20f, new Vector4(1f, 0.5f, 0f, 1f), new Vector4(1f, 1f, 0.6f, 1f), true);
            settings.EndVelocity = 0.1f;
            // Negative Y gravity, the opposite sign to Flame and SwordParticles, which use
            // positive Y values.
            settings.Gravity = new Vector3(0, -15f, 0);
        }
    }

    /// <summary>
    /// The fireball of an explosion.
    /// </summary>
    public class ExplosionParticleSystem : ParticleSystem
    {
        public ExplosionParticleSystem(ContentManager content) : base(content) { }

        protected override void InitializeSettings(ParticleSettings settings)
        {
            // The largest particles here: start sizes 3 to 6 growing to end sizes 12.5 to 25, over
            // 2 seconds, with an end velocity of 0.
            ParticleLook.Set(settings, "particle_smoke01", 100, 2, 6f, 25f, 8f, new Vector4(1f, 0.3f, 0f, 0.8f), new Vector4(1f, 0.8f, 0.2f, 1f), true);
            settings.EndVelocity = 0f;
            settings.MinRotateSpeed = -1f;
            settings.MaxRotateSpeed = 1f;
        }
    }

    /// <summary>
    /// Gold glitter behind a moving star pick-up.
    /// </summary>
    public class SparkleTrail : ParticleSystem
    {
        public SparkleTrail(ContentManager content) : base(content) { }

        protected override void InitializeSettings(ParticleSettings settings)
        {
            // Rotation speeds of -6 to 6 are the fastest spin range in this file.
            ParticleLook.Set(settings, "sparkle", 60, 1, 1f, 0.2f, 0.5f, new Vector4(1f, 0.84f, 0f, 0.8f), new Vector4(1f, 1f, 1f, 0.8f), true);
            settings.MinRotateSpeed = -6f;
            settings.MaxRotateSpeed = 6f;
        }
    }

    /// <summary>
    /// The glow a character leaves behind while moving.
    /// </summary>
    public class GlowTrail : ParticleSystem
    {
        public GlowTrail(ContentManager content) : base(content) { }

        protected override void InitializeSettings(ParticleSettings settings)
        {
            // Speed 0 zeroes the random velocity ranges; EmitterVelocitySensitivity is also set to
            // 0 below.
            ParticleLook.Set(settings, "ParticleB", 60, 0.6, 1.5f, 0.3f, 0f, new Vector4(0.7f, 0.8f, 1f, 0.6f), new Vector4(1f, 1f, 1f, 0.6f), true);
            settings.EmitterVelocitySensitivity = 0f;
        }
    }

    /// <summary>
    /// Flames rising from a character that is about to detonate.
    /// </summary>
    public class Flame : ParticleSystem
    {
        public Flame(ContentManager content) : base(content) { }

        protected override void InitializeSettings(ParticleSettings settings)
        {
            ParticleLook.Set(settings, "particle_smoke02", 80, 0.8, 1.5f, 0.5f, 1f, new Vector4(1f, 0.2f, 0f, 0.8f), new Vector4(1f, 0.7f, 0.1f, 1f), true);
            // Positive Y gravity, the opposite sign to Sparks and KillStars.
            settings.Gravity = new Vector3(0, 8f, 0);
        }
    }

    /// <summary>
    /// Sparks along a powered-up sword; the numbered kinds use other textures and colours.
    /// </summary>
    public class SwordParticles : ParticleSystem
    {
        public SwordParticles(ContentManager content) : base(content) { }

        protected override void InitializeSettings(ParticleSettings settings)
        {
            // Base settings for the numbered variants, which must call this first and then
            // overwrite fields, or their changes would be replaced.
            ParticleLook.Set(settings, "ParticleB", 150, 0.5, 0.5f, 0.1f, 1f, new Vector4(1f, 0.4f, 0f, 1f), new Vector4(1f, 0.9f, 0.3f, 1f), true);
            settings.Gravity = new Vector3(0, 4f, 0);
        }
    }

    public class SwordParticles1 : SwordParticles
    {
        public SwordParticles1(ContentManager content) : base(content) { }

        protected override void InitializeSettings(ParticleSettings settings)
        {
            // Only the texture differs from SwordParticles.
            base.InitializeSettings(settings);
            settings.TextureName = "particle_smoke01";
        }
    }

    public class SwordParticles2 : SwordParticles
    {
        public SwordParticles2(ContentManager content) : base(content) { }

        protected override void InitializeSettings(ParticleSettings settings)
        {
            base.InitializeSettings(settings);
            settings.TextureName = "particle_smoke02";
            // Lowers the green of the colour floor from 0.4 to 0.1, so the random colour range
            // reaches redder tones.
            settings.MinColor = new Vector4(1f, 0.1f, 0f, 1f);
        }
    }

    public class SwordParticles3 : SwordParticles
    {
        public SwordParticles3(ContentManager content) : base(content) { }

        protected override void InitializeSettings(ParticleSettings settings)
        {
            base.InitializeSettings(settings);
            settings.TextureName = "particle_smoke03";
            // Raises the blue of the colour ceiling from 0.3 to 0.8, so the random colour range
            // reaches paler tones.
            settings.MaxColor = new Vector4(1f, 1f, 0.8f, 1f);
        }
    }

    /// <summary>
    /// Energy drawn in while a character charges (and into a suck zone).
    /// </summary>
    public class ChargeParticles : ParticleSystem
    {
        public ChargeParticles(ContentManager content) : base(content) { }

        protected override void InitializeSettings(ParticleSettings settings)
        {
            ParticleLook.Set(settings, "sparkle", 200, 1, 0.8f, 0.2f, 0f, new Vector4(0.3f, 0.6f, 1f, 0.8f), new Vector4(0.8f, 0.9f, 1f, 1f), true);
            // Speed 0 zeroes the random velocity ranges, and EndVelocity is set to 1 here.
            settings.EndVelocity = 1f;
        }
    }

    /// <summary>
    /// The burst of stars over a character that scores a kill.
    /// </summary>
    public class KillStars : ParticleSystem
    {
        public KillStars(ContentManager content) : base(content) { }

        protected override void InitializeSettings(ParticleSettings settings)
        {
            // A 1.5 second life with speed 4, negative Y gravity and a spin range of -4 to 4.
            ParticleLook.Set(settings, "sparkle", 50, 1.5, 1.5f, 0.5f, 4f, new Vector4(1f, 0.84f, 0f, 1f), new Vector4(1f, 1f, 0.5f, 1f), true);
            settings.Gravity = new Vector3(0, -5f, 0);
            settings.MinRotateSpeed = -4f;
            settings.MaxRotateSpeed = 4f;
        }
    }

    /// <summary>
    /// The trail of a CTF flag.
    /// </summary>
    public class FlagTrail : ParticleSystem
    {
        public FlagTrail(ContentManager content) : base(content) { }

        protected override void InitializeSettings(ParticleSettings settings)
        {
            // No extra settings are set beyond the shared helper, so FlagTrail's values are
            // exactly those passed here.
            ParticleLook.Set(settings, "sparkle", 80, 2, 1.2f, 0.2f, 0.3f, new Vector4(0.8f, 0.8f, 0.8f, 0.8f), new Vector4(1f, 1f, 1f, 0.8f), true);
        }
    }
}
