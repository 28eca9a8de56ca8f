/*
 * Holds process-wide state as static fields: configuration, development data, UI text, display
 * modes, leaderboard and achievement tables and statistics. It also holds helper methods. The
 * string tables pair a keyboard key name with the text that key types, split into numbers,
 * letters, punctuation and their shifted forms; LetterMap builds the letter tables. The vector and
 * quaternion helpers give defined results for zero-length input: a zero vector stays zero, and a
 * zero quaternion becomes identity. Quaternion transforms normalise the rotation before applying
 * it.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace FenmeNia
{
    public static class Global
    {
        public static DevData devData;
        public static BEText m_UIText;
        public static ConfigData config;
        /// <summary>
        /// Standard and widescreen modes are kept apart, but IsResolutionSupported accepts a match
        /// in either list.
        /// </summary>
        public static List<Resolution> displayModes = new List<Resolution>();
        public static List<Resolution> displayModesWide = new List<Resolution>();
        public static string[] Leaderboards;
        public static Achievement_t[] Achievements;
        public static IStatistics Statistics;
        public static bool CanUseMRT = true;

        // Sort orders along X, Y and Z (indexed by the octree's splitting plane).
        public static IComparer<Vector3>[] Vector3Comparers =
        {
            Comparer<Vector3>.Create((a, b) => a.X.CompareTo(b.X)),
            Comparer<Vector3>.Create((a, b) => a.Y.CompareTo(b.Y)),
            Comparer<Vector3>.Create((a, b) => a.Z.CompareTo(b.Z)),
        };

        // Key maps for text entry: { Keys name, text }.
        public static string[,] NumberMap = { { "D0", "0" }, { "D1", "1" }, { "D2", "2" }, { "D3", "3" }, { "D4", "4" }, { "D5", "5" }, { "D6", "6" }, { "D7", "7" }, { "D8", "8" }, { "D9", "9" } };
        public static string[,] ShiftedNumbersMap = { { "D0", ")" }, { "D1", "!" }, { "D2", "@" }, { "D3", "#" }, { "D4", "$" }, { "D5", "%" }, { "D6", "^" }, { "D7", "&" }, { "D8", "*" }, { "D9", "(" } };
        public static string[,] LowerCaseMap = LetterMap(false);
        public static string[,] CapsMap = LetterMap(true);
        /// <summary>
        /// Both the main period key and the keypad decimal key type a dot.
        /// </summary>
        public static string[,] IPPoint = { { "OemPeriod", "." }, { "Decimal", "." } };
        public static string[,] SpecialMap = { { "Space", " " }, { "OemMinus", "-" }, { "OemPeriod", "." }, { "OemComma", "," }, { "OemPlus", "=" }, { "OemQuestion", "/" }, { "OemSemicolon", ";" }, { "OemQuotes", "'" } };
        public static string[,] ShiftedSpecialMap = { { "Space", " " }, { "OemMinus", "_" }, { "OemPeriod", ">" }, { "OemComma", "<" }, { "OemPlus", "+" }, { "OemQuestion", "?" }, { "OemSemicolon", ":" }, { "OemQuotes", "\"" } };

        /// <summary>
        /// Row i pairs the key name with the letter it types; i = 0 gives { "A", "a" }, or { "A",
        /// "A" } when caps is set.
        /// </summary>
        static string[,] LetterMap(bool caps)
        {
            string[,] map = new string[26, 2];
            for (int i = 0; i < 26; i++)
            {
                map[i, 0] = ((char)('A' + i)).ToString();
                map[i, 1] = ((char)((caps ? 'A' : 'a') + i)).ToString();
            }
            return map;
        }

        public static bool IsResolutionSupported(Resolution resolution)
        {
            foreach (Resolution r in displayModes)
                if (r == resolution)
                    return true;
            foreach (Resolution r in displayModesWide)
                if (r == resolution)
                    return true;
            return false;
        }

        // Normalising a zero vector leaves it zero instead of NaN.
        public static Vector3 SafeNormalise(Vector3 v)
        {
            SafeNormalise(ref v);
            return v;
        }

        public static void SafeNormalise(ref Vector3 v)
        {
            // The length is taken only when the squared length is positive, which avoids dividing
            // by zero.
            float lengthSquared = v.LengthSquared();
            if (lengthSquared > 0f)
                v /= (float)System.Math.Sqrt(lengthSquared);
        }

        public static Quaternion SafeNormalise(Quaternion q)
        {
            SafeNormalise(ref q);
            return q;
        }

        public static void SafeNormalise(ref Quaternion q)
        {
            // A zero quaternion has no direction to keep, so it is replaced by identity, meaning
            // no rotation.
            if (q.LengthSquared() > 0f)
                q.Normalize();
            else
                q = Quaternion.Identity;
        }

        public static Vector3 SafeTransform(Vector3 v, Quaternion q)
        {
            SafeTransform(ref v, ref q, out Vector3 result);
            return result;
        }

        public static void SafeTransform(ref Vector3 v, ref Quaternion q, out Vector3 result)
        {
            // Normalises a copy first, so a non-unit q rotates v without also scaling it.
            Quaternion rotation = SafeNormalise(q);
            Vector3.Transform(ref v, ref rotation, out result);
        }

        public static Vector3 SafeTransform(Vector3 v, Matrix m)
        {
            SafeTransform(ref v, ref m, out Vector3 result);
            return result;
        }

        public static void SafeTransform(ref Vector3 v, ref Matrix m, out Vector3 result)
        {
            Vector3.Transform(ref v, ref m, out result);
        }

        public static Vector3 SafeTransformNormal(Vector3 v, Matrix m)
        {
            SafeTransformNormal(ref v, ref m, out Vector3 result);
            return result;
        }

        public static void SafeTransformNormal(ref Vector3 v, ref Matrix m, out Vector3 result)
        {
            Vector3.TransformNormal(ref v, ref m, out result);
        }

        // A unit vector at right angles to v (zero for a zero v).
        public static Vector3 CalculatePerpendicularVector(Vector3 v)
        {
            // Crossing v with the axis along its smallest component keeps the cross product well
            // away from zero. For v = (0,0,1), UnitY is chosen and the result is (-1,0,0).
            Vector3 axis = System.Math.Abs(v.X) < System.Math.Abs(v.Y) ? Vector3.UnitX : Vector3.UnitY;
            if (System.Math.Abs(v.Z) < System.Math.Min(System.Math.Abs(v.X), System.Math.Abs(v.Y)))
                axis = Vector3.UnitZ;
            return SafeNormalise(Vector3.Cross(v, axis));
        }
    }
}
