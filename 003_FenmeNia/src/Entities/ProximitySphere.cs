#region Using Statements


using Microsoft.Xna.Framework;

using FenmeNia.Collision;

#endregion

namespace FenmeNia.Entities
{
    /// <summary>
    /// A spherical proximity shape with an influence value.
    /// </summary>
    public class ProximitySphere : IProximityShape 
    {
        #region Declarations

        /// <summary>
        /// The field order below must match SaveToFile and LoadFromFile.
        /// </summary>
        private Vector3 m_position;

        private float m_radius;

        private float m_influence;
        #endregion

        #region Accessors

        /// <summary>
        /// This is always Sphere, which lets callers tell shapes apart without type checks.
        /// </summary>
        public ProximityShapes Shape
        {
            get { return FenmeNia.Entities.ProximityShapes.Sphere; }
        }

        public float Influence
        {
            get { return m_influence; }
            set { m_influence = value; }
        }
        #endregion

        /// <summary>
        /// This constructor is used only by LoadFromFile, which fills in every field itself.
        /// </summary>
        private ProximitySphere() { }

        public ProximitySphere(Vector3 centre, float radius, float influence)
        {
            m_position = centre;
            m_radius = radius;

            m_influence = influence;
        }

        #region Proximity Shape Methods

        // Retrieve the closest point on the sphere to a comparison point.
        public Vector3 GetClosestPoint(Vector3 comparisonPoint)
        {
            // For a point at the centre, the result depends on how SafeNormalise handles a zero
            // vector.
            Vector3 closestPoint;

            // The formula to determine the closest point on a sphere is that we multiply
            // the radius by the normalised difference between the sphere centre and the comparison
            // point, and then add this to the sphere position to form the closest point.
            closestPoint = m_position + m_radius * Global.SafeNormalise(comparisonPoint - m_position);

            // The result always lies on the surface, even when the comparison point is inside the
            // sphere.
            return closestPoint;
        }

        /// <summary>
        /// This always reports no intersection and returns a zero point.
        /// </summary>
        public bool SegmentIntersectFindClosest(Segment segment, out Vector3 closePoint)
        {
            closePoint = Vector3.Zero;
            return false;
        }

        // Unload the proximity sphere.
        public void Unload()
        {
        }

        public void SaveToFile(System.IO.BinaryWriter writer)
        {
            // The file layout is five floats: X, Y, Z, radius and influence, 20 bytes in all.
            writer.Write(m_position.X);
            writer.Write(m_position.Y);
            writer.Write(m_position.Z);
            writer.Write(m_radius);
            writer.Write(m_influence);
        }

        /// <summary>
        /// This reads exactly the 20 bytes written by SaveToFile, in the same order.
        /// </summary>
        public static ProximitySphere LoadFromFile(System.IO.BinaryReader reader)
        {
            ProximitySphere sphere = new ProximitySphere();

            sphere.m_position = new Vector3();

            // The reads must stay in the same order as the writes in SaveToFile.
            sphere.m_position.X = reader.ReadSingle();
            sphere.m_position.Y = reader.ReadSingle();
            sphere.m_position.Z = reader.ReadSingle();
            sphere.m_radius = reader.ReadSingle();
            sphere.m_influence = reader.ReadSingle();

            return sphere;
        }
        #endregion
    }
}
