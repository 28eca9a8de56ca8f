/*
 * Describes a display mode by width, height, refresh rate and aspect ratio, and compares two modes
 * by value.
 */
using Microsoft.Xna.Framework.Graphics;

namespace FenmeNia
{
    public class Resolution
    {
        public int Width;
        public int Height;
        public int RefreshRate;
        public float AspectRatio;

        public Resolution()
        {
        }

        /// <summary>
        /// Stores the four values as given, with no check that aspectRatio matches width divided by
        /// height.
        /// </summary>
        public Resolution(int width, int height, float aspectRatio, int refreshRate)
        {
            this.Width = width;
            this.Height = height;
            this.AspectRatio = aspectRatio;
            this.RefreshRate = refreshRate;
        }

        public Resolution(int width, int height)
        {
            this.Width = width;
            this.Height = height;
            // The aspect ratio comes from float division, so 1280×720 gives about 1.778. A height
            // of 0 does not throw; it yields infinity or NaN.
            this.AspectRatio = (float)width / (float)height;
            this.RefreshRate = 0;
        }

        public Resolution(DisplayMode display)
        {
            this.Width = display.Width;
            this.Height = display.Height;
            this.AspectRatio = display.AspectRatio;
            this.RefreshRate = 60; // MonoGame modes carry no refresh rate
        }

        /// <summary>
        /// Compares fields; two null references are equal, and a null and a non-null
        /// Resolution are not.
        /// </summary>
        public static bool operator ==(Resolution r1, Resolution r2)
        {
            if (ReferenceEquals(r1, r2)) return true;
            if (ReferenceEquals(r1, null) || ReferenceEquals(r2, null)) return false;
            // Only height, width and refresh rate are compared, so modes that differ only in
            // AspectRatio count as equal.
            return r1.Height == r2.Height && r1.Width == r2.Width && r1.RefreshRate == r2.RefreshRate;
        }

        public static bool operator !=(Resolution r1, Resolution r2)
        {
            // Negates ==, so the null handling matches it.
            return !(r1 == r2);
        }
    }
}
