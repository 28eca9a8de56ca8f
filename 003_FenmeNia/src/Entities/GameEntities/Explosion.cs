using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using FenmeNia.Entities;
using FenmeNia.Entities.CollisionShapes;

namespace FenmeNia.Entities.GameEntities
{
    /// <summary>
    /// Explosion collides only through its outer sphere; the inner shape list is empty.
    /// </summary>
    public class Explosion : CollidableEntity
    {
        /// <summary>
        /// Radius of the explosion.
        /// </summary>
        public float Radius
        {
            get { return outerCollisionSphere.Radius; }
        }

        /// <summary>
        /// Constructor.
        /// Set radius and world position.
        /// </summary>
        public Explosion(Matrix world, float radius)
            : base(new List<CollisionShape>(), new CollisionSphere(radius, world))
        {
            CurrentWorld = world;
            // Drawn blue at full alpha.
            colour = new Vector4(0, 0, 1, 1);
        }

        /// <summary>
        /// Scale and apply to world.
        /// </summary>
        public override float Scale
        {
            get { return base.Scale; }
            set
            {
                // The new scale is stored before the world is reapplied.
                base.Scale = value;
                ApplyChangesToWorld();
            }
        }

        /// <summary>
        /// Draw the collision sphere.
        /// </summary>
        public void Draw(ref GraphicsDevice device, ref Effect effect)
        {
            outerCollisionSphere.Draw(ref device, ref effect, colour);
        }
    }
}
