using System.Collections.Generic;

using Microsoft.Xna.Framework;
using FenmeNia.Entities.CollisionShapes;

namespace FenmeNia.Entities.GameEntities
{
    /// <summary>
    /// A build leaf object, used to create detail trees
    /// </summary>
    class BuildLeaf
    {
        /// <summary>
        /// The triangles of this leaf
        /// </summary>
        public List<ushort> triangles;
    }

}
