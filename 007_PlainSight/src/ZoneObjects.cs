using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using FenmeNia;
using FenmeNia.Entities.CollisionShapes;
using FenmeNia.Entities.GameEntities;

namespace PlainSight
{
    /// <summary>
    /// Zone type 1 (the void perk): enemies of the owner inside it lose their perks and power-up
    /// (GameplayScreen/DedicatedServer.CheckVoidZones).
    /// </summary>
    public class VoidZone : ZoneObject
    {
        protected float m_radius;

        public VoidZone(Matrix world, float radius, float duration, byte owner)
            : base(new CollisionSphere(radius, world), new CollisionSphere(radius, world), duration, owner)
        {
            m_radius = radius;
            m_objectType = 1;
        }

        /// <summary>
        /// The zone grows with its scale, from 5 percent to full size.
        /// </summary>
        public override bool IsWithinZone(Vector3 point)
        {
            float radius = m_radius * m_scaleValue;
            return Vector3.DistanceSquared(point, actualState.Position) <= radius * radius;
        }
    }

    /// <summary>
    /// Zone type 2 (the suck bomb): pulls the owner's enemies inside it towards its centre
    /// (PSCharacterState). With content it shows particles drawn in from its edge.
    /// </summary>
    public class SuckZone : VoidZone
    {
        private ChargeParticles m_particles;

        public SuckZone(Matrix world, float radius, float duration, ContentManager content, byte owner)
            : base(world, radius, duration, owner)
        {
            m_objectType = 2;
            if (content != null)
                m_particles = new ChargeParticles(content);
        }

        public override void Update(float elapsedTime)
        {
            base.Update(elapsedTime);
            if (m_particles != null)
            {
                float radius = m_radius * m_scaleValue;
                Vector3 offset = FastRandom.Instance.NextUniformVector3(radius, radius);
                m_particles.AddParticle(actualState.Position + offset, -offset);
            }
        }

        public override void Unload()
        {
            base.Unload();
            if (m_particles != null)
            {
                m_particles.Unload();
                m_particles = null;
            }
        }
    }
}
