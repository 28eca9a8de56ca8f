#region Using Statements
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using AdvancedModelSystem;
#endregion

namespace FenmeNia.Entities.CollisionShapes
{
    /// <summary>
    /// Base class for the all collision boxes.
    /// </summary>
    public class CollisionBox : CollisionShape
    {
        #region Enum Declarations
        /// <summary>
        /// Enumeration for the indices of each corner of the box.
        /// Front and Back determines their location along the Z-axis.
        /// Bottom and Top determines their location along the Y-axis.
        /// Left and Right determines their location along the X-axis.
        /// </summary>
        private enum BoxCornerIndices
        {
            FrontBottomLeft = 0,
            FrontBottomRight,
            FrontTopLeft,
            FrontTopRight,
            BackBottomLeft,
            BackBottomRight,
            BackTopLeft,
            BackTopRight
        }
        #endregion

        #region Field Declarations
        /// <summary>
        /// Each arrangement of two vertex indices in the IndexBuffer
        /// that constructs an edge.
        /// </summary>
        private Edge[] edges;
        /// <summary>
        /// The width of the box along the X-axis.
        /// </summary>
        private float m_width;
        /// <summary>
        /// The height of the box along the Y-axis.
        /// </summary>
        private float m_height;
        /// <summary>
        /// The depth of the box along the Z-axis.
        /// </summary>
        private float m_depth;
        /// <summary>
        /// Half of the width of the box along the X-axis.
        /// </summary>
        private float m_halfWidth;
        /// <summary>
        /// Half of the height of the box along the Y-axis.
        /// </summary>
        private float m_halfHeight;
        /// <summary>
        /// Half of the depth of the box along the Z-axis.
        /// </summary>
        private float m_halfDepth;

        /// <summary>
        /// These buffers and counts belong to each CollisionBox, so every box draws its own mesh
        /// built from its own corners.
        /// </summary>
        private VertexBuffer vBuffer;
        private IndexBuffer iBuffer;
        private int numVertices;
        private int numTriangles;
        #endregion

        #region Properties
        /// <summary>
        /// The width of the box.
        /// </summary>
        public float Width
        {
            get { return m_width; }
        }

        /// <summary>
        /// The height of the box.
        /// </summary>
        public float Height
        {
            get { return m_height; }
        }

        /// <summary>
        /// The depth of the box.
        /// </summary>
        public float Depth
        {
            get { return m_depth; }
        }
        #endregion

        #region Constructor
        /// <summary>
        /// Creates a new <see cref="CollisionBox"/>.
        /// </summary>
        public CollisionBox(float width, float height, float depth, Matrix world) :
            base(CollisionShapeType.Box, world)
        {
            // The halves are computed once here and there are no setters, so the size of a box is
            // fixed for its lifetime.
            this.m_width = width;
            this.m_height = height;
            this.m_depth = depth;
            this.m_halfWidth = width / 2;
            this.m_halfHeight = height / 2;
            this.m_halfDepth = depth / 2;

            // Twelve edges: four around the front face, four joining front to back, and four
            // around the back face. Each index points into the corner array built by
            // GetBoxCorners.
            edges = new Edge[]
            {
                new Edge((ushort)BoxCornerIndices.FrontBottomRight,(ushort)BoxCornerIndices.FrontBottomLeft),
                new Edge((ushort)BoxCornerIndices.FrontBottomLeft,(ushort)BoxCornerIndices.FrontTopLeft),
                new Edge((ushort)BoxCornerIndices.FrontTopLeft,(ushort)BoxCornerIndices.FrontTopRight),
                new Edge((ushort)BoxCornerIndices.FrontTopRight,(ushort)BoxCornerIndices.FrontBottomRight),
                new Edge((ushort)BoxCornerIndices.FrontBottomRight,(ushort)BoxCornerIndices.BackBottomRight),
                new Edge((ushort)BoxCornerIndices.FrontBottomLeft,(ushort)BoxCornerIndices.BackBottomLeft),
                new Edge((ushort)BoxCornerIndices.FrontTopLeft,(ushort)BoxCornerIndices.BackTopLeft),
                new Edge((ushort)BoxCornerIndices.FrontTopRight,(ushort)BoxCornerIndices.BackTopRight),
                new Edge((ushort)BoxCornerIndices.BackBottomRight,(ushort)BoxCornerIndices.BackBottomLeft),
                new Edge((ushort)BoxCornerIndices.BackBottomLeft,(ushort)BoxCornerIndices.BackTopLeft),
                new Edge((ushort)BoxCornerIndices.BackTopLeft,(ushort)BoxCornerIndices.BackTopRight),
                new Edge((ushort)BoxCornerIndices.BackTopRight,(ushort)BoxCornerIndices.BackBottomRight)
            };
        }
        #endregion

        #region Methods
        /// <summary>
        /// Generates the set of 8 vertices and adds the index arrangement
        /// from <see cref="GenerateIndices"/> to make triangles.
        /// </summary>
        public void GenerateVertices(ref GraphicsDevice device)
        {
            VertexPositionNormalTexture[] vertices =
                new VertexPositionNormalTexture[8];

            Vector3[] points;
            GetBoxCorners(out points);

            for (int i = 0; i < 8; i++)
            {
                // Each corner is shared by three faces, so it gets the direction from
                // actualState.Position to the corner as its normal rather than a face normal.
                Vector3 normal = Global.SafeNormalise(points[i] - actualState.Position);
                vertices[i] = new VertexPositionNormalTexture(
                    points[i],
                    normal,
                    Vector2.Zero);
            }

            // The buffer holds the 8 vertices.
            vBuffer = new VertexBuffer(device,
                typeof(VertexPositionNormalTexture), vertices.Length,
                BufferUsage.WriteOnly);
            vBuffer.SetData(vertices);
            numVertices = vertices.Length;

            // Generate the Index buffer to make edges between the vertices into triangles.
            GenerateIndices(ref device);
        }

        /// <summary>
        /// Generates the arrangement of indices to construct up to 12 triangles.
        /// </summary>
        private void GenerateIndices(ref GraphicsDevice device)
        {
            // Indices follow BoxCornerIndices: 0 to 3 are the front corners (bottom-left,
            // bottom-right, top-left, top-right) and 4 to 7 are the same order at the back. The
            // winding of each triangle decides which side survives culling, so keep it consistent
            // when editing.
            int[] indices = new int[]
            {
                // Front Face
                0, 2, 1,
                1, 2, 3,
                // Right Face
                1, 3, 5,
                5, 3, 7,
                // Back Face
                5, 7, 4,
                4, 7, 6,
                // Left Face
                4, 6, 0,
                0, 6, 2,
                // Top Face
                2, 6, 3,
                3, 6, 7,
                // Bottom Face
                4, 0, 5,
                5, 0, 1
            };

            // The element type must match the int array passed to SetData.
            iBuffer = new IndexBuffer(device, IndexElementSize.ThirtyTwoBits, indices.Length, BufferUsage.WriteOnly);
            iBuffer.SetData(indices);
            // 36 indices give 12 triangles, two per face.
            numTriangles = indices.Length / 3;
        }

        /// <summary>
        /// Generates the location of each corner.
        /// </summary>
        public void GetBoxCorners(out Vector3[] corners)
        {
            // The corner order must match BoxCornerIndices, because both the edges and the index
            // list depend on it.
            corners = new Vector3[8];

            // Only the rotation is applied. The corners are relative to the box origin and are not
            // moved by its position.
            Matrix rotationMatrix = Matrix.CreateFromQuaternion(actualState.Rotation);

            // Initial corner calculation
            corners[(int)BoxCornerIndices.FrontBottomLeft] =
                m_halfWidth * rotationMatrix.Left +
                m_halfHeight * rotationMatrix.Down +
                m_halfDepth * rotationMatrix.Forward;

            // Each remaining corner steps a full edge length from a corner already computed, so
            // the order of these lines matters. With width 2, height 4, depth 6 and no rotation,
            // FrontBottomLeft is (-1,-2,-3), FrontBottomRight is (1,-2,-3) and BackBottomLeft is
            // (-1,-2,3).
            corners[(int)BoxCornerIndices.FrontBottomRight] =
                corners[(int)BoxCornerIndices.FrontBottomLeft] + m_width * rotationMatrix.Right;

            corners[(int)BoxCornerIndices.FrontTopLeft] =
                corners[(int)BoxCornerIndices.FrontBottomLeft] + m_height * rotationMatrix.Up;

            corners[(int)BoxCornerIndices.BackBottomLeft] =
                corners[(int)BoxCornerIndices.FrontBottomLeft] + m_depth * rotationMatrix.Backward;

            corners[(int)BoxCornerIndices.BackBottomRight] =
                corners[(int)BoxCornerIndices.BackBottomLeft] + m_width * rotationMatrix.Right;

            corners[(int)BoxCornerIndices.FrontTopRight] =
                corners[(int)BoxCornerIndices.FrontBottomRight] + m_height * rotationMatrix.Up;

            corners[(int)BoxCornerIndices.BackTopLeft] =
                corners[(int)BoxCornerIndices.FrontTopLeft] + m_depth * rotationMatrix.Backward;

            corners[(int)BoxCornerIndices.BackTopRight] =
                corners[(int)BoxCornerIndices.BackTopLeft] + m_width * rotationMatrix.Right;

        }

        /// <summary>
        /// Calculates and outputs the location of the nearest point from
        /// the centre of the box to the location of a test point.
        /// </summary>
        /// <param name="squaredDistance">
        /// When the testPoint lies outside the box, the return value
        /// is the squared distance of the testpoint to the nearest point on the boundary.
        /// When the testPoint lies inside the box, the return value
        /// is a negative value whose magnitude is the squared distance to the nearest box boundary
        /// along an axis.
        /// </param>
        public void GetClosestPointOnBox(
            Vector3 testPoint,
            out Vector3 boxPoint,
            out float squaredDistance)
        {
            // In box space the faces are aligned to the axes, so clamping each coordinate to the
            // half extents gives the closest point.
            Vector3 transPoint = Global.SafeTransform(testPoint,
                Matrix.Invert(currentWorld));

            boxPoint = new Vector3();
            float sign = 1; /*Use the inverted distance when the test point
            lies inside the box*/

            // Transform the point into box relative space

            // X axis checking
            if (transPoint.X < -m_halfWidth)
                boxPoint.X = -m_halfWidth;
            else if (transPoint.X > m_halfWidth)
                boxPoint.X = m_halfWidth;
            else boxPoint.X = transPoint.X;

            // Y axis checking
            if (transPoint.Y < -m_halfHeight)
                boxPoint.Y = -m_halfHeight;
            else if (transPoint.Y > m_halfHeight)
                boxPoint.Y = m_halfHeight;
            else boxPoint.Y = transPoint.Y;

            // Z axis checking
            if (transPoint.Z < -m_halfDepth)
                boxPoint.Z = -m_halfDepth;
            else if (transPoint.Z > m_halfDepth)
                boxPoint.Z = m_halfDepth;
            else boxPoint.Z = transPoint.Z;

            // The point is unchanged only when no axis was clamped, which means the test point is
            // inside the box or on its surface.
            if (boxPoint == transPoint)
            {
                sign = -1;

                // Distances to the six faces: the l values measure to the negative faces and the r
                // values to the positive ones. With halfWidth 1 and X 0.8, lWidth is 1.8 and
                // rWidth is 0.2.
                float lWidth = boxPoint.X + m_halfWidth;
                float lHeight = boxPoint.Y + m_halfHeight;
                float lDepth = boxPoint.Z + m_halfDepth;
                float rWidth = m_halfWidth - boxPoint.X;
                float rHeight = m_halfHeight - boxPoint.Y;
                float rDepth = m_halfDepth - boxPoint.Z;

                // X axis checking
                float xMin = Math.Min(lWidth, Math.Min(lHeight, lDepth));
                float xMax = Math.Min(rWidth, Math.Min(rHeight, rDepth));
                // This is the smallest of all six face distances, so only one coordinate is moved
                // onto the nearest face.
                float xAbsMin = Math.Min(xMin, xMax);

                // Ties are resolved in this order: -X, -Y, -Z, +X, +Y, +Z.
                if (xAbsMin == lWidth)
                    boxPoint.X = -m_halfWidth;
                else if (xAbsMin == lHeight)
                    boxPoint.Y = -m_halfHeight;
                else if (xAbsMin == lDepth)
                    boxPoint.Z = -m_halfDepth;
                else if (xAbsMin == rWidth)
                    boxPoint.X = m_halfWidth;
                else if (xAbsMin == rHeight)
                    boxPoint.Y = m_halfHeight;
                else if (xAbsMin == rDepth)
                    boxPoint.Z = m_halfDepth;
            }

            // Inside the box the result is negative. With X 0.8, halfWidth 1 and every other face
            // farther away, the point moves to X 1 and the result is -0.04. A point exactly on the
            // surface gives 0.
            squaredDistance = (transPoint - boxPoint).LengthSquared() * sign;

            // Transform the point back into real world dimensions
            Global.SafeTransform(ref boxPoint, ref currentWorld, out boxPoint);
        }

        /// <summary>
        /// Determines whether the given point lies within the box.
        /// </summary>
        /// <param name="point">The point in world space</param>
        /// <returns>True if the given point lies on or within the box</returns>
        public bool ContainsPoint(Vector3 point)
        {
            Vector3 transPoint = Global.SafeTransform(point,
                Matrix.Invert(currentWorld));

            // The comparisons are strict, so a point lying exactly on a face counts as contained.
            if (transPoint.X > m_halfWidth || transPoint.X < -m_halfWidth || 
                transPoint.Y > m_halfHeight || transPoint.Y < -m_halfHeight ||
                transPoint.Z > m_halfDepth || transPoint.Z < -m_halfDepth)
                return false;
            else return true;
        }

        /// <summary>
        /// Calculates and outputs the normal of the plane which lies along the face of
        /// the given box, whose surface lies closest to the position of a test point,
        /// using the previously calculated closest point on the box.
        /// </summary>
        public void GetCollisionPlaneNormal(
            Vector3 testPoint,
            ref Vector3 boxPoint,
            out Vector3 planeNormal)
        {
            // Transform both the test point and the point on the box into box space
            Vector3 transPoint = Global.SafeTransform(testPoint,
                Matrix.Invert(currentWorld));

            Vector3 transBoxPoint = Global.SafeTransform(boxPoint,
                Matrix.Invert(currentWorld));

            // Work out the bounds along each axis
            Vector3 boundsMax = 
                transPoint - new Vector3(m_width * 0.5f,
                m_height * 0.5f,
                m_depth * 0.5f);

            // The axis with the largest offset between the test point and the box point picks the
            // face. Ties go to X, then Y.
            Vector3 delta = transPoint - transBoxPoint;

            float deltaX = Math.Abs(delta.X);
            float deltaY = Math.Abs(delta.Y);
            float deltaZ = Math.Abs(delta.Z);

            float maxDelta = Math.Max(deltaX, Math.Max(deltaY, deltaZ));

            // Define a rectangle with boundary lines along the Y and Z axes
            if (maxDelta == deltaX)
                planeNormal = new Vector3(delta.X, 0, 0);

            // Or define a rectangle with boundary lines along the X and Z axes
            else if (maxDelta == deltaY)
                planeNormal = new Vector3(0, delta.Y, 0);

            // Or define a rectangle with boundary lines along the X and Y axes
            else planeNormal = new Vector3(0, 0, delta.Z);

            // The normal is flipped whenever its dot product with boundsMax, which is the test
            // point minus the half extents, is negative.
            if (Vector3.Dot(boundsMax, planeNormal) < 0)
                planeNormal = -planeNormal;

            // TransformNormal ignores translation. Any scale in the world matrix changes the
            // length, which the following normalise undoes.
            Global.SafeTransformNormal(ref planeNormal,
                ref currentWorld,
                out planeNormal);

            Global.SafeNormalise(ref planeNormal);
        }

        /// <summary>
        /// Outputs the position of the centre of the given box.
        /// </summary>
        public void GetCentre(out Vector3 centre)
        {
            // The centre is the local origin carried through the world matrix, which is the world
            // translation.
            centre = Vector3.Zero;
            Global.SafeTransform(ref centre, ref currentWorld, out centre);
        }

        public Vector3 GetCentre()
        {
            Vector3 centre = Vector3.Zero;
            Global.SafeTransform(ref centre, ref currentWorld, out centre);

            return centre;
        }

        /// <summary>
        /// Calculates and outputs the interval [min,max] of a box along an axis.
        /// </summary>
        public void GetSpanAlongAxis(out float min, out float max, Vector3 axis)
        {
            float projectionWidth;
            float projectionHeight;
            float projectionDepth;

            Vector3 currentRight = this.currentWorld.Right;
            Vector3 currentUp = this.currentWorld.Up;
            Vector3 currentBackward = this.currentWorld.Backward;

            Vector3.Dot(ref axis, ref currentRight, out projectionWidth);
            Vector3.Dot(ref axis, ref currentUp, out projectionHeight);
            Vector3.Dot(ref axis, ref currentBackward, out projectionDepth);

            // The projected half extent is the sum of |axis · basis| times each half size. The
            // basis vectors come straight from currentWorld, so any world scale also scales the
            // span. The axis is not normalised, so the results are scaled by its length.
            projectionWidth = Math.Abs(projectionWidth) * m_halfWidth;
            projectionHeight = Math.Abs(projectionHeight) * m_halfHeight;
            projectionDepth = Math.Abs(projectionDepth) * m_halfDepth;

            float totalSpan = projectionWidth + projectionHeight + projectionDepth;

            Vector3 boxCentre;
            GetCentre(out boxCentre);
            float projectionCentre;
            Vector3.Dot(ref boxCentre, ref axis, out projectionCentre);

            min = projectionCentre - totalSpan;
            // Example: axis (1,0,0), an unrotated box of width 2 centred at (5,0,0) gives min 4
            // and max 6.
            max = projectionCentre + totalSpan;
        }
        #endregion

        public override void Draw(
            ref GraphicsDevice device,
            ref Effect effect,
            Vector4 color)
        {
            // Until the buffers exist, the call that builds them draws nothing.
            if (vBuffer != null)
            {
                DrawIndexedTriangleList(ref device, ref effect,
                    ref vBuffer, ref iBuffer, color,
                    numVertices, numTriangles);
            }
            else
            {
                GenerateVertices(ref device);
                GenerateIndices(ref device);
            }
        }
    }
}
