using Microsoft.Xna.Framework;
using FenmeNia.Entities.CollisionShapes;

namespace FenmeNia.Entities.GameEntities
{
    /// <summary>
    /// A branch of the scene detail tree which holds children links
    /// </summary>
    class Branch
    {
        /// <summary>
        /// The plane on which this branch is split
        /// </summary>
        Planes plane;

        /// <summary>
        /// The splitting point of this branch; we will divide below from above this point
        /// </summary>
        float splittingPoint;

        /// <summary>
        /// The two children of this branch (lower then upper bound); the indices of the child arrays
        /// </summary>
        ushort[] children;

        /// <summary>
        /// The two children of this branch (lower then upper bound); this branches child arrays contain Leaf objects
        /// </summary>
        ushort[] leaves;
        #region Properties
        /// <summary>
        /// The two children of this branch (only valid if not both children are leaves)
        /// First entry is lower bound, second the upper bound child
        /// </summary>
        public ushort[] Children
        {
            // Null when the branch ends in leaves; then Leaves holds the two indices instead.
            get { return children; }
        }

        /// <summary>
        /// The two children of this branch (only valid if both children are leaves and pointing at the same leaf)
        /// First entry is lower bound, second the upper bound child
        /// </summary>
        public ushort[] Leaves
        {
            get { return leaves; }
        }

        /// <summary>
        /// The point to divide upper from lower branch
        /// </summary>
        public float SplittingPoint
        {
            get { return splittingPoint; }
        }

        /// <summary>
        /// The plane to divide upper from lower branch
        /// </summary>
        public Planes Plane
        {
            get { return plane; }
        }
        #endregion


        #region Construction
        /// <summary>
        /// Creates a branch object
        /// </summary>
        /// <param name="plane">The plane to split with</param>
        /// <param name="splittingPoint">The splitting point in space on the plane</param>
        /// <param name="children">The two children</param>
        /// <param name="leaves">The two leaf children</param>
        public Branch(Planes plane, float splittingPoint, ushort[] children, ushort[] leaves)
        {
            this.plane = plane;
            this.splittingPoint = splittingPoint;
            this.children = children;
            this.leaves = leaves;
        }
        #endregion



        #region Class methods
        /// <summary>
        /// Determine divided space collision
        /// </summary>
        /// <param name="point">The point to test</param>
        /// <param name="radius">The radius of the test point (e.g. bounding sphere)</param>
        /// <returns>Whether that point lies in the lower child (0), upper child (1) or both (2)</returns>
        public byte IsPointInLowerChild(Vector3 point, float radius)
        {
            #region Switch to plane
            // Result 2 means the sphere straddles the plane and both children must be searched;
            // touching the plane exactly also counts as both.
            switch (plane)
            {
                case Planes.X:
                    {
                        if (point.X + radius < (this.splittingPoint))
                        {
                            return 0;
                        }
                        else if (point.X - radius > this.splittingPoint)
                        {
                            return 1;
                        }
                        return 2;
                    }

                case Planes.Y:
                    {
                        if (point.Y + radius < (this.splittingPoint))
                        {
                            return 0;
                        }
                        else if (point.Y - radius > this.splittingPoint)
                        {
                            return 1;
                        }
                        return 2;
                    }
                default: // Default is Z axis!
                    {
                        if (point.Z + radius < (this.splittingPoint))
                        {
                            return 0;
                        }
                        else if (point.Z - radius > this.splittingPoint)
                        {
                            return 1;
                        }
                        return 2;
                    }
            }
            #endregion
        }
        /// <summary>
        /// Determine AABox divided space collision
        /// </summary>
        /// <param name="box">The box to test</param>
        /// <returns>Whether that box lies in both children (2), left child (0) or right child (1)</returns>
        public byte ChildrenIntersectingAABox(CollisionAxisAlignedBox box)
        {
            #region Switch to plane
            // Unlike the point test, a box whose minimum equals the splitting point is reported as
            // upper only.
            switch (plane)
            {
                case Planes.X:
                    {
                        if (box.Min.X < this.splittingPoint)
                        {
                            if (box.Max.X > this.splittingPoint)
                            {
                                return 2; // Inside both sides
                            }
                            return 0; // Inside left
                        }
                        return 1; // Inside right
                    }

                case Planes.Y:
                    {
                        if (box.Min.Y < this.splittingPoint)
                        {
                            if (box.Max.Y > this.splittingPoint)
                            {
                                return 2; // Inside both sides
                            }
                            return 0; // Inside left
                        }
                        return 1; // Inside right
                    }
                default: // This is Z axis!
                    {
                        if (box.Min.Z < this.splittingPoint)
                        {
                            if (box.Max.Z > this.splittingPoint)
                            {
                                return 2; // Inside both sides
                            }
                            return 0; // Inside left
                        }
                        return 1; // Inside right
                    }
            }
            #endregion
        }
        #endregion
    }
}
