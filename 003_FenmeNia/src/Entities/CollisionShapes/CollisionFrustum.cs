using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using FenmeNia.Collision;

namespace FenmeNia.Entities.CollisionShapes
{
    /// <summary>
    /// Frustum collision shape built from a combined view-projection matrix; keeps six unit-length
    /// planes and the eight corners they meet at, refreshed together whenever the matrix is set.
    /// </summary>
    public class CollisionFrustum : CollisionShape
    {
        private Matrix matrix;
        private Vector3[] corners;

        private CollisionPlane[] planes;

        private Gjk gjk;

        public Matrix Matrix
        {
            get { return matrix; }
            set { SetMatrix(ref value); }
        }

        public Vector3[] Corners
        {
            get { return corners; }
        }

        public CollisionFrustum(Matrix matrix)
         :base(CollisionShapeType.Frustum)
        {
            planes = new CollisionPlane[6];
            for (int i = 0; i < 6; i++)
            {
                planes[i] = new CollisionPlane();
            }

            corners = new Vector3[8];

            SetMatrix(ref matrix);
        }

        /// <summary>
        /// Planes come from the matrix columns, so the matrix must be a row-vector XNA style
        /// view-projection; each normal is negated so that a positive signed distance means
        /// outside.
        /// </summary>
        private void SetMatrix(ref Matrix matrix)
        {
            this.matrix = matrix;

            this.planes[0].Normal.X = -matrix.M13;
			this.planes[0].Normal.Y = -matrix.M23;
			this.planes[0].Normal.Z = -matrix.M33;
			this.planes[0].D = -matrix.M43;
			this.planes[1].Normal.X = -matrix.M14 + matrix.M13;
			this.planes[1].Normal.Y = -matrix.M24 + matrix.M23;
			this.planes[1].Normal.Z = -matrix.M34 + matrix.M33;
			this.planes[1].D = -matrix.M44 + matrix.M43;
			this.planes[2].Normal.X = -matrix.M14 - matrix.M11;
			this.planes[2].Normal.Y = -matrix.M24 - matrix.M21;
			this.planes[2].Normal.Z = -matrix.M34 - matrix.M31;
			this.planes[2].D = -matrix.M44 - matrix.M41;
			this.planes[3].Normal.X = -matrix.M14 + matrix.M11;
			this.planes[3].Normal.Y = -matrix.M24 + matrix.M21;
			this.planes[3].Normal.Z = -matrix.M34 + matrix.M31;
			this.planes[3].D = -matrix.M44 + matrix.M41;
            this.planes[4].Normal.X = -matrix.M14 + matrix.M12;
            this.planes[4].Normal.Y = -matrix.M24 + matrix.M22;
            this.planes[4].Normal.Z = -matrix.M34 + matrix.M32;
            this.planes[4].D = -matrix.M44 + matrix.M42;
            this.planes[5].Normal.X = -matrix.M14 - matrix.M12; 
            this.planes[5].Normal.Y = -matrix.M24 - matrix.M22;
            this.planes[5].Normal.Z = -matrix.M34 - matrix.M32;
            this.planes[5].D = -matrix.M44 - matrix.M42;

			 // Normals must be unit length so that plane distances compare directly against a
			 // sphere radius in Contains; a degenerate matrix with a zero-length row gives a zero
			 // length here and NaN planes.
			 float length;
			 for (int i = 0; i < 6; i++)
			 {
				 length = planes[i].Normal.Length();
				 planes[i].Normal = planes[i].Normal / length;
				 planes[i].D = planes[i].D / length;
			 }
            {
                // Each corner is where two side planes meet on a line that is then cut by plane 4
                // or 5; corners 0 to 3 lie on plane 0 and corners 4 to 7 on plane 1, an order
                // SupportMapping does not depend on but callers of Corners may.
                Ray ray1 = ComputeIntersectionLine(ref this.planes[0], ref this.planes[2]);
                corners[0] = ComputeIntersection(ref this.planes[4], ref ray1);
                corners[3] = ComputeIntersection(ref this.planes[5], ref ray1);

                Ray ray2 = ComputeIntersectionLine(ref this.planes[3], ref this.planes[0]);
                corners[1] = ComputeIntersection(ref this.planes[4], ref ray2);
                corners[2] = ComputeIntersection(ref this.planes[5], ref ray2);

                Ray ray3 = ComputeIntersectionLine(ref this.planes[2], ref this.planes[1]);
                corners[4] = ComputeIntersection(ref this.planes[4], ref ray3);
                corners[7] = ComputeIntersection(ref this.planes[5], ref ray3);

                Ray ray4 = ComputeIntersectionLine(ref this.planes[1], ref this.planes[3]);
                corners[5] = ComputeIntersection(ref this.planes[4], ref ray4);
                corners[6] = ComputeIntersection(ref this.planes[5], ref ray4);
            }
        }

        /// <summary>
        /// Line shared by two planes: its direction is the cross of the normals, and the point on
        /// it comes from the usual three-cross-product formula divided by the squared direction
        /// length. Parallel planes give a zero length and a non-finite point.
        /// </summary>
        private static Ray ComputeIntersectionLine(ref CollisionPlane p1, ref CollisionPlane p2)
        {
            Ray ray = new Ray();
            ray.Direction = Vector3.Cross(p1.Normal, p2.Normal);

            float length = ray.Direction.LengthSquared();
            ray.Position = Vector3.Cross((-p1.D * p2.Normal) + (p2.D * p1.Normal), ray.Direction) / length;

            return ray;
        }

        /// <summary>
        /// Solves dot(n, p + t*d) + D = 0 for t; a ray parallel to the plane divides by zero.
        /// </summary>
        private static Vector3 ComputeIntersection(ref CollisionPlane plane, ref Ray ray)
        {
            float scale = (-plane.D - Vector3.Dot(plane.Normal, ray.Position)) / (Vector3.Dot(plane.Normal, ray.Direction));
            return ray.Position + (ray.Direction * scale);
        }

        /// <summary>
        /// Only the plane at index 0 is tested, so a point counts as in front whenever it is on or
        /// behind that plane, whatever the other five say.
        /// </summary>
        public bool IsPointInFront(Vector3 point)
        {
            if (Vector3.Dot(planes[0].Normal, point) + planes[0].D > 0) return false;
            else return true;
        }


        /// <summary>
        /// Any positive distance rejects at once; an exact zero on some plane, with none positive,
        /// gives Intersects.
        /// </summary>
        public ContainmentType Contains(Vector3 point)
        {
            //first we get if point is out of any of the planes
            bool intersects = false;
            foreach (CollisionPlane plane in planes)
            {
                float value = Vector3.Dot(plane.Normal, point) + plane.D;
                if (value > 0.0f)
                    return ContainmentType.Disjoint;
                if (value == 0.0f)
                    intersects = true;
            }
            //or if it intersects
            if (!intersects)
                return ContainmentType.Contains;
            else
                return ContainmentType.Intersects;
        }

        public ContainmentType Contains(CollisionAxisAlignedBox box)
        {
            //first we get if box is out/in of any of the planes
            bool intersects = false;
            foreach (CollisionPlane plane in planes)
            {
                PlaneIntersectionType type = box.Intersects(plane);
                switch(type)
                {
                    case PlaneIntersectionType.Front:
                        return ContainmentType.Disjoint;
                    case PlaneIntersectionType.Intersecting:
                        intersects = true;
                        break;
                }
            }
            //or if it intersects
            if (!intersects)
                return ContainmentType.Contains;
            else
                return ContainmentType.Intersects;

        }

        public ContainmentType Contains(CollisionSphere sphere)
        {
            //first we get if sphere is out/in of any of the planes
            bool intersects = false;
            foreach (CollisionPlane plane in planes)
            {
                // A sphere is rejected only when its centre lies farther than the radius outside
                // a plane.
                float d = Vector3.Dot(plane.Normal, sphere.simulationState.Position) + plane.D;
                if (d > sphere.Radius)
                {
                    return ContainmentType.Disjoint;
                }
                // A centre within the radius of a plane straddles that plane.
                if (d > -sphere.Radius)
                {
                    intersects = true;
                }
            }
            //or if it intersects
            if (!intersects)
                return ContainmentType.Contains;
            else
                return ContainmentType.Intersects;
        }

        public bool Intersects(CollisionAxisAlignedBox box)
        {
            bool val;
            this.Intersects(ref box, out val);
            return val;
        }

        /// <summary> 
        /// Determines whether the current Frustum intersects the specified CollisionAxisAlignedBox.
        /// </summary>
        /// <param name="box">CollisionAxisAlignedBox to check for intersection.</param>
        /// <param name="result">[OutAttribute] true when the CollisionFrustum intersect the CollisionAxisAlignedBox; false otherwise.</param>
        public void Intersects(ref CollisionAxisAlignedBox box, out bool result)
        {
            // This code uses a version of the Gilbert-Johnson-Keerthi algorithm (GJK).

            if (this.gjk == null)
                this.gjk = new Gjk();

            // The simplex is reused between calls and must be cleared, or points from the previous
            // box would be mixed in.
            this.gjk.Reset();

            Vector3 axis;
            // The first search direction runs from a box corner to frustum corner 0; if they
            // nearly coincide a zero axis would stall the search, so the other box corner is used.
            Vector3.Subtract(ref this.corners[0], ref box.Min, out axis);
            if (axis.LengthSquared() < 1e-5f)
                Vector3.Subtract(ref this.corners[0], ref box.Max, out axis);

            float projLength = float.MaxValue;
            float epsilon = 0.0f;

            Vector3 v;
            Vector3 w;
            Vector3 cshapeSupport;
            Vector3 negativeAxis;
            result = false;
            do
            {
                // Separating axis is the support distance vector between shape CollisionShapeType.AxisAlignedBox and the CollisionFrustum.
                // The support distance vector between to shapes is: w = (v2 - v1).
                //v2 is the support point of the CollisionFrustum in the opposite direction of v
                //v1 is the support point of the shape CollisionShapeType.AxisAlignedBox
                
                //inverse (v)
                negativeAxis.X = -axis.X;
                negativeAxis.Y = -axis.Y;
                negativeAxis.Z = -axis.Z;

                //v2
                this.SupportMapping(ref negativeAxis, out cshapeSupport);

                //v1
                box.SupportMapping(ref axis, out v);

                //w = v2-v1
                Vector3.Subtract(ref cshapeSupport, ref v, out w);

                // Dot of the search axis with the support difference; if positive, no support
                // point passes the origin along this axis and the shapes are separated.
                float num1 = axis.X * w.X + axis.Y * w.Y + axis.Z * w.Z;

                //projection = dot(v, w)/|v|
                if (num1 <= 0.0f)
                {
                    this.gjk.AddSupportPoint(ref w);
                  
                    // The separation axis is a line through the points v and w: axis = v - w
                    axis = this.gjk.ClosestPoint;

                    float tmp = projLength;
                    projLength = axis.LengthSquared();

                    // Stops once the squared distance falls by less than a relative 1e-5 per step,
                    // returning with result still false; epsilon scales with the simplex size so
                    // the loop ends on a near-zero distance despite float error.
                    if (tmp - projLength > 1e-5f * tmp)
                    {
                        epsilon = 0.00004f * this.gjk.MaxLengthSquared;
                    }
                    else
                    {
                        return;
                    }
                }
                else
                {
                    //result:
                    //using the result of closestPoint(axis) projection = dot(v, w) / |v| would lead to false positive 
                    //intersection-tests because the axis.Length() is shorter than the real distance between the two shapes.
                    return;
                }
            }
            // Finish the while-loop if the simplex is full or if the closest point is the origin.
            // Floating point problems may cause an endless loop therefore the distance of the closest 
            // point the to simplex is used for termination.
            while (!this.gjk.FullSimplex && projLength >= epsilon);

            //result = projection <= radiusSphere && projection <= radiusShape
            //but because the radius of shape CollisionShapeType.AxisAlignedBox is 0.0f we can use a simpler test:
            result = true;
        }

        /// <summary>
        /// Support point of the frustum: the corner farthest along v. Ties keep the lowest index.
        /// </summary>
        internal void SupportMapping(ref Vector3 v, out Vector3 result)
        {
            float maxDot;
            int imax = 0;
            Vector3.Dot(ref corners[0], ref v, out maxDot);
            for (int i = 1; i < corners.Length; i++)
            {
                float dot;
                Vector3.Dot(ref corners[i], ref v, out dot);
                if (dot > maxDot)
                {
                    imax = i;
                    maxDot = dot;
                }
            }

            result = corners[imax];
        }
    }
}
