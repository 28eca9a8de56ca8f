using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using FenmeNia.Entities.CollisionShapes;

namespace FenmeNia.Entities.GameEntities
{
    /// <summary>
    /// A build branch object, used to create detail trees
    /// </summary>
    class BuildBranch
    {
        #region Class variables

        // Some useful variables - used l to accomodate in space
        private static List<Vector3> centres;
        private static Vector3 delta;
        private static Vector3 min;
        private static Vector3 max;
        private static Vector3 maxmin;
        private static Vector3 minmax;

        // Midpoint indices
        static int median, upperMedian, lowerMedian = 0;

        /// <summary>
        /// The plane on which this branch is split
        /// </summary>
        public Planes plane;

        /// <summary>
        /// The splitting point of this branch; we will divide below from above this point
        /// </summary>
        public float splittingPoint;

        /// <summary>
        /// The two children of this branch (lower then upper bound); the indices of the child arrays
        /// </summary>
        public ushort[] children;

        /// <summary>
        /// The two children of this branch (lower then upper bound); this branches child arrays contain Leaf objects
        /// </summary>
        public ushort[] childLeaves;

        /// <summary>
        /// The triangles of this branch; either shared with sibling or been passed to children
        /// </summary>
        public IList<ushort> triangles;
        #endregion


        
        #region Class methods
        /// <summary>
        /// Adds two new children, which consume from siblings
        /// </summary>
        /// <param name="branches">The set of branches which is common for a tree layer</param>
        /// <param name="leaves">The set of leaves which is common for a tree layer</param>
        /// <param name="triangleBoxes">The collision boxes of the set of triangles</param>
        /// <param name="triangleCentres">The collision centres of the set of triangles</param>
        /// <param name="currentDepth">The current layer of the tree</param>
        /// <param name="maxDepth">The maximum detail layer specifier</param>
        public void CreateChildren(ref List<BuildBranch> branches, ref List<BuildLeaf> leaves, ref CollisionAxisAlignedBox[] triangleBoxes, ref List<Vector3> triangleCentres, byte currentDepth, byte maxDepth)
        {
            // Have we reached maximum detail?
            if(currentDepth == maxDepth || this.triangles.Count < 20)
            {  // This is now a leaf
                // Depth limit or fewer than 20 triangles makes this node a leaf pair split by its
                // own plane and splitting point.
                this.childLeaves = new ushort[2];
                this.childLeaves[0] = (ushort)leaves.Count;
                leaves.Add(new BuildLeaf());
                leaves[this.childLeaves[0]].triangles = new List<ushort>();
                this.childLeaves[1] = (ushort)leaves.Count;
                leaves.Add(new BuildLeaf());
                leaves[this.childLeaves[1]].triangles = new List<ushort>();

                // Move all triangles (which should be all) in both leaves
                for (int i = this.triangles.Count - 1; i >= 0; i--)
                {
                    AddToLeaves(ref leaves, ref triangleBoxes[this.triangles[i]], this.triangles[i]);
                }
                // The triangle list is released once distributed; callers must not read triangles
                // of a processed branch.
                this.triangles.Clear();
                this.triangles = null;
                return;
            }

            this.children = new ushort[2];
            // Children are appended to the shared list and referenced by index, which is cast to
            // ushort, so the list size must stay within 65535.
            this.children[0] = (ushort)branches.Count;
            branches.Add(new BuildBranch());
            branches[this.children[0]].triangles = new List<ushort>();
            this.children[1] = (ushort)branches.Count;
            branches.Add(new BuildBranch());
            branches[this.children[1]].triangles = new List<ushort>();


            // Move all triangles (which should be all) in both children
            for (int i = this.triangles.Count - 1; i >= 0; i--)
            {
                // A triangle crossing the split is added to both children, so the total count can
                // grow per level.
                AddToChildren(ref branches, ref triangleBoxes[this.triangles[i]], this.triangles[i]);
            }

            // Reset plane and re-try if all triangles would go to one child...
            if (branches[this.children[0]].triangles.Count == 0 || branches[this.children[1]].triangles.Count == 0)
            {
                // If one side is empty the split is useless; cycle through the other two axes
                // before giving up.
                plane = (Planes)(((int)plane + 1) % 3);
                FindMedian(ref triangleCentres, plane);

                // Clear out all triangles from children
                branches[this.children[0]].triangles.Clear();
                branches[this.children[1]].triangles.Clear();

                // Move all triangles (which should be all) in both children
                for (int i = this.triangles.Count - 1; i >= 0; i--)
                {
                    AddToChildren(ref branches, ref triangleBoxes[this.triangles[i]], this.triangles[i]);
                }

                // Reset plane and re-try if all triangles would go to one child...
                if (branches[this.children[0]].triangles.Count == 0 || branches[this.children[1]].triangles.Count == 0)
                {
                    plane = (Planes)(((int)plane + 1) % 3);
                    FindMedian(ref triangleCentres, plane);

                    // Clear out all triangles from children
                    branches[this.children[0]].triangles.Clear();
                    branches[this.children[1]].triangles.Clear();

                    // Move all triangles (which should be all) in both children
                    for (int i = this.triangles.Count - 1; i >= 0; i--)
                    {
                        AddToChildren(ref branches, ref triangleBoxes[this.triangles[i]], this.triangles[i]);
                    }

                    // Reset plane and re-try if all triangles would go to one child...
                    if (branches[this.children[0]].triangles.Count == 0 || branches[this.children[1]].triangles.Count == 0)
                    {
                        // Not happening - make all the triangles go to both leaves
                        // Clear out all triangles from children
                        branches[this.children[0]].triangles.Clear();
                        branches[this.children[1]].triangles.Clear();

                        // Remove the higher index first so the lower index stays valid; this works
                        // because the two children were just appended last.
                        branches.RemoveAt(this.children[1]);
                        branches.RemoveAt(this.children[0]);
                        this.children.Initialize();
                        this.children = null;

                        // This is now a leaf
                        this.childLeaves = new ushort[2];
                        this.childLeaves[0] = (ushort)leaves.Count;
                        leaves.Add(new BuildLeaf());
                        leaves[this.childLeaves[0]].triangles = new List<ushort>();
                        this.childLeaves[1] = (ushort)leaves.Count;
                        leaves.Add(new BuildLeaf());
                        leaves[this.childLeaves[1]].triangles = new List<ushort>();

                        // Move all triangles (which should be all) in both leaves.- - -
                        // We go through the triangle array backwards to save RAM, when we will delete the array
                        // Saving RAM is always a good thing on Windows Phone...
                        for (int i = this.triangles.Count - 1; i >= 0; i--)
                        {
                            AddToLeaves(ref leaves, ref triangleBoxes[this.triangles[i]], this.triangles[i]);
                        }
                        this.triangles.Clear();
                        this.triangles = null;
                        return;
                    }
                }
            }

            // Clear our triangle array, save RAM...
            this.triangles.Clear();
            this.triangles = null;
            // The children pick their own plane and splitting point before recursing, passing this
            // branch so they can avoid repeating its split.
            branches[this.children[0]].FindMedian(ref triangleBoxes, ref triangleCentres, this);
            branches[this.children[1]].FindMedian(ref triangleBoxes , ref triangleCentres, this);

            // Recursion is depth first; all lower child descendants are appended before the upper
            // child is processed.
            branches[this.children[0]].CreateChildren(ref branches, ref leaves, ref triangleBoxes, ref triangleCentres, (byte) (currentDepth + 1), maxDepth);
            branches[this.children[1]].CreateChildren(ref branches, ref leaves, ref triangleBoxes, ref triangleCentres, (byte)(currentDepth + 1), maxDepth);
        }

        /// <summary>
        /// Finds the median of the given triangle centres given their own indices
        /// </summary>
        /// <param name="triangleCentres">The centres of the triangles in world-space</param>
        /// <param name="plane">The plane along which the median is searched</param>
        public void FindMedian(ref List<Vector3> triangleCentres, Planes plane)
        {
            // Assign triangle centres
            for (int i = this.triangles.Count - 1; i >= 0; i--)
            {
                // The shared static centres list is filled by the other FindMedian overload; this
                // one only adds to it, so on a retry the new centres are appended to the old ones.
                centres.Add(triangleCentres[this.triangles[i]]);
            }

            // Convert to axis medians (we can use the same information in different axes)
            centres.Sort(Global.Vector3Comparers[(byte)plane]);

            // Find the mid points
            median = this.triangles.Count / 2;
            lowerMedian = (median > 0) ? median - 1 : median;
            upperMedian = (median < (this.triangles.Count - 1)) ? median + 1 : median;

            switch (plane)
            {
                case Planes.X:
                    this.splittingPoint = (centres[lowerMedian].X + centres[upperMedian].X) / 2f;
                    break;
                case Planes.Y:
                    this.splittingPoint = (centres[lowerMedian].Y + centres[upperMedian].Y) / 2f;
                    break;
                default: // Default is Z axis!
                    this.splittingPoint = (centres[lowerMedian].Z + centres[upperMedian].Z) / 2f;
                    break;
            }
        }
        /// <summary>
        /// Finds the median of the given triangle centres given their own indices (this call is to allow for plane selection)
        /// </summary>
        /// <param name="triangleBoxes">The set of bounding volumes of the triangles to use</param>
        /// <param name="triangleCentres">The centres of the triangles in world-space</param>
        /// <param name="parent">The previous branch, which we can check if the same plane might be used</param>
        public void FindMedian(ref CollisionAxisAlignedBox[] triangleBoxes, ref List<Vector3> triangleCentres, BuildBranch parent)
        {
            // Sort dimensions first
            // Find minimum and maximum points
            delta = Vector3.Zero;
            min = new Vector3(float.PositiveInfinity);
            minmax = min;
            max = new Vector3(float.NegativeInfinity);
            maxmin = max;
            // These statics make tree building non-reentrant: two trees cannot be built at the
            // same time.
            centres = new List<Vector3>(this.triangles.Count);
            for (int i = this.triangles.Count - 1; i >= 0; i--)
            {
                min = Vector3.Min(triangleBoxes[this.triangles[i]].Min, min);
                minmax = Vector3.Min(triangleBoxes[this.triangles[i]].Max, minmax);
                max = Vector3.Max(triangleBoxes[this.triangles[i]].Max, max);
                maxmin = Vector3.Max(triangleBoxes[this.triangles[i]].Min, maxmin);
            }
            // Spread per axis is the larger of the gap between the highest box maximum and the
            // lowest box maximum, or the highest box minimum and the lowest box minimum; the axis
            // with the largest spread is split.
            delta = Vector3.Max(max - minmax, maxmin - min);
            if (delta.X > delta.Y)
            {
                if (delta.X > delta.Z)
                {
                    plane = Planes.X;
                }
                else
                {
                    plane = Planes.Z;
                }
            }
            else if (delta.Y > delta.Z)
            {
                plane = Planes.Y;
            }
            else
            {
                plane = Planes.Z;
            }

            FindMedian(ref triangleCentres, plane);

            // Override plane...
            if (parent != null)
            {
                // A split identical to the parent's would send everything to one side again, so
                // move to the next axis and take the plain median centre.
                if (this.splittingPoint == parent.splittingPoint && this.plane == parent.plane)
                {
                    plane = (Planes)(((int)plane + 1) % 3);
                    centres.Sort(Global.Vector3Comparers[(byte)plane]);
                    switch(plane)
                    {
                        case Planes.X:
                            this.splittingPoint = centres[this.triangles.Count / 2].X;
                            break;
                        case Planes.Y:
                            this.splittingPoint = centres[this.triangles.Count / 2].Y;
                            break;
                        default: // Default is Z axis
                            this.splittingPoint = centres[this.triangles.Count / 2].Z;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Add a triangle to children
        /// </summary>
        /// <param name="branches">The set of available branches</param>
        /// <param name="box">The collision box of the triangles</param>
        /// <param name="index">The triangle of which the bounding box is given</param>
        private void AddToChildren(ref List<BuildBranch> branches, ref CollisionAxisAlignedBox box, ushort index)
        {

            #region Switch to plane
            switch (this.plane)
            {
                case Planes.X:
                    {
                        // Ties at the splitting point go to the lower side, so a box touching the
                        // plane only from below is not duplicated.
                        if (box.Min.X <= this.splittingPoint)
                        {
                            // Triangle belongs to left branch
                            branches[this.children[0]].triangles.Add(index);

                            if (box.Max.X > this.splittingPoint)
                            {
                                // Also belongs to right branch
                                branches[this.children[1]].triangles.Add(index);
                            }
                        }
                        else
                        {
                            // Triangle belongs to right branch only
                            branches[this.children[1]].triangles.Add(index);
                        }
                    }break;

                case Planes.Y:
                    {
                        if (box.Min.Y <= this.splittingPoint)
                        {
                            // Triangle belongs to left branch
                            branches[this.children[0]].triangles.Add(index);

                            if (box.Max.Y > this.splittingPoint)
                            {
                                // Also belongs to right branch
                                branches[this.children[1]].triangles.Add(index);
                            }
                        }
                        else
                        {
                            // Triangle belongs to right branch only
                            branches[this.children[1]].triangles.Add(index);
                        }
                    } break;

                case Planes.Z:
                    {
                        if (box.Min.Z <= this.splittingPoint)
                        {
                            // Triangle belongs to left branch
                            branches[this.children[0]].triangles.Add(index);

                            if (box.Max.Z > this.splittingPoint)
                            {
                                // Also belongs to right branch
                                branches[this.children[1]].triangles.Add(index);
                            }
                        }
                        else
                        {
                            // Triangle belongs to right branch only
                            branches[this.children[1]].triangles.Add(index);
                        }
                    } break;
            }
            #endregion
        }

        /// <summary>
        /// Add a triangle to leaves
        /// </summary>
        /// <param name="leaves">The set of available leaves</param>
        /// <param name="box">The collision box of the triangles</param>
        /// <param name="index">The triangle of which the bounding box is given</param>
        private void AddToLeaves(ref List<BuildLeaf> leaves, ref CollisionAxisAlignedBox box, ushort index)
        {
            #region Switch to plane
            switch (this.plane)
            {
                case Planes.X:
                    {
                        // Same distribution rule as AddToChildren, but into the two leaf lists.
                        if (box.Min.X <= this.splittingPoint)
                        {
                            // Triangle belongs to left branch
                            leaves[this.childLeaves[0]].triangles.Add(index);

                            if (box.Max.X > this.splittingPoint)
                            {
                                // Also belongs to right branch
                                leaves[this.childLeaves[1]].triangles.Add(index);
                            }
                        }
                        else
                        {
                            // Triangle belongs to right branch only
                            leaves[this.childLeaves[1]].triangles.Add(index);
                        }
                    }
                    break;

                case Planes.Y:
                    {
                        if (box.Min.Y <= this.splittingPoint)
                        {
                            // Triangle belongs to left branch
                            leaves[this.childLeaves[0]].triangles.Add(index);

                            if (box.Max.Y > this.splittingPoint)
                            {
                                // Also belongs to right branch
                                leaves[this.childLeaves[1]].triangles.Add(index);
                            }
                        }
                        else
                        {
                            // Triangle belongs to right branch only
                            leaves[this.childLeaves[1]].triangles.Add(index);
                        }
                    }
                    break;

                case Planes.Z:
                    {
                        if (box.Min.Z <= this.splittingPoint)
                        {
                            // Triangle belongs to left branch
                            leaves[this.childLeaves[0]].triangles.Add(index);

                            if (box.Max.Z > this.splittingPoint)
                            {
                                // Also belongs to right branch
                                leaves[this.childLeaves[1]].triangles.Add(index);
                            }
                        }
                        else
                        {
                            // Triangle belongs to right branch only
                            leaves[this.childLeaves[1]].triangles.Add(index);
                        }
                    }
                    break;
            }
            #endregion
        }
        #endregion
    }
}
