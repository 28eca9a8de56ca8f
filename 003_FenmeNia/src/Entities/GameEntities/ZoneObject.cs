using Microsoft.Xna.Framework;
using FenmeNia.Entities.CollisionShapes;

namespace FenmeNia.Entities.GameEntities
{
    /// <summary>
    /// A timed area left by a player, which grows from a small scale to full size and expires after
    /// its duration.
    /// </summary>
    public class ZoneObject : GameObject
    {
        protected float m_duration;

        protected byte m_objectType;
        /// <summary>
        /// 0 = speedboost
        /// 1 = fire
        /// 2 = ice
        /// </summary>
        public byte ObjectType
        {
            get { return m_objectType; }
        }

        protected byte m_owner;
        /// <summary>
        /// The player that spawned the zone.
        /// </summary>
        public byte Owner
        {
            get { return m_owner; }
        }




        public ZoneObject(CollisionSphere outerSphere, CollisionShape zone, float duration, byte owner)
        {
            m_owner = owner;

            m_duration = duration;

            outerCollisionSphere = outerSphere;
            collisionShapes.Add(zone);

            // The world is taken from the outer sphere and state from the zone shape, so both must
            // already be positioned before construction.
            this.CurrentWorld = outerCollisionSphere.CurrentWorld;
            this.simulationState.CopyFrom(zone.actualState);
            this.actualState.CopyFrom(zone.actualState);

            // Starts at 5 percent scale; Update then grows it by elapsedTime per second, reaching
            // full size in about 0.95 seconds.
            this.Scale = 0.05f;
            this.ApplyChangesToWorld();
        }

        /// <summary>
        /// Updates this Zone by decreasing the time to live by elapsedTime
        /// </summary>
        /// <param name="elapsedTime">Seconds that has passed since last update.</param>
        public override void Update(float elapsedTime)
        {
            base.Update(elapsedTime);
            m_duration -= elapsedTime;

            // Growth stops once the scale reaches 1 but may overshoot slightly in the last step,
            // e.g. 0.98 plus 0.05 gives 1.03.
            if (this.m_scaleValue < 1.0f)
            {
                this.Scale += elapsedTime;
                this.ApplyChangesToWorld();
            }
        }

        /// <summary>
        /// Checks if this zone has ended.
        /// </summary>
        /// <returns>True if the lifetime has expired.</returns>
        public bool IsExpired()
        {
            return m_duration <= 0;
        }

        /// <summary>
        /// The base zone never contains a point; derived zones are expected to override this.
        /// </summary>
        public virtual bool IsWithinZone(Vector3 point)
        {
            return false;
        }
    }
}
