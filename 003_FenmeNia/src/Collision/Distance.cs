/*
 * Finds the squared distance from a point to a triangle whose corners are looked up by index in an
 * IMeshPartition. It also returns the parameters s and t of the closest point A + s(B−A) + t(C−A).
 * It minimises the quadratic a s² + 2b s t + c t² + 2d s + 2e t + f over the triangle, choosing
 * among seven regions of the (s, t) plane by the signs of the unconstrained minimum. Intermediate
 * values live in static fields, so calls must not run at the same time.
 */
using System;
using AdvancedModelSystem;
using FenmeNia.Entities.GameEntities;
using Microsoft.Xna.Framework;

namespace FenmeNia.Collision
{
    public sealed class Distance
    {
        /// <summary>
        /// Scratch values shared by every call; each call assigns all of them before reading them.
        /// </summary>
        static float a, b, c, d, e, f, s, t, det, squaredDistance;
        static Vector3 kDiff, edge1, edge2;

        public static float PointTriangleDistanceSq(IMeshPartition octree, Vector3 testPoint, Triangle testTriangle, out float sParameter, out float tParameter)
        {
            kDiff = octree.GetVertex(testTriangle.PointA) - testPoint;
            edge1 = octree.GetVertex(testTriangle.PointB) - octree.GetVertex(testTriangle.PointA);
            edge2 = octree.GetVertex(testTriangle.PointC) - octree.GetVertex(testTriangle.PointA);
            // a and c are the squared edge lengths and b is their dot product. d and e are the dot
            // products of A−P with each edge, and f is the squared distance from P to A.
            a = edge1.LengthSquared();
            Vector3.Dot(ref edge1, ref edge2, out b);
            c = edge2.LengthSquared();
            Vector3.Dot(ref kDiff, ref edge1, out d);
            Vector3.Dot(ref kDiff, ref edge2, out e);
            f = kDiff.LengthSquared();

            // s and t are the unconstrained minimum multiplied by det, so their signs and the test
            // s + t <= det can be checked before any division.
            det = Math.Abs(a * c - b * b);
            s = b * e - c * d;
            t = b * d - a * e;

            // True when the minimum lies on or below the line through B and C, which leaves
            // regions 0, 3, 4 and 5; otherwise the point falls in region 1, 2 or 6.
            if (s + t <= det)
            {
                if (s < 0)
                {
                    if (t < 0)  // region 4
                    {
                        // In region 4 the minimum can lie on edge AB or edge AC. A negative d
                        // means Q decreases along AB as you leave A, so that edge is searched.
                        if (d < 0)
                        {
                            t = 0;
                            if (-d >= a)
                            {
                                s = 1;
                                squaredDistance = a + 2 * d + f;
                            }
                            else
                            {
                                // Minimum along edge AB: s = -d/a, and substituting this back
                                // gives Q = d·s + f.
                                s = -d / a;
                                squaredDistance = d * s + f;
                            }
                        }
                        else
                        {
                            s = 0;
                            if (e >= 0)
                            {
                                t = 0;
                                squaredDistance = f;
                            }
                            else if (-e >= c)
                            {
                                t = 1;
                                squaredDistance = c + 2 * e + f;
                            }
                            else
                            {
                                t = -e / c;
                                squaredDistance = e * t + f;
                            }
                        }
                    }    // of region 4
                    else  // region 3
                    {
                        // Region 3 clamps to edge AC, with s = 0 and t = -e/c limited to the range
                        // [0, 1].
                        s = 0;
                        if (e >= 0)
                        {
                            t = 0;
                            squaredDistance = f;
                        }
                        else if (-e >= c)
                        {
                            t = 1;
                            squaredDistance = c + 2 * e + f;
                        }
                        else
                        {
                            t = -e / c;
                            squaredDistance = e * t + f;
                        }
                    }    // of region 3
                }
                else if (t < 0)  // region 5
                {
                    // Region 5 clamps to edge AB. Example: A(0,0,0), B(1,0,0), C(0,1,0) and
                    // P(0.5,−1,0) give a=1, b=0, c=1, d=−0.5, e=1, f=1.25, det=1, s=0.5 and t=−1.
                    // Here s=0.5 and Q = −0.25 + 1.25 = 1.
                    t = 0;
                    if (d >= 0)
                    {
                        s = 0;
                        squaredDistance = f;
                    }
                    else if (-d >= a)
                    {
                        s = 1;
                        squaredDistance = a + 2 * d + f;
                    }
                    else
                    {
                        s = -d / a;
                        squaredDistance = d * s + f;
                    }
                }    // of region 5
                else  // region 0
                {
                    // minimum at interior point
                    float invDet = 1 / det;
                    // Interior case: the scaled parameters are divided by det. The distance is
                    // taken from the triangle's plane instead of from the quadratic, then squared.
                    s *= invDet;
                    t *= invDet;
                    squaredDistance = testTriangle.DistanceToPlane(testPoint);
                    squaredDistance *= squaredDistance;
                }    // of region 0
            }
            else
            {
                float tmp0, tmp1, numer, denom;

                if (s < 0)  // region 2
                {
                    // At corner C, tmp1 − tmp0 is the rate at which Q falls when moving toward B
                    // along BC. If it is positive the minimum lies on BC; otherwise it lies on AC.
                    tmp0 = b + d;
                    tmp1 = c + e;
                    if (tmp1 > tmp0)
                    {
                        numer = tmp1 - tmp0;
                        // numer/denom is the minimiser along BC, where denom = |B−C|²; when numer
                        // >= denom the result clamps to B.
                        denom = a - 2 * b + c;
                        if (numer >= denom)
                        {
                            s = 1;
                            t = 0;
                            squaredDistance = a + 2 * d + f;
                        }
                        else
                        {
                            s = numer / denom;
                            t = 1 - s;
                            squaredDistance = GetSquaredDistance(a, b, c, d, e, f, s, t);
                        }
                    }
                    else
                    {
                        s = 0;
                        if (tmp1 <= 0)
                        {
                            t = 1;
                            squaredDistance = c + 2 * e + f;
                        }
                        else if (e >= 0)
                        {
                            t = 0;
                            squaredDistance = f;
                        }
                        else
                        {
                            t = -e / c;
                            squaredDistance = e * t + f;
                        }
                    }
                }    // of region 2
                else if (t < 0)  // region 6
                {
                    // Region 6 mirrors region 2 with the roles of s and t swapped, starting from
                    // corner B.
                    tmp0 = b + e;
                    tmp1 = a + d;
                    if (tmp1 > tmp0)
                    {
                        numer = tmp1 - tmp0;
                        denom = a - 2 * b + c;
                        if (numer >= denom)
                        {
                            t = 1;
                            s = 0;
                            squaredDistance = c + 2 * e + f;
                        }
                        else
                        {
                            t = numer / denom;
                            s = 1 - t;
                            squaredDistance = GetSquaredDistance(a, b, c, d, e, f, s, t);
                        }
                    }
                    else
                    {
                        t = 0;
                        if (tmp1 <= 0)
                        {
                            s = 1;
                            squaredDistance = a + 2 * d + f;
                        }
                        else if (d >= 0)
                        {
                            s = 0;
                            squaredDistance = f;
                        }
                        else
                        {
                            s = -d / a;
                            squaredDistance = d * s + f;
                        }
                    }
                }    // of region 6
                else  // region 1
                {
                    // Region 1 clamps to edge BC. Example: with the same triangle and P(2,0,0),
                    // a=1, b=0, c=1, d=−2, e=0, f=4, det=1, s=2 and t=0. Then numer=3 and denom=2,
                    // so s=1, t=0 and Q = 1 − 4 + 4 = 1, which is the squared distance to B.
                    numer = c + e - b - d;
                    if (numer <= 0)
                    {
                        s = 0;
                        t = 1;
                        squaredDistance = c + 2 * e + f;
                    }
                    else
                    {
                        denom = a - 2 * b + c;
                        if (numer >= denom)
                        {
                            s = 1;
                            t = 0;
                            squaredDistance = a + 2 * d + f;
                        }
                        else
                        {
                            s = numer / denom;
                            t = 1 - s;
                            squaredDistance = GetSquaredDistance(a, b, c, d, e, f, s, t);
                        }
                    }
                } // of region 1
            }

            // After the branches above, s and t are in triangle-parameter form, each between 0 and
            // 1 with s + t at most 1.
            sParameter = s;
            tParameter = t;
            // The absolute value is returned, so a slightly negative result from float rounding in
            // the quadratic comes back positive.
            return Math.Abs(squaredDistance);
        }

        private static float GetSquaredDistance(float a, float b, float c, float d, float e, float f, float s, float t)
        {
            // Expands Q(s, t) = a s² + 2b s t + c t² + 2d s + 2e t + f. It is used where the
            // minimum lies partway along edge BC and no shorter closed form is written.
            return s * (a * s + b * t + 2 * d) + t * (b * s + c * t + 2 * e) + f;
        }
    }
}
