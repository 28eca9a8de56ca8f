#region Using Statements

using System;

using Microsoft.Xna.Framework;

using AdvancedModelSystem;

using FenmeNia.Entities.CollisionShapes;

#endregion

namespace FenmeNia.Collision
{
    /// <summary>
    /// This class takes care of intersection detection.
    /// </summary>
	public sealed class Intersection
    {
        #region Constructors

        /// <summary>
        /// Creates an empty instance of Intersection.
        /// </summary>
		public Intersection()
        { }

        #endregion

        #region Public Functions

        /// <summary>
        /// Determines whether or not an infinite plane intersects a sphere.
        /// </summary>
        /// <param name="sphere">The sphere.</param>
        /// <param name="planeNormal">The normal of the plane.</param>
        /// <param name="oldDistToPlane">Initial sphere's distance to the plane.</param>
        /// <param name="newDistToPlane">Final sphere's distance to the plane.</param>
        /// <param name="pt">The intersection point.</param>
        /// <param name="finalPenetration">Final penetration of the sphere. We only care about it 
        /// if the object is passed through the plane.</param>
        /// <returns>Whether or not an intersection has occured.</returns>
        public static bool SweptSpherePlaneIntersection(
            CollisionSphere sphere, Vector3 planeNormal,
            float oldDistToPlane, float newDistToPlane,
            out Vector3 pt, out float finalPenetration
        )
        {
            // t is assigned only after the early exits, so a rejected sweep never computes the
            // division.
            float t;
            // pt and finalPenetration are given defaults first so that every early return leaves
            // them defined.
            pt = Vector3.Zero;
            finalPenetration = 0.0f;

            // If the end point is further from the plane or at the same distance as it was,
            // then there is no point continuing. No collision has been acquired.
            if (newDistToPlane >= oldDistToPlane)
                return false;

            // If the end point is equal or in front of the plane, 
            // no collision has occured. In this case, d0 is the plane's D constant.
            // In addition, this function can also check distances rather than just positions because
            // they are physically the same thing in terms of a plane.
            if (newDistToPlane > sphere.Radius)
                return false;

            // This is how far in is the edge of the sphere along the segment that it was
            // swept by its centre. If t = 0, the intersection took place at the end of the previous sphere.
            // If t = 1, the intersection took place at the end point, and if t is between 0 and 1,
            // the intersection took place somewhere along the segment.
            t = (newDistToPlane - sphere.Radius) / (newDistToPlane - oldDistToPlane);

            // If the player passed the intersection point, or the intersection point is not
            // considered in the sweep passed last time, then ignore.
            if (t < 0 || t > 1)
                return false;

            // Now that we have found an intersection has taken place, we need to retrieve the exact
            // position of it. As the movement of the sphere is physically the segment of its movement
            // cast against a plane, this intersection point will be where the sphere touches the plane.

            // The current position is the old sphere position plus a part of the segment. This part of 
            // the segment can be calculated with t * (end - begin). In this case, we are letting out t constant,
            // however the polynomial I have constructed assumes no intersection at all (at old position).

            // Finally, we take away the normal so that the intersection point is at the sphere's edge.
            // This has to be multiplied by the distance in front of the plane at last timestep. This is because
            // if the player has penetration already, taking off just the normal will leave that amount of penetration
            // in the solution, which can often cause trouble.

            // Notes, as this is called when the plane and sphere's previous sweep are already known to
            // collide, should the object have prior penetration, mathematically we can assume that its old distance
            // to the plane is less than 0. Therefore, we can afford to completely remove this penetration if it is
            // as big as the radius (is going through a wall for example), or keep it if not (whilst colliding with a wall).
            pt = sphere.previousSimulationState.Position +
                t * (sphere.simulationState.Position -
                 sphere.previousSimulationState.Position) -
                MathHelper.Min(sphere.Radius, oldDistToPlane) * planeNormal;

            // Finally, calculate the penetration depth.
            finalPenetration = sphere.Radius - newDistToPlane;

            // On success, finalPenetration is radius minus the new distance; for example, a radius
            // of 1 and a new distance of 0.25 give 0.75.
            return true;
        }

        /// <summary>
        /// Determines whether or not a swept sphere intersects into a triangle.
        /// </summary>
        /// <param name="sphere">The sphere.</param>
        /// <param name="mesh">The mesh containing the triangle.</param>
        /// <param name="triangleIndex">The zero-based index of the triangle in the mesh.</param>
        /// <param name="oldCentreDistToPlane">Initial sphere's distance to the triangle's plane.</param>
        /// <param name="newCentreDistToPlane">Final sphere's distance to the triangle's plane.</param>
        /// <param name="pt">The intersection point.</param>
        /// <param name="N">The area normal. Set to zero if the plane test fails, and set to
        /// a normalised collision normal of a side or edge collision.</param>
        /// <param name="depth">If the plane test fails, set to the penetration depth. 
        /// Otherwise undefined.</param>
        /// <returns>Whether or not an intersection has occured.</returns>
        public static bool SweptSphereTriangleIntersection(
            CollisionSphere sphere, CollisionMesh mesh,
            ushort triangleIndex, float oldCentreDistToPlane, float newCentreDistToPlane,
            out Vector3 pt, out Vector3 N, out float depth
        )
        {
            // N stays zero when the plane test fails, so callers can tell that case apart from a
            // face, edge or vertex hit.
            N = Vector3.Zero;

            // First, do a plane test.
            // The reason it is going before everything else is because more planes are 
            // removed with this single test than with any other given test.
            Triangle triangle = mesh.GetTriangle(triangleIndex);
            // The triangle's plane normal doubles as the plane normal here, and pt and depth are
            // filled by the plane test even when the later region tests reject the hit.
            if (!SweptSpherePlaneIntersection(sphere, triangle.Normal,
                oldCentreDistToPlane, newCentreDistToPlane, out pt, out depth))
                return false;

            // Initially assume a collision, and fail the test if the point lies outside any edge.
            bool collision = true;

            // Retrieve vertex positions.
            Vector3 A = mesh.GetVertex(triangle.PointA);
            // B and C are used only by the edge tests below, so they are fetched after the cheap
            // plane rejection.
            Vector3 B = mesh.GetVertex(triangle.PointB);
            Vector3 C = mesh.GetVertex(triangle.PointC);

            // Create subtraction vectors for future use.
            Vector3 BA = B - A;
            // The edges run A to B, B to C and C to A, one winding around the triangle, so each
            // cross product with the normal points the same way relative to the interior.
            Vector3 CB = C - B;
            Vector3 AC = A - C;

            // PART 1: Determine which of the vertex voronoi regions the intersection point is in.
            // This boils down to a simple cross product with the area normal.
            // Point < AB on A's voronoi >
            Vector3 ABP = Vector3.Cross(BA, triangle.Normal);
            // A negative dot product puts pt on the outer side of edge AB, and one failed edge is
            // enough to rule out a face hit. All three edges are still tested, with no early exit.
            if (Vector3.Dot(pt - A, ABP) < 0.0f)
                collision = false;
            // Point < BC on B's voronoi >.
            Vector3 BCP = Vector3.Cross(CB, triangle.Normal);
            if (Vector3.Dot(pt - B, BCP) < 0.0f)
                collision = false;
            // Point < CA on C's voronoi >.
            Vector3 CAP = Vector3.Cross(AC, triangle.Normal);
            if (Vector3.Dot(pt - C, CAP) < 0.0f)
                collision = false;

            // Only a point inside all three edges counts as a face hit; otherwise it falls through
            // to the edge and vertex tests.
            if (collision)
            {
                // Set the normal to the triangle's normal and return our confirmed collision.
                N = triangle.Normal;
                return true;
            }

            // PART 2: Triangle's vertex and edge test.
            // At this point, the closest intersection point in this triangle is outside of its voronoi region.
            // Therefore, we need to do three tests for each vertex.
            // We use a similar approach to Real-Time Collision Detection, p.197, to test the intersection of
            // a line (using reference to midpoint), or of a circle constructed from a sphere and the segment 
            // in which it swept.

            // This is the value that will give us the shortest distance from sphere origin to point on triangle.
            // We need this to keep track of the smallest collision time reported.
            float oldDistance = Single.MaxValue;

            // The sweep delta and its squared length are shared by both the edge loop and the
            // vertex loop below.
            Vector3 delta = sphere.simulationState.Position - sphere.previousSimulationState.Position;
            // projLength is the squared length of the sweep, not a length; a zero sweep makes it
            // 0, which the vertex loop guards against.
            float projLength = Vector3.Dot(delta, delta);

            // The flag 1 << i is 1, 2 or 4 for i in 0..2, so the flag test below never skips an
            // iteration.
            for (byte i = 0; i < 3; ++i)
            {
                // Tests each point of the triangle.
                int flag = 1 << i;

                // Check the flag for this point.
                if (flag != 0)
                {
                    // Edge i starts at vertex i: AB from A, BC from B and CA from C, which keeps d
                    // in 0..1 along the matching edge.
                    Vector3 edge;
                    Vector3 vertex;

                    switch (i)
                    {
                        case 0: edge = BA; vertex = A; break;
                        case 1: edge = CB; vertex = B; break;
                        case 2:
                        default: edge = AC; vertex = C; break;
                    }

                    // Find the distance of the point (A, B or C) to the sphere origin.
                    Vector3 point = vertex - sphere.previousSimulationState.Position;

                    // A squared length below 1e-06 marks a collapsed edge, and the projection
                    // below would divide by it.
                    float edgeLengthSquared = Vector3.Dot(edge, edge);

                    // Prevent divide by zero below.
                    if (Math.Abs(edgeLengthSquared) < 1e-06f)
                        continue;

                    // Calculate the other dot product that we can use, which is
                    // the magnitude of the delta vector times the edge vector.
                    // The below are all repeated values that prevent being calculated again in different
                    // parts of these funky algorithms.
                    float deltaEdgeP = Vector3.Dot(edge, delta);
                    // These dot products are reused several times in the quadratic coefficients
                    // below, so each is computed once.
                    float deltaPointP = Vector3.Dot(point, delta);
                    float edgePointP = Vector3.Dot(edge, point);
                    float pointSquaredP = Vector3.Dot(point, point);

                    // To prevent divide by zero in the upcoming operations.
                    // You might think this check should go up there, but there are some operations independent
                    // of c, so the above check would stop us being able to perform those and prevent accidental
                    // 0 / 0, which is just a complete Indeterminate form.
                    float c = edgeLengthSquared * projLength - deltaEdgeP * deltaEdgeP;
                    // c is the quadratic's leading coefficient, and it is near zero when the sweep
                    // runs parallel to the edge or has no length. Both the root below and the
                    // discriminant's c term depend on it, so the iteration is skipped.
                    if (Math.Abs(c) < 1e-06f)
                        continue;

                    // The quadratic coefficient b (for ax^2 + bx + c). Being like this makes
                    // it look like a line/segment test.
                    float centreCoefficient = 2.0f * (edgePointP * deltaEdgeP - edgeLengthSquared * deltaPointP);

                    // The quadratic coefficient c that can be rewritten as pythagoras with f, g and h constants.
                    float offsetCoefficient = edgeLengthSquared * (pointSquaredP - sphere.RadiusSquared) - edgePointP * edgePointP;

                    // Discriminant for quadratic equation.
                    float discriminant = centreCoefficient * centreCoefficient - 4.0f * c * offsetCoefficient;

                    // If negative discriminant, no intersection was found.
                    if (discriminant < 0)
                        continue;

                    // First root (negative), in time (t)
                    float t = (-centreCoefficient - (float)Math.Sqrt(discriminant)) / (2.0f * c);

                    // If less than the old distance measured and within the interval, update collision data.
                    if (t >= 0 && t <= 1 && t <= oldDistance)
                    {
                        // The centre at the smaller root t is projected onto the edge. d in 0..1
                        // keeps hits within the segment; hits beyond the ends are left to the
                        // vertex test.
                        Vector3 P = sphere.previousSimulationState.Position + t * delta;
                        float d = Vector3.Dot(P - vertex, edge) / edgeLengthSquared;
                        if (d >= 0 && d <= 1)
                        {
                            // oldDistance holds the earliest valid time across all edges, so a
                            // later edge can only replace it with an equal or earlier hit.
                            oldDistance = t;
                            pt = vertex + d * edge;
                            N = P - pt;
                            // N points from the contact on the edge toward the sphere centre at
                            // impact.
                            Global.SafeNormalise(ref N);
                        }
                    }
                }
            }

            // If we have collided, we can finish this part of the test.
            if (oldDistance <= 1)
                return true;

            // PART 3: Triangle's vertex only test. No valid side test was made.
            oldDistance = Single.MaxValue;

            // Check each point of the triangle as a vertex sphere.
            for (byte i = 0; i < 3; ++i)
            {
                // As in the edge loop, this flag is never zero.
                int flag = 1 << i;

                // If valid points.
                if (flag != 0)
                {
                    Vector3 point;

                    switch (i)
                    {
                        case 0: point = A; break;
                        case 1: point = B; break;
                        case 2:
                        default: point = C; break;
                    }

                    // This is the vertex treated as a point swept against a moving sphere: |p0 +
                    // t*delta - v|^2 = r^2, with a = projLength, b = -2c and c = qA.
                    Vector3 pointSphere = point - sphere.previousSimulationState.Position;

                    float c = Vector3.Dot(pointSphere, delta);
                    float qA = Vector3.Dot(pointSphere, pointSphere) - sphere.RadiusSquared;

                    // Prevent divide by zero below.
                    if (Math.Abs(projLength) < 1e-06f)
                        continue;

                    // Is there an intersection?
                    float qB = -2.0f * c;
                    // A negative discriminant means the centre's path never comes within one
                    // radius of this vertex.
                    float minus4AC = qB * qB - 4.0f * projLength * qA;

                    if (minus4AC < 0)
                        continue;

                    // How far has the ray travelled upto the intersection.
                    float t = (-qB - (float)Math.Sqrt(minus4AC)) / (2.0f * projLength);

                    // If ray inside the sphere (invalid sweep, or intersection too late), ignore.
                    if (t < 0 || t > 1 || t > oldDistance)
                        continue;

                    // The earliest vertex hit wins, and pt becomes the struck vertex.
                    oldDistance = t;
                    pt = point;
                    Vector3 P = sphere.previousSimulationState.Position + t * delta;
                    N = P - point;
                    Global.SafeNormalise(ref N);
                }
            }

            // If we have collided, we can finish this part of the test.
            // If not, skip to the end and return our false.
            if (oldDistance <= 1)
                return true;

            // Sorry, no collision.
            return false;
        }

        /// <summary>
        /// Determines whether or not a line segment intersects a triangle.
        /// </summary>
        /// <param name="segment">The line segment.</param>
        /// <param name="mesh">The mesh containing the vertices.</param>
        /// <param name="triangle">The triangle to test with.</param>
        /// <param name="distance">The distance along line segment at which point of intersection was found.</param>
        /// <param name="weightB">The barycentric weight of vertex B.</param>
        /// <param name="weightC">The barycentric weight of vertex C.</param>
        /// <returns>Whether or not the segment intersects the triangle.</returns>
		public static bool SegmentTriangleIntersection(Segment segment,
            Entities.GameEntities.IMeshPartition mesh, ref Triangle triangle,
            out float distance, out float weightB, out float weightC)
        {
            // The outputs are zeroed so that every early rejection returns defined values.
            distance = 0.0f;
            weightB = 0.0f;
            weightC = 0.0f;

            // The vertices are fetched through IMeshPartition, so this works on any partition
            // exposing GetVertex.
            Vector3 edgeAB = mesh.GetVertex(triangle.PointB) -
                mesh.GetVertex(triangle.PointA);
            Vector3 edgeAC = mesh.GetVertex(triangle.PointC) -
                mesh.GetVertex(triangle.PointA);

            // Get normal.
            Vector3 P = Vector3.Cross(segment.Delta, edgeAC);
            // Now dot edgeAB with normal, and this is our determinant.
            float det = Vector3.Dot(edgeAB, P);

            // The dot product is too close to zero, so the plane is invalid or triangle is degenerate.
            if (det > -1e-06f && det < 1e-06f)
                return false;

            // Always one second divide by four multiplications. Ho hum.
            float invDet = 1.0f / det;

            // t0 and t1 are the barycentric weights of B and C, and t2 is the fraction along
            // segment.Delta; all three are scaled by invDet.
            float t0, t1, t2;

            // This will be the vector from triangle origin to segment's.
            Vector3 T = segment.Origin -
                mesh.GetVertex(triangle.PointA);

            // Compute t Coordinate.
            t0 = invDet * Vector3.Dot(T, P);

            // If outside of bounds, return false.
            if (t0 < 0 || t0 > 1)
                return false;

            // Now prepare to test t1 and t2.
            Vector3 Q = Vector3.Cross(T, edgeAB);

            // Now test t1.
            t1 = invDet * Vector3.Dot(segment.Delta, Q);

            // If outside of bounds, return false.
            if (t1 < 0 || t0 + t1 > 1)
                return false;


            // Then obviously work out t2.
            t2 = invDet * Vector3.Dot(edgeAC, Q);

            // Make sure it's normalised.
            if (t2 < 0 || t2 > 1)
                return false;

            // We found no reason to reject, the triangle and segment collide!
            // Retrieve the answers and return.
            distance = t2;
            // weightB and weightC are the barycentric weights for B and C, from which a caller can
            // interpolate vertex data such as texture coordinates.
            weightB = t0;
            weightC = t1;

            // Exactly parallel segments were rejected earlier by the determinant test.
            return true;
        }

        /// <summary>
        /// Determines whether or not a line segment intersects an axis-aligned box.
        /// </summary>
        /// <param name="segment">The line segment.</param>
        /// <param name="box">The axis-aligned box.</param>
        /// <param name="fraction">The fraction along the segment intersects with.</param>
        /// <returns>Whether or not a line segment intersection the axis-aligned box.</returns>
        public static bool SegmentAABoxIntersection(Segment segment,
            CollisionAxisAlignedBox box, out float fraction)
        {
            // The interval starts as [0, 1] and is narrowed by each axis slab in
            // turn.
            fraction = 0.0f;

            // The interval we allow for the segment to be considered "intersecting".
            float fIntervalMin = 0.0f, fIntervalMax = 1.0f;

            // X next.
            // If segment parallel to X face (because zero or near to zero), test if origin is out of the box.
            if (Math.Abs(segment.Delta.X) < 1e-06f)
            {
                // When the segment runs parallel to this axis, it misses unless its origin already
                // lies between the two slab planes.
                if (segment.Origin.X < box.Min.X || segment.Origin.X > box.Max.X)
                    return false;
            }
            else
            {
                // The division to put it into fractions of the segment.
                float fInvDir = 1.0f / segment.Delta.X;

                // Find intersection t values and re-assign as necessary.
                float fTMin = (box.Min.X - segment.Origin.X) * fInvDir;
                // fTMin and fTMax are in units of Delta, and Delta's sign decides which plane is
                // entered first, hence the swap below.
                float fTMax = (box.Max.X - segment.Origin.X) * fInvDir;

                if (fTMin > fTMax)
                {
                    // Swapping keeps fTMin as the entry time when Delta.X is negative.
                    float temp = fTMin;
                    fTMin = fTMax;
                    fTMax = temp;
                }

                // The running interval becomes the overlap of every slab seen so far; an empty
                // overlap means no hit.
                fIntervalMin = MathHelper.Max(fTMin, fIntervalMin);
                fIntervalMax = MathHelper.Min(fTMax, fIntervalMax);

                // If intersection segment is outside out available range, return no intersection.
                if (fIntervalMin > fIntervalMax)
                    return false;
            }

            // Y next.
            if (Math.Abs(segment.Delta.Y) < 1e-06f)
            {
                // This is the same parallel-slab containment test as for X.
                if (segment.Origin.Y < box.Min.Y || segment.Origin.Y > box.Max.Y)
                    return false;
            }
            else
            {
                // The Y slab is handled the same way as X.
                float fInvDir = 1.0f / segment.Delta.Y;

                // Find intersection t values and assign as necessary.
                float fTMin = (box.Min.Y - segment.Origin.Y) * fInvDir;
                // The entry and exit values are swapped below when Delta.Y is negative.
                float fTMax = (box.Max.Y - segment.Origin.Y) * fInvDir;

                if (fTMin > fTMax)
                {
                    // The swap keeps fTMin as the entry time.
                    float temp = fTMin;
                    fTMin = fTMax;
                    fTMax = temp;
                }

                // The Y slab's range is intersected with the running interval.
                fIntervalMin = MathHelper.Max(fTMin, fIntervalMin);
                fIntervalMax = MathHelper.Min(fTMax, fIntervalMax);

                // Again is the intersection out of range. If so return with no intersection.
                if (fIntervalMin > fIntervalMax)
                    return false;
            }

            // Similar for Z.
            if (Math.Abs(segment.Delta.Z) < 1e-06f)
            {
                // This is the parallel case for the Z slab.
                if (segment.Origin.Z < box.Min.Z || segment.Origin.Z > box.Max.Z)
                    return false;
            }
            else
            {
                // The Z slab is handled the same way as X and Y.
                float fInvDir = 1.0f / segment.Delta.Z;

                // find intersection t values and assign as necessary.
                float fTMin = (box.Min.Z - segment.Origin.Z) * fInvDir;
                // As before, the entry and exit values may need swapping.
                float fTMax = (box.Max.Z - segment.Origin.Z) * fInvDir;

                if (fTMin > fTMax)
                {
                    // The swap keeps fTMin as the entry time.
                    float temp = fTMin;
                    fTMin = fTMax;
                    fTMax = temp;
                }

                // The Z slab is the last one to narrow the interval.
                fIntervalMin = MathHelper.Max(fTMin, fIntervalMin);
                fIntervalMax = MathHelper.Min(fTMax, fIntervalMax);

                // If intersection segment is out of range, return false.
                if (fIntervalMin > fIntervalMax)
                    return false;
            }

            // The fraction is the entry time. It is 0 when the origin starts inside the box.
            fraction = fIntervalMin;
            return true;
        }

        /// <summary>
        /// This projects the sphere centre onto the segment and reports how deeply that closest
        /// point lies inside the sphere.
        /// </summary>
        public static bool SegmentSphereIntersection(Segment segment, CollisionSphere sphere,
            out float fraction, out float intersection)
        {
            // Targets.
            Vector3 end = segment.GetEnd();

            // Default values.
            intersection = 0;
            // Both outputs are zeroed so that the early rejections return defined values.
            fraction = 0;

            // This is "X" in Real Time Collision: Detection, 5.3.2.
            Vector3 startToSphere;

            // First upper part of fraction.
            float distTop0 = (sphere.actualState.Position.X - segment.Origin.X) * (end.X -
                               segment.Origin.X);
            // distTopSum is dot(centre - origin, end - origin), computed one component at a time.
            float distTop1 = (sphere.actualState.Position.Y - segment.Origin.Y) * (end.Y -
                               segment.Origin.Y);
            // The Z component completes the dot product.
            float distTop2 = (sphere.actualState.Position.Z - segment.Origin.Z) * (end.Z -
                               segment.Origin.Z);

            // The numerator of the projection.
            float distTopSum = distTop0 + distTop1 + distTop2;

            // Then lower part.
            float distBottom0 = (end.X - segment.Origin.X) * (end.X -
                               segment.Origin.X);
            // distBottomSum is the squared length of the segment.
            float distBottom1 = (end.Y - segment.Origin.Y) * (end.Y -
                               segment.Origin.Y);
            // The Z component of the squared length.
            float distBottom2 = (end.Z - segment.Origin.Z) * (end.Z -
                               segment.Origin.Z);

            // A zero-length segment makes this sum 0, and the division below then yields an
            // infinite or NaN fraction.
            float distBottomSum = distBottom0 + distBottom1 + distBottom2;

            // For example, an origin at 0, an end at (10,0,0) and a centre at (4,1,0) give 40 /
            // 100 = 0.4.
            fraction = distTopSum / distBottomSum;

            // Test whether the collision is in the range of the ray's travel.
            if (fraction > 1 || fraction < 0)
                return false;

            // Find the point on the ray.
            segment.GetPoint(fraction, out startToSphere);

            // Find the intersection.
            float squaredSize = (sphere.actualState.Position - startToSphere).LengthSquared();

            // If we are outside of the sphere and closer than comparing, then exit.
            if (squaredSize > sphere.RadiusSquared)
                return false;

            // From here on the variable holds the distance, not its square.
            squaredSize = (float)Math.Sqrt(squaredSize);

            // This is the penetration depth: radius minus the distance from the centre to the
            // closest point.
            intersection = sphere.Radius - squaredSize;

            return true;
        }

        #endregion
    }
}
