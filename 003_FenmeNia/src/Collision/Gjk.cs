using Microsoft.Xna.Framework;

namespace FenmeNia.Collision
{
    /// <summary>
    /// Simplex of up to four support points (GJK): keeps the point of its hull closest to the
    /// origin and drops the points not needed to describe it.
    /// </summary>
    public class Gjk
    {
        private Vector3[] points = new Vector3[4];
        private int count;
        private Vector3 closestPoint;
        private Vector3[] subset = new Vector3[4];
        private float[,] gram = new float[3, 4];

        public Vector3 ClosestPoint { get { return closestPoint; } }
        public bool FullSimplex { get { return count == 4; } }

        public float MaxLengthSquared
        {
            get
            {
                float max = 0;
                for (int i = 0; i < count; i++)
                    max = MathHelper.Max(max, points[i].LengthSquared());
                return max;
            }
        }

        public void Reset()
        {
            count = 0;
            closestPoint = Vector3.Zero;
        }

        public void AddSupportPoint(ref Vector3 point)
        {
            points[count++] = point;
            // Of every subset whose affine closest point to the origin lies inside it, the nearest
            // one holds the closest point of the hull.
            float best = float.MaxValue;
            int bestMask = 0;
            for (int mask = 1; mask < (1 << count); mask++)
            {
                Vector3 p;
                if (TrySubset(mask, out p) && p.LengthSquared() < best)
                {
                    best = p.LengthSquared();
                    bestMask = mask;
                    closestPoint = p;
                }
            }
            int kept = 0;
            for (int i = 0; i < count; i++)
                if ((bestMask & (1 << i)) != 0)
                    points[kept++] = points[i];
            count = kept;
        }

        // Solves for the closest point to the origin on the affine hull of the chosen points;
        // false when it falls outside them or they are degenerate.
        private bool TrySubset(int mask, out Vector3 result)
        {
            Vector3[] s = subset;
            float[,] a = gram;
            int n = 0;
            for (int i = 0; i < count; i++)
                if ((mask & (1 << i)) != 0)
                    s[n++] = points[i];
            result = s[0];
            int m = n - 1;
            for (int i = 0; i < m; i++)
            {
                for (int j = 0; j < m; j++)
                    a[i, j] = Vector3.Dot(s[i + 1] - s[0], s[j + 1] - s[0]);
                a[i, m] = -Vector3.Dot(s[0], s[i + 1] - s[0]);
            }
            for (int c = 0; c < m; c++)
            {
                if (System.Math.Abs(a[c, c]) < 1e-12f)
                    return false;
                for (int r = 0; r < m; r++)
                {
                    if (r == c) continue;
                    float f = a[r, c] / a[c, c];
                    for (int k = c; k <= m; k++)
                        a[r, k] -= f * a[c, k];
                }
            }
            float sum = 0;
            for (int i = 0; i < m; i++)
            {
                float w = a[i, m] / a[i, i];
                if (w <= 0)
                    return false;
                sum += w;
                result += w * (s[i + 1] - s[0]);
            }
            return sum < 1;
        }
    }
}
