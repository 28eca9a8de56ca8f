#region Using Statements
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

using FenmeNia.Entities.CollisionShapes;
#endregion

namespace FenmeNia.Collision.CollisionTests
{
    /// <summary>
    /// An efficient CollisionTester to enable Box-Box Collisions, implemented as a singleton.
    /// </summary>
    public sealed class BoxBoxCollisionTester : CollisionTester
    {
        /// <summary>
        /// Created once by the static constructor, before the type is first used.
        /// </summary>
        private static readonly BoxBoxCollisionTester singleton;

        #region Routines to avoid Garbage Collection

        // IMPORTANT NOTES:
        // Although this may look ugly and a hack, this is a very efficient way to avoid data duplication.
        // This ensures that a fair number of commands didn't have to allocate variables onto the heap.

        private Vector3[] separatingAxes = new Vector3[15];
        /// <summary>
        /// 15 candidate axes: three face axes per box plus nine cross products of those axes. Both
        /// arrays belong to the single instance and are overwritten on every call, so tests must
        /// not overlap in time.
        /// </summary>
        private float[] overlapDepth = new float[15];
        #endregion

        static BoxBoxCollisionTester() { singleton = new BoxBoxCollisionTester(); }
        private BoxBoxCollisionTester()
            : base(CollisionShapeType.Box, CollisionShapeType.Box) { }

        /// <summary>
        /// The single instance of this tester.
        /// </summary>
        public static BoxBoxCollisionTester Singleton
        {
            get { return singleton; }
        }


        /// <summary>
        /// Checks that a given axis successfully separates the two boxes, else calculates
        /// the overlap of both boxes along the axis
        /// </summary>
        /// <param name="intersection">The overlap along the axis</param>
        /// <param name="axis">Current axis</param>
        /// <param name="box1">CollisionBox 0</param>
        /// <param name="box2">CollisionBox 1</param>
        /// <returns>True if an axis separation exists</returns>
        private static bool AreBoxesSeparated(out float intersection,
            ref Vector3 axis, CollisionBox box1, CollisionBox box2)
        {
            // Initialise data to catch separation
            float oneMin, oneMax;
            // The 0.05 tolerance means spans must be more than 0.05 apart to count as separated.
            // For example, oneMin 1.03 and twoMax 1.0 still count as overlapping.
            float twoMin, twoMax;

            // Get the span along the axis for this box
            box1.GetSpanAlongAxis(out oneMin, out oneMax, axis);

            // Get the span along the axis for the other box
            box2.GetSpanAlongAxis(out twoMin, out twoMax, axis);

            // If there's no overlap, calculate the separation and return
            if ((oneMin > (twoMax + 0.05f)) ||
                (twoMin > (oneMax + 0.05f)))
            {
                intersection = 0;
                return true;
            }

            // If there's overlap, calculate the absolute minimal overlap
            if (oneMax > twoMax && twoMin > oneMin)
                intersection = MathHelper.Min(oneMax - twoMin, twoMax - oneMin);

            else if (twoMax > oneMax && oneMin > twoMin)
                intersection = MathHelper.Min(twoMax - oneMin, oneMax - twoMin);

            else
            {
                // Else if the above tests are false, the intersection occurs because (oneMin,oneMax) and (twoMin,
                // twoMax) overlap.
                intersection = oneMax < twoMax ? oneMax : twoMax;
                // Partial overlap is the lower max minus the higher min. For example, one [0,4]
                // and two [3,8] give 4 - 3 = 1.
                intersection -= oneMin > twoMin ? oneMin : twoMin;
            }

            // Since there is overlap, the continuation indicator is returned
            return false;
        }


        /// <summary>
        /// Discovers whether a collision exists between two boxes, and returns the appropriate
        /// Collision Normal for both boxes.
        /// </summary>
        /// <param name="shape1">The first potentially colliding CollisionBox</param>
        /// <param name="shape2">The second CollisionBox to test against</param>
        /// <param name="shape1CollisionNormal">First shape's collision normal (relative to shape 
        /// 2, remember this very important piece of information)</param>
        /// <param name="shape2CollisionNormal">Second shape's collision normal (relative to shape 
        /// 1, remember this very important piece of information)</param>
        /// <returns>An sbyte representing success on the test, or a resulting detected
        /// collision situation.</returns>
        protected override sbyte ShapeCollisionTest(CollisionShape shape1, CollisionShape shape2,
            out Vector3 shape1CollisionNormal, out Vector3 shape2CollisionNormal,
            out float intersection)
        {
            // Get the two boxes
            CollisionBox box1 = shape1 as CollisionBox;
            CollisionBox box2 = shape2 as CollisionBox;

            // Looks odd I know, but this is necessary for Garbage Collector reasons.
            // The idea is to just reduce the overall max. allocated memory space during runtime.
            #region Separating Axis Test: First test for separation, then get overlaps

            // Garbage collection techniques (that don't look very proper at all)
            {
                // Box 1 Axes (coord vectors)
                separatingAxes[0] = box1.CurrentWorld.Right;
                // Basis vectors taken from the world matrix carry any scale in it, and that scale
                // is carried into the cross products below.
                separatingAxes[1] = box1.CurrentWorld.Up;
                separatingAxes[2] = box1.CurrentWorld.Backward;

                // Box 2 Axes (coord vectors)
                separatingAxes[3] = box2.CurrentWorld.Right;
                separatingAxes[4] = box2.CurrentWorld.Up;
                separatingAxes[5] = box2.CurrentWorld.Backward;

                // Box 1 Axes against Box 2 Axes (coord vectors crossed)
                Vector3.Cross(ref separatingAxes[0], ref separatingAxes[3], out separatingAxes[6]);
                Vector3.Cross(ref separatingAxes[0], ref separatingAxes[4], out separatingAxes[7]);
                Vector3.Cross(ref separatingAxes[0], ref separatingAxes[5], out separatingAxes[8]);
                Vector3.Cross(ref separatingAxes[1], ref separatingAxes[3], out separatingAxes[9]);
                Vector3.Cross(ref separatingAxes[1], ref separatingAxes[4], out separatingAxes[10]);
                Vector3.Cross(ref separatingAxes[1], ref separatingAxes[5], out separatingAxes[11]);
                Vector3.Cross(ref separatingAxes[2], ref separatingAxes[3], out separatingAxes[12]);
                Vector3.Cross(ref separatingAxes[2], ref separatingAxes[4], out separatingAxes[13]);
                Vector3.Cross(ref separatingAxes[2], ref separatingAxes[5], out separatingAxes[14]);
            }
            #endregion

            shape1CollisionNormal = Vector3.Zero;
            shape2CollisionNormal = Vector3.Zero;
            intersection = 0;

            // Any separating axis means no collision; otherwise the axis of least overlap gives the
            // normal and the depth. Cross products of parallel axes vanish and are skipped.
            int minAxis = -1;
            for (int i = 0; i < 15; i++)
            {
                if (separatingAxes[i].LengthSquared() < 1e-6f)
                    continue;
                separatingAxes[i].Normalize();
                if (AreBoxesSeparated(out overlapDepth[i], ref separatingAxes[i], box1, box2))
                    return (sbyte)0;
                if (minAxis == -1 || overlapDepth[i] < overlapDepth[minAxis])
                    minAxis = i;
            }

            // The normal points from box 1 towards box 2.
            shape1CollisionNormal = separatingAxes[minAxis];
            if (Vector3.Dot(box2.GetCentre() - box1.GetCentre(), shape1CollisionNormal) < 0)
                shape1CollisionNormal = -shape1CollisionNormal;
            shape2CollisionNormal = -shape1CollisionNormal;
            intersection = overlapDepth[minAxis];
            return (sbyte)1;
        }
    }
}
