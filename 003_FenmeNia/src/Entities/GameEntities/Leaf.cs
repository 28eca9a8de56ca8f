using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using FenmeNia.Entities.CollisionShapes;

namespace FenmeNia.Entities.GameEntities
{
    /// <summary>
    /// A leaf class, having pointers to triangles, used for detail trees
    /// </summary>
    class Leaf
    {
        private ushort[] triangles;
        #region Properties
        /// <summary>
        /// A set of triangles, given as indices
        /// </summary>
        public ushort[] Triangles
        {
            get { return triangles; }
        }
        #endregion


        #region Construction
        /// <summary>
        /// Creates a leaf object
        /// </summary>
        public Leaf(List<ushort> triangles)
        {
            // The build list is copied into a fixed array, so later changes to the list do not
            // affect the leaf.
            this.triangles = new ushort[triangles.Count];
            triangles.CopyTo(this.triangles);
        }
        #endregion
    }
}
