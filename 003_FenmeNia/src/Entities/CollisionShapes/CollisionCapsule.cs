/*
 * Stores a capsule's length and radius for a shape tagged as a capsule, handing the world matrix
 * to the base shape. Both values can be changed at any time through the properties.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FenmeNia.Entities.CollisionShapes
{
    public class CollisionCapsule : CollisionShape
    {
        #region Fields
        private float length;
        private float radius;
        #endregion

        #region Properties
        public float Length
        {
            get { return length; }
            set { length = value; }
        }
        public float Radius
        {
            get { return radius; }
            set { radius = value; }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Keeps the sizes exactly as given; no range check is made, so zero or negative values are
        /// stored as they are.
        /// </summary>
        public CollisionCapsule(float length, float radius, Matrix world)
            : base(CollisionShapeType.Capsule, world)
        {
            this.length = length;
            this.radius = radius;
        }
        #endregion
    }
}
