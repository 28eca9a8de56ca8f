/*
 * Lists the collision categories and defines a base for testers that handle one ordered pair of
 * shape types. TestCollision puts the two shapes into the order the subclass expects, and the
 * normals it returns still belong to the shapes the caller passed.
 */
using Microsoft.Xna.Framework;
using FenmeNia.Entities.CollisionShapes;

namespace FenmeNia.Collision
{
    public enum CollisionTypes
    {
        cameraSimple,
        cameraFull,
        MapMesh,
        PlayerWithOctree,
        PlayerWithOUTERTriggerPoint,
        PlayerWithPlayer,
        Limbo,
        Bounce
    }

    /// <summary>
    /// Tests one pair of shape types; shapes given in the swapped order are passed on swapped.
    /// </summary>
    public abstract class CollisionTester
    {
        public const float collisionTolerance = 0.01f;
        /// <summary>
        /// Equals 0.0001, for comparisons against squared distances.
        /// </summary>
        public const float collisionToleranceSquared = collisionTolerance * collisionTolerance;

        private CollisionShapeType type1, type2;
        public CollisionShapeType Type1 { get { return type1; } }
        public CollisionShapeType Type2 { get { return type2; } }

        protected CollisionTester(CollisionShapeType type1, CollisionShapeType type2)
        {
            this.type1 = type1;
            this.type2 = type2;
        }

        /// <summary>
        /// Swaps only when shape1 is not type1 but shape2 is; when both or neither match, the
        /// shapes pass unchanged. The normal outputs are swapped too, so shape1CollisionNormal
        /// always belongs to the caller's shape1.
        /// </summary>
        public sbyte TestCollision(CollisionShape shape1, CollisionShape shape2, out Vector3 shape1CollisionNormal, out Vector3 shape2CollisionNormal, out float intersection)
        {
            if (shape1.Type != type1 && shape2.Type == type1)
                return ShapeCollisionTest(shape2, shape1, out shape2CollisionNormal, out shape1CollisionNormal, out intersection);
            return ShapeCollisionTest(shape1, shape2, out shape1CollisionNormal, out shape2CollisionNormal, out intersection);
        }

        protected abstract sbyte ShapeCollisionTest(CollisionShape shape1, CollisionShape shape2, out Vector3 shape1CollisionNormal, out Vector3 shape2CollisionNormal, out float intersection);
    }
}
