/*
 * A numbered trigger volume that raises TriggerFired at most once for each character id and can be
 * saved, loaded and ordered by Number. Level.Read and Level.LoadFromFile create them, Activate
 * gives a trigger collision spheres of a chosen radius at its world matrix, and Draw renders the
 * outer sphere only while Visible is true. Level.Read sorts its triggers by Number through
 * CompareTo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using AdvancedModelSystem;
using FenmeNia.Entities.CollisionShapes;
using FenmeNia.Graphics;

namespace FenmeNia.Entities.GameEntities
{
    public class TriggerPoint : CollidableEntity, IComparable
    {
        public delegate void TriggerEventHandler(object sender, TriggerArgs args);
        public event TriggerEventHandler TriggerFired;
        public bool Visible { get; set; }
        public int Number { get; set; }
        /// <summary>
        /// Ids of characters that have already fired this trigger.
        /// </summary>
        public List<byte> CharactersTriggeredBy { get; set; }
        public AdvancedModel model;

        /// <summary>
        /// Used by LoadFromFile, which fills in Number, world, colour and the triggered list
        /// itself.
        /// </summary>
        public TriggerPoint()
        {
        }

        public TriggerPoint(Matrix world, int number)
        {
            currentWorld = world;
            // New triggers are red and hidden.
            Colour = new Vector4(1, 0, 0, 1);
            Visible = false;
            Number = number;
            CharactersTriggeredBy = new List<byte>();
        }

        public void FireTrigger(byte triggeringCharacter)
        {
            // A repeat from the same character is ignored; the id is recorded even when nothing is
            // subscribed, so a later subscriber never hears about that character.
            if (!CharactersTriggeredBy.Contains(triggeringCharacter))
            {
                CharactersTriggeredBy.Add(triggeringCharacter);
                if (TriggerFired != null)
                {
                    TriggerArgs args = new TriggerArgs(Number, triggeringCharacter);
                    TriggerFired(this, args);
                }
            }
        }

        public void Activate(float radius)
        {
            // Two separate sphere instances are created, one as the outer sphere and one in
            // CollisionShapes; calling Activate again adds a further shape.
            this.OuterCollisionSphere = new CollisionSphere(radius, currentWorld);
            this.CollisionShapes.Add(new CollisionSphere(radius, currentWorld));
        }

        public void Draw(GraphicsDevice device, ref Effect effect)
        {
            if (!Visible) { return; }

            EffectParameterManager.SetParameter(ref effect, EffectParameterName.TextureFactor, 1.0f);
            // Draws the outer sphere set by Activate.
            this.OuterCollisionSphere.Draw(ref device, ref effect, colour);
        }

        public void SaveToFile(System.IO.BinaryWriter writer)
        {
            // Writes Number and then the world matrix, the order LoadFromFile reads; Visible and
            // the triggered list are not saved.
            writer.Write(this.Number);
            FenmeNia.IO.FileIO.WriteMatrix(writer, this.currentWorld);
        }

        public static TriggerPoint LoadFromFile(System.IO.BinaryReader reader)
        {
            TriggerPoint newTrigger = new TriggerPoint();
            newTrigger.Number = reader.ReadInt32();
            newTrigger.CurrentWorld = FenmeNia.IO.FileIO.ReadMatrix(reader);
            newTrigger.Colour = new Vector4(1, 0, 0, 1);
            newTrigger.CharactersTriggeredBy = new List<byte>();
            return newTrigger;
        }

        public int CompareTo(object obj)
        {
            // Any other argument, null included, throws ArgumentException.
            if (obj is TriggerPoint)
            {
                TriggerPoint val = (TriggerPoint)obj;
                return (this.Number.CompareTo(val.Number));
            }
            else { throw new ArgumentException("Object is not a TriggerPoint"); }
        }
    }

    /// <summary>
    /// TriggerID is the trigger's Number and TriggeredByID is the byte character id widened to int.
    /// </summary>
    public class TriggerArgs : EventArgs
    {
        public int TriggerID;
        public int TriggeredByID;

        public TriggerArgs(int triggerID, int triggeredBy)
        {
            this.TriggerID = triggerID;
            this.TriggeredByID = triggeredBy;
        }
    }
}
