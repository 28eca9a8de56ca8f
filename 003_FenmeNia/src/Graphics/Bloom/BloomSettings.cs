/*
 * Holds one immutable set of bloom values: blur amount, and the intensity and saturation of both
 * the bloom and the base image. A static table holds ready-made sets.
 */
namespace FenmeNia.Graphics.Bloom
{
    public class BloomSettings
    {
        /// <summary>
        /// The two presets differ only here (4 against 3) and in BloomIntensity (1.25 against 1);
        /// their intensities and saturations are otherwise 1.
        /// </summary>
        public readonly float BlurAmount;
        public readonly float BloomIntensity;
        public readonly float BaseIntensity;
        public readonly float BloomSaturation;
        public readonly float BaseSaturation;

        public BloomSettings(float blurAmount, float bloomIntensity, float baseIntensity, float bloomSaturation, float baseSaturation)
        {
            BlurAmount = blurAmount;
            BloomIntensity = bloomIntensity;
            BaseIntensity = baseIntensity;
            BloomSaturation = bloomSaturation;
            BaseSaturation = baseSaturation;
        }

        /// <summary>
        /// 0: default, 1: soft.
        /// </summary>
        public static BloomSettings[] PresetSettings =
        {
            new BloomSettings(4, 1.25f, 1, 1, 1),
            new BloomSettings(3, 1, 1, 1, 1),
        };
    }
}
