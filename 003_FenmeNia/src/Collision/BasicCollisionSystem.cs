/*
 * Finds and responds to collisions between collidable entities, choosing a tester by the pair of
 * shape types involved. The static constructor fills a table of testers keyed by shape-type pair,
 * registering each tester under both orders so a lookup works whichever shape comes first.
 * TestTargetWithEntities runs TestTargetWithSingleEntity for every entity. That method does a
 * cheap outer-sphere check at the target's moved position, and only on a hit runs
 * TestDetailedCollision over every pair of shapes. Each hit calls the target's CollisionResponse
 * with the same ref position, velocity, rotation and actions, so any change it makes is seen by
 * every later test in the same call.
 */
using Microsoft.Xna.Framework;

using FenmeNia.Entities.CollisionShapes;
using FenmeNia.Entities.GameEntities;
using FenmeNia.Collision.CollisionTests;
using FenmeNia.Entities;

namespace FenmeNia.Collision
{
    public static class BasicCollisionSystem
    {
        static BasicCollisionSystem()
        {
            collisionTesters = new System.Collections.Generic.Dictionary<int, CollisionTester>();
            RegisterCollisionTester(BoxBoxCollisionTester.Singleton);
            RegisterCollisionTester(SphereBoxCollisionTester.Singleton);
            RegisterCollisionTester(SphereSphereCollisionTester.Singleton);
            RegisterCollisionTester(SpherePlaneCollisionTester.Singleton);
            RegisterCollisionTester(SphereMeshCollisionTester.Singleton);
        }
        public static void RegisterCollisionTester(CollisionTester tester)
        {
            // Both orders are stored so a Sphere/Box tester also answers a Box/Sphere lookup. When
            // a key is already taken, the first tester registered keeps it and later ones are
            // skipped without notice. For Sphere/Sphere both keys are equal, so the second add is
            // skipped.
            int testerKey = GetCollisionTesterKey(tester.Type1, tester.Type2);
            int swappedKey = GetCollisionTesterKey(tester.Type2, tester.Type1);
            if(!collisionTesters.ContainsKey(testerKey))
                collisionTesters.Add(testerKey, tester);
            if(!collisionTesters.ContainsKey(swappedKey))
                collisionTesters.Add(swappedKey, tester);
        }
        private static int GetCollisionTesterKey(CollisionShapeType type1, CollisionShapeType type2)
        {
            // Packs the first type into the high 16 bits and the second into the low 16, so the
            // order matters. For example, values 1 and 2 give 0x10002, and swapped they give
            // 0x20001. The pairs stay distinct while each value fits in 16 bits.
            return (((int)type1) << 16 | ((int)type2));
        }
        public static bool TestTargetWithEntities(Vector3 oldPos, Vector3 oldVel, ref Vector3 pos, ref Vector3 velocity, ref Quaternion rotation, ref ActionStates actions, CollidableEntity target, CollidableEntity[] entities, CollisionTypes collisionType, float elapsedTime)
        {
            bool isCollision = false;
            
            for (int i = 0; i < entities.Length; i++)
            {
                if (collisionType == CollisionTypes.cameraFull)
                {
                    // Only for cameraFull tests, the index of the entity about to be tested is
                    // left in target.contactMesh. After the loop it holds the last index.
                    target.contactMesh = i;
                }
                // There is no early exit: every entity is tested, and one hit keeps the result
                // true.
                if (TestTargetWithSingleEntity(oldPos, oldVel, ref pos, ref velocity, ref rotation, ref actions, target, entities[i], collisionType, elapsedTime))
                    isCollision = true;
            }
            return isCollision;
        }
        public static bool TestTargetWithSingleEntity(Vector3 oldPos, Vector3 oldVel, ref Vector3 pos, ref Vector3 velocity, ref Quaternion rotation, ref ActionStates actions, CollidableEntity target, CollidableEntity entity, CollisionTypes collisionType, float elapsedTime)
        {
            // Shifts the target's outer sphere by pos - oldPos, so the check uses where the target
            // is moving to rather than its stored state. Only the radius is used here, not the
            // entity's scale.
            CollisionSphere outerCollisionSphere = new CollisionSphere(target.OuterCollisionSphere.Radius, Matrix.CreateTranslation(target.OuterCollisionSphere.actualState.Position + pos - oldPos));

            //If outer collision spheres hit
            if (SphereSphereCollisionTester.Singleton.ShapeCollisionTest(outerCollisionSphere, entity.OuterCollisionSphere) == 1)
            {
                // Reached only when the overlap test without normals returns 1.
                return TestDetailedCollision(oldPos, oldVel, ref pos, ref velocity, ref rotation, ref actions, target, entity, collisionType, elapsedTime);
            }
            return false;
        }

        public static bool TestDetailedCollision(Vector3 oldPos, Vector3 oldVel, ref Vector3 pos, ref Vector3 velocity, ref Quaternion rotation, ref ActionStates actions, CollidableEntity entity1, CollidableEntity entity2, CollisionTypes collisionType, float timeElapsed)
        {
            CollisionTester tester;
            bool isCollision = false;

            // loop over all the collision shapes for both objects to detect collisions
            for (int i = 0; i < entity1.CollisionShapes.Count; i++)
            {
                CollisionShape shape1 = entity1.CollisionShapes[i];
                // Each of entity1's shapes gets the entity's scale, and previous and current
                // positions from oldPos and pos with the same rotation. Swept testers such as the
                // sphere-mesh one need both positions. entity2's shapes are used with whatever
                // state they already hold.
                shape1.Scale = entity1.Scale;
                shape1.previousSimulationState.Position = entity1.GetCollisionShapePosition(i, oldPos, rotation);
                shape1.simulationState.Position = entity1.GetCollisionShapePosition(i, pos, rotation);
                for (int j = 0; j < entity2.CollisionShapes.Count; j++)
                {
                    CollisionShape shape2 = entity2.CollisionShapes[j];
                    int key = GetCollisionTesterKey(shape1.Type, shape2.Type);
                    // Shape pairs with no registered tester are skipped, and they count as no
                    // collision.
                    if (collisionTesters.TryGetValue(key, out tester))
                    {
                        Vector3 shape1CollisionNormal, shape2CollisionNormal;

                        float intersection;
                        if (tester.TestCollision(shape1, shape2, out shape1CollisionNormal, out shape2CollisionNormal, out intersection) == 1)
                        {
                            // Only shape2's normal is passed on. shape1's positions were set
                            // before this inner loop, so if the response changes pos, the
                            // remaining shapes of entity2 are still tested against the old
                            // position; the change only shows for the next shape of entity1.
                            entity1.CollisionResponse(oldVel, ref pos, ref velocity, ref rotation, ref actions, ref shape2CollisionNormal, ref intersection, collisionType, timeElapsed);
                            isCollision = true;
                        }
                    }
                }
            }
            return isCollision;
        }

        /// <summary>
        /// Lookup table keyed by GetCollisionTesterKey. It is filled once by the static constructor
        /// and can be extended through RegisterCollisionTester.
        /// </summary>
        private static System.Collections.Generic.Dictionary<int, CollisionTester> collisionTesters = null;
    }
}
