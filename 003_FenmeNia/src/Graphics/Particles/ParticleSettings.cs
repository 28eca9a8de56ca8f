/*
 * Groups the values one particle system is built from: texture and technique names, capacity and
 * lifetime, velocity, gravity, colour, rotation and size ranges, fading, anchoring and blend
 * state. Min and Max pairs give the range each value is drawn from. Every field is public and has
 * a default, and CloneSettings copies all of them from another instance.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FenmeNia.Graphics.Particles
{
    /// <summary>
    /// The look and motion of one particle system's particles.
    /// </summary>
    public class ParticleSettings
    {
        /// <summary>
        /// Null by default, so a texture name must be given before the system can load one.
        /// </summary>
        public string TextureName = null;
        public string TechniqueName = "RotatingEmittedParticles";
        public int MaxParticles = 100;
        public TimeSpan Duration = TimeSpan.FromSeconds(1);
        public float DurationRandomness = 0;
        public float EmitterVelocitySensitivity = 1;
        public float MinHorizontalVelocity = 0;
        public float MaxHorizontalVelocity = 0;
        public float MinVerticalVelocity = 0;
        public float MaxVerticalVelocity = 0;
        public Vector3 Gravity = Vector3.Zero;
        public float EndVelocity = 1;
        public Vector4 MinColor = Vector4.One;
        public Vector4 MaxColor = Vector4.One;
        public float MinRotateSpeed = 0;
        public float MaxRotateSpeed = 0;
        public float MinStartSize = 100;
        public float MaxStartSize = 100;
        public float MinEndSize = 100;
        public float MaxEndSize = 100;
        /// <summary>
        /// Defaults to 1; the field's use is not shown in this class.
        /// </summary>
        public float AlphaFalloffRate = 1;
        public bool IsAnchored = false;
        public BlendFunction BlendFunction = BlendFunction.Add;
        public Blend SourceBlend = Blend.SourceAlpha;
        public Blend DestinationBlend = Blend.InverseSourceAlpha;

        /// <summary>
        /// GetFields() with no flags returns the public instance fields, which are all this class
        /// declares, so each one is overwritten. A null settings makes GetValue throw.
        /// </summary>
        public void CloneSettings(ParticleSettings settings)
        {
            // Every setting is a value or a string, so copying the fields copies the settings.
            foreach (System.Reflection.FieldInfo field in typeof(ParticleSettings).GetFields())
                field.SetValue(this, field.GetValue(settings));
        }
    }
}
