using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace AdvancedModelPipeline
{
    /// <summary>
    /// Represents a single point in a keyframe animation timeline.
    /// </summary>
    /// <remarks>
    /// It has only a time value and a transform matrix.
    /// </remarks>
    public sealed class KeyframeContent
    {
        // one frame of animation: time, local transform
        [ContentSerializer]
        private long time;
        /// <summary>
        /// Both values are set only by the constructor, so a keyframe cannot change after it is
        /// built.
        /// </summary>
        [ContentSerializer]
        private Matrix transform;

        /// <summary>
        /// Gets the time value.
        /// </summary>
        [ContentSerializerIgnore]
        public long Time
        {
            // Read through the property only; the serializer is told to skip it so the value is
            // never written twice.
            get { return time; }
        }

        /// <summary>
        /// Gets the transform value.
        /// </summary>
        [ContentSerializerIgnore]
        public Matrix Transform
        {
            get { return transform; }
        }

        /// <summary>
        /// Default constructor is private to force use of the main one that takes 
        /// parameters.
        /// </summary>
        private KeyframeContent() { }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="time">Time value.</param>
        /// <param name="transform">Transform matrix.</param>
        internal KeyframeContent(long time, Matrix transform)
        {
            // No check is made on the time value, so zero, negative or repeated times are kept as
            // given.
            this.time = time;
            this.transform = transform;
        }
    }

    /// <summary>
    /// Represents a list of keyframes.
    /// </summary>
    public sealed class KeyFrameContentCollection : ReadOnlyCollection<KeyframeContent>
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="keyFrames">List of KeyframeContent objects.</param>
        internal KeyFrameContentCollection(IList<KeyframeContent> keyFrames)
            : base(keyFrames)
        { }
    }
}
