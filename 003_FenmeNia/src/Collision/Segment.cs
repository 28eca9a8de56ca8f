using Microsoft.Xna.Framework;
using AdvancedModelSystem;
using FenmeNia.Entities.CollisionShapes;

namespace FenmeNia.Collision
{
    /// <summary>
    /// Contains a 3d information about an object in the world's collideability.
    /// </summary>
    public struct Segment
    {
        /// <summary>
        /// Start of the segment.
        /// </summary>
        public Vector3 Origin;

        /// <summary>
        /// Offset from the start to the end of the segment.
        /// </summary>
        public Vector3 Delta;

        /// <summary>
        /// Distance from origin to end.
        /// </summary>
        public float Length;

        /// <summary>
        /// Axis aligned bounding box of the object.
        /// </summary>
        public CollisionAxisAlignedBox AABox;

        /// <summary>
        /// Describes an object by it's delta and origin.
        /// </summary>
        /// <param name="origin"></param>
        /// <param name="delta"></param>
        public Segment(Vector3 origin, Vector3 delta)
        {
            // Length is computed once here; changing Delta or Origin later does not update Length,
            // and AABox is only refreshed by ResetAABox.
            this.Origin = origin;
            this.Delta = delta;
            Length = Delta.Length();
            // The box starts inverted, with Min at +infinity and Max at -infinity, so the first
            // Min/Max pass takes the segment's own endpoints exactly.
            AABox = new CollisionAxisAlignedBox(
                new Vector3(float.PositiveInfinity),
                new Vector3(float.NegativeInfinity));
            AddToBoundingBox(ref AABox);
        }

        /// <summary>
        /// Calculate specific location between the origin and end using it's direction and length.
        /// </summary>
        /// <param name="t">In ratio number, with 0 being origin and 1 being end.</param>
        /// <param name="point">Resulting point.</param>
        public void GetPoint(float t, out Vector3 point)
        {
            // The point is Origin + t * Delta. t is not clamped, so a value outside 0..1 gives a
            // point on the line beyond the segment. For example, t = 0.5 with Origin (0,0,0) and
            // Delta (4,2,0) gives (2,1,0).
            point = new Vector3(t * Delta.X, t * Delta.Y, t * Delta.Z);
            point.X += Origin.X;
            point.Y += Origin.Y;
            point.Z += Origin.Z;
        }

        public Vector3 GetPoint(float t)
        {
            Vector3 temp = new Vector3(t * Delta.X, t * Delta.Y, t * Delta.Z);
            temp.X += Origin.X;
            temp.Y += Origin.Y;
            temp.Z += Origin.Z;
            return temp;
        }

        /// <summary>
        /// Get the position of the end of the segment.
        /// </summary>
        /// <returns>Position of the end.</returns>
        public Vector3 GetEnd()
        {
            return new Vector3(Delta.X + Origin.X,
                Delta.Y + Origin.Y, Delta.Z + Origin.Z);
        }

        /// <summary>
        /// This must be called after Origin or Delta change. It clears the box to its initial state
        /// and then refits it to both endpoints.
        /// </summary>
        public void ResetAABox()
        {
            AABox.SetToInitial();
            AddToBoundingBox(ref AABox);
        }

        /// <summary>
        /// Recalculates the bounding area of the object.
        /// </summary>
        /// <param name="bb">Bounding box used.</param>
        public void AddToBoundingBox(ref CollisionAxisAlignedBox bb)
        {
            // This only grows bb and never shrinks it, so a shared box can gather several
            // segments. Both the origin and the end must be folded in because Delta may be
            // negative on any axis.
            Vector3 end = GetEnd();
            Vector3.Min(ref bb.Min, ref Origin, out bb.Min);
            Vector3.Max(ref bb.Max, ref Origin, out bb.Max);
            Vector3.Min(ref bb.Min, ref end, out bb.Min);
            Vector3.Max(ref bb.Max, ref end, out bb.Max);
        }
    }
}
