using System;
using Microsoft.Xna.Framework;
using System.IO;
using FenmeNia.IO;

namespace FenmeNia.Entities.CollisionShapes
{
    /// <summary>
    /// Acts just like the XNA Bounding Box, except it is able to
    /// be contruscted faster and is compatible with preexisting collision
    /// detection routines
    /// </summary>
    public class CollisionAxisAlignedBox
    {
        public Vector3 Min;
        public Vector3 Max;
        private static Vector3 surfaceToPoint;

        /// <summary>
        /// Returns the centre of the bounding box
        /// </summary>
        public Vector3 Centre
        {
            // The midpoint of Min and Max. For example, Min (0,0,0) and Max (2,4,6) give (1,2,3).
            get { return (Min + Max) / 2.0f; }
        }
        
        /// <summary>
        /// Returns the extent of the bounding box
        /// </summary>
        public Vector3 Extent
        {
            get { return Max - Min; }
        }
        
        /// <summary>
        /// Constructs a collision aligned bounding box
        /// </summary>
        /// <param name="min">Minimum bounds</param>
        /// <param name="max">Maximum bounds</param>
        public CollisionAxisAlignedBox(Vector3 min, Vector3 max)
        {
            this.Min = min;
            this.Max = max;
        }

        public CollisionAxisAlignedBox(BoundingBox bBox)
        {
            this.Min = bBox.Min;
            this.Max = bBox.Max;
        }

        /// <summary>
        /// Sets the bounding box to the initial state of infinity
        /// </summary>
        public void SetToInitial()
        {
            Min.X = float.PositiveInfinity;
            Min.Y = float.PositiveInfinity;
            Min.Z = float.PositiveInfinity;
            Max.X = float.NegativeInfinity;
            Max.Y = float.NegativeInfinity;
            Max.Z = float.NegativeInfinity;
        }
        /// <summary>
        /// Returns whether or not this fully contains or intersects with another box 
        /// </summary>
        /// <returns>Contains, Disjoint or Intersects which describes the status of
        /// the two boxes' intersection property</returns>
        public ContainmentType Contains(CollisionAxisAlignedBox box)
        {
            //Determine whether Disjoint, Contains, or Instersects others in x dimension
            if (Max.X < box.Min.X || Min.X > box.Max.X)
            {
                return ContainmentType.Disjoint;
            }

            //Determine whether Disjoint, Contains, or Instersects others in y dimension
            if (Max.Y < box.Min.Y || Min.Y > box.Max.Y)
            {
                return ContainmentType.Disjoint;
            }

            //Determine whether Disjoint, Contains, or Instersects others in z dimension
            if (Max.Z < box.Min.Z || Min.Z > box.Max.Z)
            {
                return ContainmentType.Disjoint;
            }
            return ((Min.X <= box.Min.X)
                && (box.Max.X <= Max.X)
                && (Min.Y <= box.Min.Y)
                && (box.Max.Y <= Max.Y)
                && (Min.Z <= box.Min.Z)
                && (box.Max.Z <= Max.Z))
                ? ContainmentType.Contains
                : ContainmentType.Intersects;
        }
        /// <summary>
        /// Returns whether or not this fully contains or intersects with another collision frustum
        /// </summary>
        /// <param name="frustum">A collision frustum to check against the bounding box</param>
        /// <returns>Contains, Disjoint, or Intersects which describes the status of the
        /// box frustum intersection property</returns>
        public ContainmentType Contains(CollisionFrustum frustum)
        {
            if (frustum == null)
            {
                throw new ArgumentNullException("frustum", "Null Frustum was received");
            }
            if (!frustum.Intersects(this))
            {
                return ContainmentType.Disjoint;
            }
            // If any frustum corner falls outside the box, the result is Intersects. It is
            // Contains only when all corners are inside.
            foreach (Vector3 corner in frustum.Corners)
            {
                if (Contains(corner) == ContainmentType.Disjoint)
                {
                    return ContainmentType.Intersects;
                }
            }
            return ContainmentType.Contains;
        }
        /// <summary>
        /// Returns whether or not this fully contains a given point
        /// </summary>
        /// <param name="point">A point to check against the bounding box</param>
        /// <returns>Contains or Disjoint which describes the status of the 
        /// box point inclusion property</returns>
        public ContainmentType Contains(Vector3 point)
        {
            return ((((Min.X <= point.X) && (point.X <= Max.X)) && ((Min.Y <= point.Y) && (point.Y <= Max.Y))) && ((Min.Z <= point.Z) && (point.Z <= Max.Z))) ? ContainmentType.Contains : ContainmentType.Disjoint;
        }
        /// <summary>
        /// Returns the squared shortest distance from the surface of this box to a point 
        /// </summary>
        public float DistanceSquaredToPoint(Vector3 point)
        {
            float dx;
            float dy;
            float dz;
            if (point.X < Min.X)
            {
                dx = point.X - Min.X;
            }
            else if (point.X > Max.X)
            {
                dx = point.X - Max.X;
            }
            else
            {
                dx = 0f;
            }
            if (point.Y < Min.Y)
            {
                dy = point.Y - Min.Y;
            }
            else if (point.Y > Max.Y)
            {
                dy = point.Y - Max.Y;
            }
            else
            {
                dy = 0f;
            }
            if (point.Z < Min.Z)
            {
                dz = point.Z - Min.Z;
            }
            else if (point.Z > Max.Z)
            {
                dz = point.Z - Max.Z;
            }
            else
            {
                dz = 0f;
            }
            surfaceToPoint = new Vector3(dx, dy, dz);
            return surfaceToPoint.LengthSquared();
        }
        /// <summary>
        /// Determines whether, and how the box intersects with a plane
        /// </summary>
        /// <param name="plane">The plane to test</param>
        /// <returns>Where the box is in relation to the plane.</returns>
        public PlaneIntersectionType Intersects(CollisionPlane plane)
        {
            Vector3 farPoint;
            Vector3 nearPoint;

            // Find exact hit point args.
            nearPoint.X = (plane.Normal.X >= 0f) ? this.Min.X : this.Max.X;
            nearPoint.Y = (plane.Normal.Y >= 0f) ? this.Min.Y : this.Max.Y;
            nearPoint.Z = (plane.Normal.Z >= 0f) ? this.Min.Z : this.Max.Z;
            // Find furthest hit point args.
            farPoint.X = (plane.Normal.X >= 0f) ? this.Max.X : this.Min.X;
            farPoint.Y = (plane.Normal.Y >= 0f) ? this.Max.Y : this.Min.Y;
            farPoint.Z = (plane.Normal.Z >= 0f) ? this.Max.Z : this.Min.Z;
            // Perform tests.
            float res = (((plane.Normal.X * nearPoint.X) + (plane.Normal.Y * nearPoint.Y)) + (plane.Normal.Z * nearPoint.Z));
            // The box is in front when even its nearest corner is in front. Zero counts as
            // intersecting.
            if ((res + plane.D) > 0f)
            {
                // Entire box is in FRONT of this plane
                return PlaneIntersectionType.Front;
            }
            else
            {
                res = (((plane.Normal.X * farPoint.X) + (plane.Normal.Y * farPoint.Y)) + (plane.Normal.Z * farPoint.Z));
                if ((res + plane.D) < 0f)
                {
                    // Entire box is BEHIND this plane
                    return PlaneIntersectionType.Back;
                }
                // Box IS INTERSECTING this plane
                return PlaneIntersectionType.Intersecting;
            }
        }

        /// <summary>
        /// Returns the box corner furthest along the given direction, as a support function for
        /// convex collision tests.
        /// </summary>
        internal void SupportMapping(ref Vector3 vector, out Vector3 result)
        {
            result.X = (vector.X >= 0.0f) ? Max.X : Min.X;
            result.Y = (vector.Y >= 0.0f) ? Max.Y : Min.Y;
            result.Z = (vector.Z >= 0.0f) ? Max.Z : Min.Z;
        }

        /// <summary>
        /// Saves the aabox to a file in a binary format
        /// </summary>
        /// <param name="writer">Binary writer to save with</param>
        public void SaveToFile(BinaryWriter writer)
        {
            FileIO.WriteVector3(writer, this.Min);
            FileIO.WriteVector3(writer, this.Max);
        }
        /// <summary>
        /// Loads the aabox from a file in a binary format
        /// </summary>
        /// <param name="reader">Binary reader to load with</param>
        public static CollisionAxisAlignedBox LoadFromFile(BinaryReader reader)
        {
            CollisionAxisAlignedBox result = new CollisionAxisAlignedBox(Vector3.Zero, Vector3.Zero);
            result.Min = FileIO.ReadVector3(reader);
            result.Max = FileIO.ReadVector3(reader);
            return result;
        }
    }
}
