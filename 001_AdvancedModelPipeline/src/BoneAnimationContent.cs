/*
 * Holds one bone's keyframe list within a clip, plus a read-only collection of such entries. The
 * ContentSerializer names sit on the private fields, and the public getters are marked ignored, so
 * serialization goes through the fields only.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.Xna.Framework.Content;

namespace AdvancedModelPipeline
{
    /// <summary>
    /// The keyframes of one bone in an animation clip.
    /// </summary>
    public sealed class BoneAnimationContent
    {
        [ContentSerializer(ElementName = "BoneName")]
        string boneName;

        [ContentSerializer(ElementName = "Keyframes")]
        KeyFrameContentCollection keyframes;

        [ContentSerializerIgnore]
        public string BoneName
        { get { return boneName; } }

        [ContentSerializerIgnore]
        public KeyFrameContentCollection Keyframes
        { get { return keyframes; } }

        /// <summary>
        /// A parameterless constructor lets the content serializer create an instance and then fill
        /// its fields.
        /// </summary>
        private BoneAnimationContent() { }

        internal BoneAnimationContent(string boneName, List<KeyframeContent> keyframes)
        {
            this.boneName = boneName;
            this.keyframes = new KeyFrameContentCollection(keyframes);
        }
    }

    /// <summary>
    /// The bone animations of one clip.
    /// </summary>
    public sealed class BoneAnimationContentCollection : ReadOnlyCollection<BoneAnimationContent>
    {
        /// <summary>
        /// ReadOnlyCollection keeps a reference to the list it wraps, so later changes to that list
        /// remain visible through the collection.
        /// </summary>
        internal BoneAnimationContentCollection(IList<BoneAnimationContent> boneAnimations)
            : base(boneAnimations)
        { }
    }
}
