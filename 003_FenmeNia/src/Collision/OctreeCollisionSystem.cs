using Microsoft.Xna.Framework;
using FenmeNia.Entities;
using FenmeNia.Entities.CollisionShapes;
using FenmeNia.Entities.GameEntities;

namespace FenmeNia.Collision
{
    /// <summary>
    /// Collides a target with the level's mesh parts that the octree finds around its move.
    /// </summary>
    public static class OctreeCollisionSystem
    {
        private static ushort[] meshParts = new ushort[1024];
        private static CollisionAxisAlignedBox box = new CollisionAxisAlignedBox(Vector3.Zero, Vector3.Zero);

        /// <summary>
        /// contactMeshPart becomes the index of the last part hit; it is left as it was on no hit.
        /// </summary>
        public static bool TestTargetWithEntities(Vector3 oldPos, Vector3 oldVel, ref Vector3 pos, ref Vector3 velocity, ref Quaternion rotation, ref ActionStates actions, ref int contactMeshPart, CollidableEntity target, CollisionTypes collisionType, float elapsedTime)
        {
            MeshPartOctree octree = Level.Instance.MeshPartOctree;
            Vector3 start = target.OuterCollisionSphere.actualState.Position;
            Vector3 end = start + pos - oldPos;
            Vector3 radius = new Vector3(target.OuterCollisionSphere.Radius);
            box.Min = Vector3.Min(start, end) - radius;
            box.Max = Vector3.Max(start, end) + radius;

            bool isCollision = false;
            ushort count = octree.GetMeshesIntersectingAABox(ref meshParts, ref box);
            for (int i = 0; i < count; i++)
            {
                if (BasicCollisionSystem.TestTargetWithSingleEntity(oldPos, oldVel, ref pos, ref velocity, ref rotation, ref actions, target, octree.MeshParts[meshParts[i]], collisionType, elapsedTime))
                {
                    contactMeshPart = meshParts[i];
                    isCollision = true;
                }
            }
            return isCollision;
        }
    }
}
