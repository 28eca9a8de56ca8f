using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace AdvancedModelPipeline
{
    /// <summary>
    /// XML-serializable class containing skeleton bone information, used 
    /// for simple skeletal animation systems.
    /// </summary>
    public sealed class AdvancedModelBoneContent
    {
        /// <summary>
        /// Bone's Child Indices
        /// </summary>
        [ContentSerializer(ElementName = "Children")]
        List<int> children;

        /// <summary>
        /// Bone's index into the Model.Bones array
        /// </summary>
        [ContentSerializer(ElementName = "Index")]
        int index;

        /// <summary>
        /// Bone's name
        /// </summary>
        [ContentSerializer(ElementName = "Name")]
        string name;

        /// <summary>
        /// Bone's parent Index.
        /// </summary>
        [ContentSerializer(ElementName = "Parent")]
        int parent;

        /// <summary>
        /// Bone's transformation matrix.  All modifications from parent bone should be applied 
        /// to this transform before it is applied to the parents transform.
        /// </summary>
        [ContentSerializer(ElementName = "Transform")]
        Matrix transform;

        /// <summary>
        /// Gets or sets the bone's children.
        /// </summary>
        public List<int> Children
        {
            // The constructor never sets the children, so this stays null until a caller assigns a
            // list. The list itself stays changeable through this property.
            get { return children; }
            set { children = value; }
        }

        /// <summary>
        /// Gets the bone's index into the Model.Bones array.
        /// </summary>
        public int Index
        {
            // Index, name, parent and transform are set only in the constructor and have no
            // setters.
            get { return index; }
        }

        /// <summary>
        /// Gets the bone's name.
        /// </summary>
        public string Name
        {
            get { return name; }
        }

        /// <summary>
        /// Gets the bone's parent bone's index in the Model.Bones array
        /// </summary>
        [ContentSerializerIgnore]
        public int Parent
        {
            // The field holds the value that is saved; this property is ignored by the serializer
            // so the parent index is written once.
            get { return parent; }
        }

        /// <summary>
        /// Gets the bone's transform matrix.
        /// </summary>
        [ContentSerializerIgnore]
        public Matrix Transform
        {
            // This is the bone's own transform. The field comment says that changes from the
            // parent bone go onto this one first, and the parent's transform is applied after
            // that.
            get { return transform; }
        }      

        /// <summary>
        /// This is private because it is only here for Xml Serialization support.
        /// </summary>
        private AdvancedModelBoneContent()
        { }

        /// <summary>
        /// Contructor.
        /// </summary>
        /// <param name="name">Bone's name.</param>
        /// <param name="index">Bone's index into the Model.Bones array.</param>
        /// <param name="transform">Bone's transform matrix.</param>
        /// <param name="parent">Index of the parent bone of this bone.</param>
        internal AdvancedModelBoneContent(string name, int index, Matrix transform, int parent)
        {
            // No checks are made here, so the index and parent are stored even if they fall
            // outside the bone list.
            this.name = name;
            this.index = index;
            this.transform = transform;
            this.parent = parent;
        }
    }

    /// <summary>
    /// Represents a bone list, ordered based on how the model is stored in the file.
    /// </summary>
    public sealed class AdvancedModelBoneContentCollection : ReadOnlyCollection<AdvancedModelBoneContent>
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        internal AdvancedModelBoneContentCollection(IList<AdvancedModelBoneContent> bones)
            : base(bones)
        { }
    }
}
