using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.Xna.Framework.Content;

namespace AdvancedModelPipeline
{
    public sealed class AdvancedModelAnimationClipContent
    {
        /// <summary>
        /// The private fields carry the element names while the public properties are ignored, so
        /// each value appears once in the compiled content.
        /// </summary>
        [ContentSerializer(ElementName = "Name")]
        string name;

        [ContentSerializer(ElementName = "Duration")]
        TimeSpan duration;

        [ContentSerializer(ElementName = "BoneAnimations")]
        BoneAnimationContentCollection boneAnimations;

        /// <summary>
        /// Gets the name of the animation clip.
        /// </summary>
        public string Name
        { get { return name; } }

        /// <summary>
        /// Gets the total length of the animation clip.
        /// </summary>
        [ContentSerializerIgnore]
        public TimeSpan Duration
        {
            // Duration is the only clip value that can change after construction; it is not
            // checked against the keyframe times.
            get { return duration; }
            set { duration = value; }
        }

        /// <summary>
        /// Gets the animation keyframes for each bone.
        /// </summary>
        [ContentSerializerIgnore]
        public BoneAnimationContentCollection BoneAnimations
        {
            get { return boneAnimations; }
        }

        /// <summary>
        /// This is private because it is only here for XML Serialization purposes.
        /// </summary>
        private AdvancedModelAnimationClipContent() { }

        /// <summary>
        /// Constructor.
        /// </summary>
        internal AdvancedModelAnimationClipContent(string name, TimeSpan duration, IDictionary<string, List<KeyframeContent>> boneAnimations)
        {
            this.name = name;
            this.duration = duration;

            // One bone animation is built per dictionary entry, in the order the dictionary
            // enumerates them. An empty dictionary gives an empty collection, and a null one
            // throws when the loop starts.
            List<BoneAnimationContent> animations = new List<BoneAnimationContent>();
            BoneAnimationContent animContent = null;
            foreach (KeyValuePair<string, List<KeyframeContent>> boneAnim in boneAnimations)
            {
                animContent = new BoneAnimationContent(boneAnim.Key, boneAnim.Value);
                animations.Add(animContent);
            }
            // The clip keeps only the wrapped list, so callers see the bone animations as
            // read-only.
            this.boneAnimations = new BoneAnimationContentCollection(animations);
        }
    }

    /// <summary>
    /// ReadOnlyCollection wraps the given list rather than copying it, so changes to that list
    /// through another reference still show here.
    /// </summary>
    public sealed class AdvancedModelAnimationClipContentCollection : ReadOnlyCollection<AdvancedModelAnimationClipContent>
    {
        internal AdvancedModelAnimationClipContentCollection(IList<AdvancedModelAnimationClipContent> animations)
            : base(animations)
        { }
    }
}
