/*
 * Holds a player's character: its player slot, active flag, name, attachables, animation frame
 * counters and movement state, on top of CollidableEntity's collision and simulation state. Reset
 * stops all motion and rewinds the animation and movement state, while RemovePlayer only clears
 * IsActive.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using AdvancedModelSystem;

namespace FenmeNia.Entities.GameEntities
{
    /// <summary>
    /// A player's character. Every character shares one model.
    /// </summary>
    public class Character : CollidableEntity
    {
        protected static AdvancedModel model;
        protected List<Attachable> attachables = new List<Attachable>();
        protected int currentFrame, lastFrame;
        protected MovementStates movementState, jumpDirection;

        public byte PlayerIndex { get; set; }
        public bool IsActive { get; set; }
        public string Name { get; set; }

        public Character()
        {
        }

        public Character(byte playerIndex, ref AdvancedModel characterModel)
        {
            PlayerIndex = playerIndex;
            // model is static, so each construction with a model replaces the one that every
            // character uses.
            model = characterModel;
            Name = "";
        }

        /// <summary>
        /// Puts the character back at rest.
        /// </summary>
        public virtual void Reset()
        {
            // All three copies of the velocity are cleared so none of the states keeps the old
            // motion.
            simulationState.Velocity = previousSimulationState.Velocity = actualState.Velocity = Vector3.Zero;
            currentFrame = lastFrame = 0;
            movementState = jumpDirection = MovementStates.None;
        }

        /// <summary>
        /// Takes the character out of play.
        /// </summary>
        public virtual void RemovePlayer()
        {
            IsActive = false;
        }
    }
}
