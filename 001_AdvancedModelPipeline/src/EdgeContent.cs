#region Using Statements

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content.Pipeline.Graphics;

#endregion

namespace AdvancedModelPipeline
{
    /// <summary>
    /// Represents an edge of a triangle
    /// </summary>
    public class EdgeContent
    {
        #region Fields

        /// <summary>
        /// The starting index of the edge
        /// </summary>
        private ushort startIndex;

        /// <summary>
        /// The ending index of the edge
        /// </summary>
        private ushort endIndex;

        /// <summary>
        /// The index of the first triangle containing this edge
        /// </summary>
        private ushort firstTriangleIndex;

        /// <summary>
        /// The index of the second triangle containing this edge
        /// </summary>
        private ushort secondTriangleIndex;

        /// <summary>
        /// The vector of the edge
        /// </summary>
        private Vector3 edgeVector;

        /// <summary>
        /// The length of the edge vector
        /// </summary>
        private float length;

        #endregion

        #region Class Properties

        /// <summary>
        /// Read Only StartIndex
        /// </summary>
        public ushort StartIndex { get { return startIndex; } }

        /// <summary>
        /// Read Only EndIndex
        /// </summary>
        public ushort EndIndex { get { return endIndex; } }

        /// <summary>
        /// Read Write FirstTriangleIndex
        /// </summary>
        public ushort FirstTriangleIndex
        {
            get { return firstTriangleIndex; }
            set { firstTriangleIndex = value; }
        }

        /// <summary>
        /// Read Write SecondTriangleIndex
        /// </summary>
        public ushort SecondTriangleIndex
        {
            // Not set by the constructor, so this stays 0 until assigned.
            get { return secondTriangleIndex; }
            set { secondTriangleIndex = value; }
        }

        /// <summary>
        /// Read Only EdgeVector
        /// </summary>
        public Vector3 EdgeVector { get { return edgeVector; } }

        /// <summary>
        /// Read Only length
        /// </summary>
        public float Length { get { return length; } }

        #endregion

        #region Constructors

        /// <summary>
        /// Creates a new EdgeContent object between the specified vertex indices
        /// </summary>
        /// <param name="startIndex">The starting index of the edge</param>
        /// <param name="endIndex">The ending index of the edge</param>
        /// <param name="firstTriangleIndex">The first triangle containing this edge</param>
        /// <param name="positions">Used to compute the edge vector.</param>
        public EdgeContent(ushort startIndex, ushort endIndex, int firstTriangleIndex, PositionCollection positions)
        {
            this.startIndex = startIndex;
            this.endIndex = endIndex;
            // Triangle indices above 65535 do not fit in a ushort.
            this.firstTriangleIndex = (ushort)firstTriangleIndex;
            // Points from start to end, so start (0,0,0) and end (3,4,0) give (3,4,0) with length
            // 5. Both indices must be valid for positions.
            edgeVector = positions[endIndex] - positions[startIndex];
            length = edgeVector.Length();
        }

        #endregion

        #region Operator Overloads

        /// <summary>
        /// Edges match only when they join the same vertices in opposite directions: 2→5 equals
        /// 5→2, but 2→5 does not equal 2→5. Triangle indices are not compared. Both edges must be
        /// non-null, since their fields are read directly.
        /// </summary>
        public static bool operator ==(EdgeContent firstEdge, EdgeContent secondEdge)
        {
            return ((firstEdge.startIndex == secondEdge.endIndex) &&
                    (firstEdge.endIndex == secondEdge.startIndex));
        }

        public static bool operator !=(EdgeContent firstEdge, EdgeContent secondEdge)
        {
            // Kept as the exact negation of == so the two never disagree.
            return (!(firstEdge == secondEdge));
        }

        #endregion
    }
}
