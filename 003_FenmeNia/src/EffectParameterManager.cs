/*
 * Sets effect parameters by name, where names are held as enum values rather than strings. Every
 * SetParameter overload goes through Get, which turns the enum's integer value into its spelling
 * using a table built once from the enum. A null lookup result means the effect has no such
 * parameter, and the call then does nothing. EffectParameterIndices repeats two of the enum values
 * so callers can pass them as plain ints.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FenmeNia
{
    /// <summary>
    /// Names of effect parameters, spelt as in the effects that declare them.
    /// </summary>
    public enum EffectParameterName
    {
        Alpha,
        AmbientColor,
        AmbientPower,
        Color,
        ColorA,
        Colour,
        DiffuseColor,
        DiffuseMap,
        DiffuseTexture,
        EmissiveColor,
        EmissiveColour,
        GlowColour,
        HazardStripeMods,
        LaserTexture,
        PulseWidth,
        SpecularExponent,
        SpecularIntensity,
        SpecularPower,
        Specularity,
        Texture,
        TextureFactor,
        Transparency
    }

    /// <summary>
    /// Each member equals the EffectParameterName of the same name, so casting it to int gives a
    /// valid index for the int overload of SetParameter.
    /// </summary>
    public enum EffectParameterIndices
    {
        DiffuseTexture = EffectParameterName.DiffuseTexture,
        HazardStripeMods = EffectParameterName.HazardStripeMods
    }

    /// <summary>
    /// Sets an effect parameter by name; effects without that parameter are left unchanged.
    /// </summary>
    public static class EffectParameterManager
    {
        /// <summary>
        /// Enum.GetNames returns names ordered by value, and the enum runs from 0 upward with no
        /// gaps. So names[(int)x] is x's spelling; for example DiffuseTexture is 8 and gives
        /// "DiffuseTexture".
        /// </summary>
        private static readonly string[] names = Enum.GetNames(typeof(EffectParameterName));

        private static EffectParameter Get(Effect effect, int name)
        {
            return effect.Parameters[names[name]];
        }

        public static void SetParameter(ref Effect effect, EffectParameterName name, Vector4 value)
        {
            EffectParameter parameter = Get(effect, (int)name);
            if (parameter != null) parameter.SetValue(value);
        }

        public static void SetParameter(ref Effect effect, EffectParameterName name, float value)
        {
            SetParameter(ref effect, (int)name, value);
        }

        /// <summary>
        /// name must lie in 0 to 21, the bounds of the names table; an index outside it throws
        /// instead of being skipped like a missing parameter.
        /// </summary>
        public static void SetParameter(ref Effect effect, int name, float value)
        {
            EffectParameter parameter = Get(effect, name);
            if (parameter != null) parameter.SetValue(value);
        }

        public static void SetParameter(ref Effect effect, EffectParameterName name, ref Texture2D value)
        {
            EffectParameter parameter = Get(effect, (int)name);
            if (parameter != null) parameter.SetValue(value);
        }
    }
}
