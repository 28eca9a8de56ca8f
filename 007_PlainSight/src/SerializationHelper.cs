/*
 * Saves and loads levels, game objects, advanced models and characters as binary files under a
 * "DedicatedContent/" folder, adding an extension that sets the file type. Each method only opens
 * the stream and hands a BinaryWriter or BinaryReader to the type's own SaveToFile or
 * LoadFromFile, so the file layout is set entirely by those types.
 */
using System.IO;
using AdvancedModelSystem;
using Microsoft.Xna.Framework;
using FenmeNia.Entities.GameEntities;
using FenmeNia.Entities;

namespace PlainSight
{
    public static class SerializationHelper
    {
        #region Level

        /// <summary>
        /// Writes "DedicatedContent/&lt;name&gt;.level"; FileMode.Create overwrites any existing
        /// file.
        /// </summary>
        public static void SaveLevel(Level level, string name)
        {
            using (FileStream s = new FileStream("DedicatedContent/" + name + ".level", FileMode.Create))
            {
                BinaryWriter w = new BinaryWriter(s);
                level.SaveToFile(w);
            }
        }

        /// <summary>
        /// FileMode.Open throws if the file is missing; the stream closes after LoadFromFile has
        /// returned the level.
        /// </summary>
        public static Level LoadLevel(string name)
        {
            using (FileStream s = new FileStream("DedicatedContent/" + name + ".level", FileMode.Open))
            {
                BinaryReader r = new BinaryReader(s);
                return Level.LoadFromFile(r);
            }
        }

        #endregion
        #region Game Objects

        /// <summary>
        /// Shares the ".object" extension with LoadPhysicalObject; the caller's choice of method
        /// decides which loader reads the file.
        /// </summary>
        public static GameObject LoadObject(string name)
        {
            using (FileStream s = new FileStream("DedicatedContent/" + name + ".object", FileMode.Open))
            {
                BinaryReader r = new BinaryReader(s);
                return GameObject.LoadFromFile(r);
            }
        }

        public static PhysicalObject LoadPhysicalObject(string name)
        {
            using (FileStream s = new FileStream("DedicatedContent/" + name + ".object", FileMode.Open))
            {
                BinaryReader r = new BinaryReader(s);
                return PhysicalObject.LoadFromFile(r);
            }
        }

        #endregion
        #region Advanced Models

        /// <summary>
        /// Overwrites any existing "&lt;name&gt;.model".
        /// </summary>
        public static void SaveModel(AdvancedModel model, string name)
        {
            using (FileStream s = new FileStream("DedicatedContent/" + name + ".model", FileMode.Create))
            {
                BinaryWriter w = new BinaryWriter(s);
                model.SaveToFile(w);
            }
        }

        public static AdvancedModel LoadModel(string name)
        {
            using (FileStream s = new FileStream("DedicatedContent/" + name + ".model", FileMode.Open))
            {
                BinaryReader r = new BinaryReader(s);
                return AdvancedModel.LoadFromFile(r);
            }
        }

        #endregion
        #region Character

        /// <summary>
        /// Writes "DedicatedContent/&lt;name&gt;.character", replacing an existing file.
        /// </summary>
        public static void SaveCharacter(PSCharacter character, string name)
        {
            using (FileStream s = new FileStream("DedicatedContent/" + name + ".character", FileMode.Create))
            {
                BinaryWriter w = new BinaryWriter(s);
                character.SaveToFile(w);
            }
        }

        /// <summary>
        /// Throws if "&lt;name&gt;.character" does not exist.
        /// </summary>
        public static PSCharacter LoadCharacter(string name)
        {
            using (FileStream s = new FileStream("DedicatedContent/" + name + ".character", FileMode.Open))
            {
                BinaryReader r = new BinaryReader(s);
                return PSCharacter.LoadFromFile(r);
            }
        }

        #endregion
    }
}
