/*
 * Represents a mesh edge by two vertex indices, the indices of two triangles on it, a direction
 * vector and a length. Reversed flips the direction, and the equality operators compare endpoints
 * crosswise.
 */
using Microsoft.Xna.Framework;

namespace AdvancedModelSystem
{   
    public class Edge
    {
        private ushort startIndex;
        private ushort endIndex;
        private ushort firstTriangleIndex;
        private ushort secondTriangleIndex;

        private Vector3 edgeVector;
        private float length;

        #region public Propreties

        public ushort StartIndex
        {
            get { return startIndex; }
        }

        public ushort EndIndex
        {
            get { return endIndex; }
        }

        /// <summary>
        /// The stored ushort is widened to int, so values stay within 0 to 65535.
        /// </summary>
        public int FirstTriangleIndex
        {
            get { return firstTriangleIndex; }
        }

        public int SecondTriangleIndex
        {
            get { return secondTriangleIndex; }
        }

        public float Length
        {
            get { return length; }
        }

        public Vector3 EdgeVector
        {
            get { return edgeVector; }
        }

        /// <summary>
        /// Computed from the stored length rather than from edgeVector; a length of 3 gives 9.
        /// </summary>
        public float LengthSquared
        {
            get { return length * length; }
        }

        #endregion

        #region Constructors

        public Edge(ushort startIndex, ushort endIndex,
            ushort firstTriangleIndex, ushort secondTriangleIndex,
            Vector3 edgeVector,
            float length)
        {
            this.startIndex = startIndex;
            this.endIndex = endIndex;
            this.firstTriangleIndex = firstTriangleIndex;
            this.secondTriangleIndex = secondTriangleIndex;
            this.edgeVector = edgeVector;
            this.length = length;
        }

        /// <summary>
        /// Triangle indices and length stay 0 and edgeVector stays zero here.
        /// </summary>
        public Edge(ushort startIndex, ushort endIndex)
        {
            this.startIndex = startIndex;
            this.endIndex = endIndex;
        }

        #endregion

        /// <summary>
        /// Edge 4→7 becomes 7→4 with a negated vector; triangle indices and length carry over
        /// unchanged.
        /// </summary>
        public Edge Reversed()
        {
            Edge reversedEdge = new Edge(endIndex, startIndex,
                firstTriangleIndex, secondTriangleIndex,
                -edgeVector, length);

            return reversedEdge;
        }

		/// <summary>
		/// Edge 4→7 equals 7→4 but not another 4→7; triangle data is ignored. A null operand throws
		/// because fields are read directly.
		/// </summary>
		public static bool operator ==(Edge firstEdge, Edge secondEdge)
		{
			if (firstEdge.startIndex == secondEdge.endIndex &&
				firstEdge.endIndex == secondEdge.startIndex)
				return true;

			return false;
		}

		public static bool operator !=(Edge firstEdge, Edge secondEdge)
		{
			return !(firstEdge == secondEdge);
		}
    }
}
