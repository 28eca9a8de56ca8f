using System.IO;
using Microsoft.Xna.Framework;
using AdvancedModelSystem;
using FenmeNia;
using FenmeNia.Collision;
using FenmeNia.Entities.CollisionShapes;
using FenmeNia.Entities.GameEntities;
using FenmeNia.Physics;

namespace PlainSight
{
    /// <summary>
    /// A game object that falls along the level's gravity and bounces off the level until it
    /// comes to rest (GameObject.CollisionResponse stops it), spinning while it moves.
    /// </summary>
    public class PhysicalObject : GameObject
    {
        /// <summary>
        /// The characters' fall acceleration (PSCharacterState).
        /// </summary>
        const float Gravity = 90f;

        private PhysicalObject()
        {
        }

        public PhysicalObject(AdvancedModel model)
            : base(model)
        {
        }

        public override void Update(float elapsedTime)
        {
            if (!m_isActive || !m_isMoving || Level.Instance == null)
                return;

            Vector3 oldPos = actualState.Position;
            Vector3 oldVel = actualState.Velocity;
            Quaternion rotation = actualState.Rotation;
            m_gravityDirection = PhysicsController.GetGravityDirection(oldPos, m_gravityDirection == Vector3.Zero ? Global.SafeNormalise(-oldPos) : m_gravityDirection, Level.Instance.GravityShapes);

            Vector3 velocity = oldVel + m_gravityDirection * Gravity * elapsedTime;
            Vector3 pos = oldPos + velocity * elapsedTime;
            if (Level.Instance.MeshPartOctree != null)
                OctreeCollisionSystem.TestTargetWithEntities(oldPos, oldVel, ref pos, ref velocity, ref rotation, ref action, ref contactMeshPart, this, CollisionTypes.Bounce, elapsedTime);

            if (m_isRotating)
            {
                m_cumulativeAngle += m_rotationAngle * elapsedTime;
                rotation = Quaternion.CreateFromAxisAngle(Global.SafeNormalise(m_rotationAxis), m_cumulativeAngle);
            }

            actualState.Position = pos;
            actualState.Velocity = velocity;
            actualState.Rotation = rotation;
            simulationState.CopyFrom(actualState);
            outerCollisionSphere.actualState.CopyFrom(actualState);
            collisionShapes[0].actualState.CopyFrom(actualState);
            ApplyChangesToWorld();
        }

        /// <summary>
        /// Reads what GameObject.SaveToFile wrote: the outer sphere, then the inner one.
        /// </summary>
        public static new PhysicalObject LoadFromFile(BinaryReader reader)
        {
            PhysicalObject physicalObject = new PhysicalObject();
            physicalObject.OuterCollisionSphere = CollisionSphere.LoadFromFile(reader);
            physicalObject.CollisionShapes.Add(CollisionSphere.LoadFromFile(reader));
            return physicalObject;
        }
    }

    /// <summary>
    /// A star pick-up; it moves like any physical object.
    /// </summary>
    public class PowerUp : PhysicalObject
    {
        public PowerUp(AdvancedModel model)
            : base(model)
        {
        }
    }
}
