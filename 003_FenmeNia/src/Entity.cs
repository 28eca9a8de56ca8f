/*
 * Base object for positioned, rotated, uniformly scaled things in the world. Each Entity keeps a
 * world matrix alongside three EntityState snapshots (actual, simulation and previous simulation)
 * holding position, velocity, rotation and cached direction vectors. Data flows both ways:
 * assigning CurrentWorld decomposes the matrix into actualState and copies it into
 * simulationState, while ApplyChangesToWorld rebuilds currentWorld from scaleMatrix and
 * actualState. UpdatePreviousWorld saves the current matrix before it changes, and Update and Draw
 * are empty hooks.
 */
#region Using Statements
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using AdvancedModelSystem;
#endregion

namespace FenmeNia
{
    namespace Entities
    {
    
                
        public class Entity
        {
            /// <summary>
            /// Value snapshot of an entity's motion; the direction vectors are cached and need
            /// SetDirections after Rotation changes.
            /// </summary>
            [Serializable]
            public struct EntityState
            {
                public Vector3 Position;
                public Vector3 Velocity;
                public Quaternion Rotation;
                public Vector3 Up;
                public Vector3 Forward;
                public Vector3 Right;

                /// <summary>
                /// Derives the three axes from Rotation alone; with identity rotation Up is
                /// (0,1,0), Forward (0,0,-1) and Right (1,0,0).
                /// </summary>
                public void SetDirections()
                {
                    Matrix data = Matrix.CreateFromQuaternion(this.Rotation);
                    Up = data.Up;
                    Forward = data.Forward;
                    Right = data.Right;
                }
                public void SetMatrix(Matrix matrix)
                {

                    Vector3 Scale;
                    // Scale is decomposed and dropped, and Velocity is left as it was.
                    matrix.Decompose(out Scale, out this.Rotation, out this.Position);
                    this.SetDirections();

                }

                /// <summary>
                /// Scale is applied before rotation and the translation is written last: for scale
                /// 2, identity rotation and Position (1,2,3) the result is diag(2,2,2) translated
                /// by (1,2,3).
                /// </summary>
                public Matrix GetMatrix(float scale)
                {
                    Matrix d = Matrix.CreateScale(scale) * Matrix.CreateFromQuaternion(Rotation);
                    d.Translation = Position;
                    return d;
                }


                /// <summary>
                /// Compares only Position, Velocity and Rotation with exact float equality; the
                /// cached direction vectors play no part.
                /// </summary>
                public static bool operator==(EntityState e1, EntityState e2)
                {
                    return e1.Position == e2.Position && e1.Velocity == e2.Velocity && e1.Rotation == e2.Rotation;
                }

                public static bool operator !=(EntityState e1, EntityState e2)
                {
                    return e1.Position != e2.Position || e1.Velocity != e2.Velocity || e1.Rotation != e2.Rotation;
                }

                /// <summary>
                /// Copies every component of all six fields, directions included, so the two states
                /// compare equal afterwards.
                /// </summary>
                public void CopyFrom(EntityState fromState)
                {
                    Position.X = fromState.Position.X;
                    Position.Y = fromState.Position.Y;
                    Position.Z = fromState.Position.Z;

                    Velocity.X = fromState.Velocity.X;
                    Velocity.Y = fromState.Velocity.Y;
                    Velocity.Z = fromState.Velocity.Z;

                    Rotation.X = fromState.Rotation.X;
                    Rotation.Y = fromState.Rotation.Y;
                    Rotation.Z = fromState.Rotation.Z;
                    Rotation.W = fromState.Rotation.W;
                    
                    Up.X = fromState.Up.X;
                    Up.Y = fromState.Up.Y;
                    Up.Z = fromState.Up.Z;

                    Forward.X = fromState.Forward.X;
                    Forward.Y = fromState.Forward.Y;
                    Forward.Z = fromState.Forward.Z;

                    Right.X = fromState.Right.X;
                    Right.Y = fromState.Right.Y;
                    Right.Z = fromState.Right.Z;
                }
            }

            #region Variables
            
            /// <summary>
            /// actualState drives the world matrix; simulationState is reset from actualState
            /// whenever CurrentWorld is assigned; previousSimulationState is only set by the
            /// constructors in this class.
            /// </summary>
            public EntityState previousSimulationState;
            public EntityState simulationState;

            public EntityState actualState;
            public float speedSquared;
            /// <summary>
            /// the world matrix for the object
            /// </summary>
            protected Matrix currentWorld, previousWorld, scaleMatrix;
            /// <summary>
            /// Backing value for Scale; CollisionShape.Offset reads it directly.
            /// </summary>
            protected float m_scaleValue;
            /// <summary>
            /// sets or gets the scale of the object
            /// </summary>
            public virtual float Scale
            {
                get 
                {
                    return m_scaleValue;
                }
                set 
                {
                    // Only scaleMatrix is rebuilt here; currentWorld keeps its old scale until
                    // ApplyChangesToWorld runs.
                    m_scaleValue = value;
                    Matrix.CreateScale(m_scaleValue, out scaleMatrix);
                }
            }
            /// <summary>
            /// sets and gets the colour of the object
            /// </summary>
            protected Vector4 colour;

            public virtual Vector4 Colour
            {
                get { return colour; }
                set { colour = value; }
            }
            #endregion

            #region Read Write - Accessors
            /// <summary>
            /// incapsulation for current world matrix
            /// </summary>
            public virtual Matrix CurrentWorld
            {
                get { return currentWorld; }
                set 
                {
                    currentWorld = value;

                    
                    Vector3 scale;
                    // Rotation and position go straight into actualState, while its Velocity is
                    // kept.
                    currentWorld.Decompose(out scale, out actualState.Rotation, out actualState.Position);
                    // Only the X scale is kept, so a matrix scaled (2,3,4) gives Scale 2, and
                    // later rebuilds through ApplyChangesToWorld come out uniform at 2.
                    Scale = scale.X;
                    // Must follow the assignment above because the directions are read from
                    // currentWorld.
                    SetDirections();
                    // Keeps simulationState in step with a world set from outside, including
                    // actualState's velocity and directions.
                    simulationState.CopyFrom(actualState);
                }
            }
            /// <summary>
            /// incapsulation for previous world matrix
            /// </summary>
            public virtual Matrix PreviousWorld
            {
                get { return previousWorld; }
            }
            #endregion

            #region Constructors
            public Entity()
            {
                // Goes through the setter, so Scale becomes 1 and scaleMatrix identity before
                // anything else runs.
                CurrentWorld = Matrix.Identity;
                actualState.Position = Vector3.Zero;
                actualState.Velocity = Vector3.Zero;
                actualState.Rotation = Quaternion.Identity;
                
                UpdatePreviousWorld();

                simulationState.Position = Vector3.Zero;
                simulationState.Velocity = Vector3.Zero;
                simulationState.Rotation = Quaternion.Identity;

                previousSimulationState.Position = Vector3.Zero;
                previousSimulationState.Velocity = Vector3.Zero;
                previousSimulationState.Rotation = Quaternion.Identity;

            }

            public Entity(Matrix w) {

                // The setter already fills scale, rotation and position from w; the decomposition
                // below reads the rotation again for the simulation snapshots.
                CurrentWorld = w;
                actualState.Position = w.Translation;
                actualState.Velocity = Vector3.Zero;
                Vector3 wScale, wTranslation;
                Quaternion wRotation;
                w.Decompose(out wScale, out wRotation, out wTranslation);
                actualState.Rotation = wRotation;

                UpdatePreviousWorld();

                simulationState.Position = w.Translation;
                simulationState.Velocity = Vector3.Zero;
                simulationState.Rotation = wRotation;

                previousSimulationState.Position = w.Translation;
                previousSimulationState.Velocity = Vector3.Zero;
                previousSimulationState.Rotation = wRotation;
                
          
            }

            public Entity(float scale, Quaternion rotation, Vector3 position)
            {
                // Set first because ApplyChangesToWorld multiplies by scaleMatrix, which this
                // setter builds.
                Scale = scale;
                actualState.Position = position;
                actualState.Velocity = Vector3.Zero;
                actualState.Rotation = rotation;
                
                UpdatePreviousWorld();
                // Builds currentWorld from the values just placed in actualState; it does not
                // touch simulationState, so the lines below fill it.
                ApplyChangesToWorld();

                simulationState.Position = position;
                simulationState.Velocity = Vector3.Zero;
                simulationState.Rotation = rotation;

                previousSimulationState.Position = position;
                previousSimulationState.Velocity = Vector3.Zero;
                previousSimulationState.Rotation = rotation;
                
            }

            #endregion

            #region Public Methods
            public virtual void ApplyChangesToWorld()
            {
                // Order is scale, then rotation, then translation: with scale 1 and identity
                // rotation the world is a pure translation to actualState.Position.
                currentWorld = scaleMatrix * Matrix.CreateFromQuaternion(actualState.Rotation);
                currentWorld.Translation = actualState.Position;
              
                // Refreshes actualState directions from the new matrix; simulationState is not
                // updated here.
                SetDirections(); 
                
            }
            /// <summary>
            /// moves the current world matrix into the previous world
            /// </summary>
            public virtual void UpdatePreviousWorld()
            {
                // Matrix is a value type, so this keeps a copy that later changes to currentWorld
                // do not alter.
                previousWorld = currentWorld;
            }
            /// <summary>
            /// sets the forward right and up vectors
            /// </summary>
            public void SetDirections()
            {
               
                // Directions come from the world matrix axes, not from the quaternion as in
                // EntityState.SetDirections, and each goes through Global.SafeNormalise.
                actualState.Up = Global.SafeNormalise(currentWorld.Up);
                actualState.Right = Global.SafeNormalise(currentWorld.Right);
                actualState.Forward = Global.SafeNormalise(currentWorld.Forward);
            }

            #region virtual

            /// <summary>
            /// runs the update method on the object.
            /// </summary>
            public virtual void Update(float elapsedTime)
            {

            }



            public virtual void Draw()
            {

            }
            #endregion

            #endregion
        }
    }
}
