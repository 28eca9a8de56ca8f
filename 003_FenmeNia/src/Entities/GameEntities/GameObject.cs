using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using AdvancedModelSystem;
using FenmeNia.Entities.CollisionShapes;
using FenmeNia.Collision;
using System.IO;

namespace FenmeNia.Entities.GameEntities
{
    /// <summary>
    /// A gameobject is an object in the game world which is collidable but not killable.
    /// </summary>
    public class GameObject : CollidableEntity
    {
        /// <summary>
        /// The model that will represent this object.
        /// </summary>
        private AdvancedModel m_model;

        /// <summary>
        /// Indicates whether or not this object is active and should therefore be updated or drawn.
        /// </summary>
        protected bool m_isActive;
        public bool IsActive
        {
            get { return m_isActive; }
            set { m_isActive = value; }
        }

        /// <summary>
        /// Indicates whether or not this object is moving or is use or should be updated using the full update.
        /// </summary>
        protected bool m_isMoving;
        public bool IsMoving
        {
            get { return m_isMoving; }
            set { m_isMoving = value; }
        }

        /// <summary>
        /// Indicates whether or not this object should rotate.
        /// </summary>
        protected bool m_isRotating;

        /// <summary>
        /// The directional vector around which the object will rotate.
        /// </summary>
        protected Vector3 m_rotationAxis;

        /// <summary>
        /// Indicates the direction of the gravity for this object.
        /// </summary>
        protected Vector3 m_gravityDirection;

        public Vector3 GravityDirection
        {
            get { return m_gravityDirection; }
        }

        /// <summary>
        /// The angle by which the object should be rotated around the rotation axis. 
        /// </summary>
        protected float m_rotationAngle;

        /// <summary>
        /// Keeps track of the total amount the object has rotated during it's lifetime.
        /// </summary>
        protected float m_cumulativeAngle;

        /// <summary>
        /// Keeps track of the actions which influence it's velocity and such. Also sets the scale and SpawnPosition.
        /// </summary>
        protected ActionStates action;

        /// <summary>
        /// Constructor for the game object.
        /// </summary>
        public GameObject()
        {
            this.Scale = 1;
            this.actualState.Position = Vector3.Zero;
            this.actualState.Velocity = Vector3.Zero;
            this.m_rotationAxis = Vector3.Up;
            this.m_rotationAngle = 0;
            this.m_isActive = false;
            this.m_isMoving = false;
            this.m_isRotating = false;
        }

        public GameObject(AdvancedModel model)
        {
            m_model = model;
            this.Scale = 1;
            this.actualState.Position = Vector3.Zero;
            this.actualState.Velocity = Vector3.Zero;
            this.m_rotationAxis = Vector3.Up;
            this.m_rotationAngle = 0;
            this.m_isActive = false;
            this.m_isMoving = false;
            this.m_isRotating = false;
            if (m_model != null)
            {
                // The outer sphere is 10 percent larger than the first mesh's bounding sphere so
                // the broad check triggers slightly before the inner sphere; the model must have
                // at least one mesh.
                outerCollisionSphere = new CollisionSphere(m_model.Meshes[0].BoundingSphere.Radius * 1.1f, Matrix.Identity);
                //Add outer/inner sphere.
                collisionShapes.Add(
                    new CollisionSphere(m_model.Meshes[0].BoundingSphere.Radius, Matrix.Identity));
            }
            else
            {
                // Without a model a unit inner sphere with a 1.1 outer sphere keeps the same 10
                // percent margin.
                outerCollisionSphere = new CollisionSphere(1.1f, Matrix.Identity);
                collisionShapes.Add(new CollisionSphere(1f, Matrix.Identity));
            }
        }

        /// <summary>
        /// Constructor for the game object.
        /// </summary>
        /// <param name="model">The model that represents this object.</param>
        /// <param name="spawnPosition">The position where the object should spawn.</param>
        /// <param name="initialVelocity">The initial velocity of the object.</param>
        /// <param name="scale">How big the model should be drawn and scaled to.</param>
        /// <param name="isRotating">Indicates whether or not this object should rotate.</param>
        public GameObject(AdvancedModel model, Vector3 spawnPosition, Vector3 initialVelocity, float scale,
            bool isRotating)
        {
            m_model = model;
            // This constructor has no null check, so model must be non-null and have a mesh.
            outerCollisionSphere = new CollisionSphere(m_model.Meshes[0].BoundingSphere.Radius * 1.1f, Matrix.Identity);
            //Add outer/inner sphere.
            collisionShapes.Add(
                new CollisionSphere(m_model.Meshes[0].BoundingSphere.Radius, Matrix.Identity));
            this.Reset(spawnPosition, initialVelocity, scale, isRotating);
        }

        /// <summary>
        /// Makes this game object ready to be either respawned or initiated.
        /// </summary>
        /// <param name="position">The position where the game object should spawn and where axes are updated to.</param>
        /// <param name="velocity">The velocity to set for this game object.</param>
        /// <param name="scale">The scale to set of the game object.</param>
        /// <param name="isRotating">Sets whether or not this game object should rotate.</param>
        public void Reset(Vector3 position, Vector3 velocity, float scale, bool isRotating)
        {
            Scale = scale;
            actualState.Position = position;
            actualState.Velocity = velocity;
            // States are copied into both spheres as well, so the first collision test after a
            // respawn starts from the spawn position rather than the old one.
            simulationState.CopyFrom(actualState);
            outerCollisionSphere.simulationState.CopyFrom(simulationState);
            // Only the first shape is synchronised; Reset assumes the single inner sphere added by
            // the constructors.
            collisionShapes[0].simulationState.CopyFrom(simulationState);
            outerCollisionSphere.actualState.CopyFrom(simulationState);
            collisionShapes[0].actualState.CopyFrom(simulationState);
            ApplyChangesToWorld();

            // A new rotation axis and angle are picked only when the object was inactive, so
            // resetting an active object keeps its spin.
            if (!m_isActive)
            {
                this.m_rotationAxis = FastRandom.Instance.NextUniformVector3(1, 1);
                m_rotationAngle = 0;

                if (isRotating)
                {
                    this.m_isRotating = isRotating;
                    this.m_rotationAngle = (float)(FastRandom.Instance.NextDouble() * System.Math.PI * 2);
                }
            }

            m_isActive = true;
            m_isMoving = true;
        }

        /// <summary>
        /// CollisionResponse for GameObject.
        /// </summary>
        /// <param name="oldVel">The last velocity before the collision.</param>
        /// <param name="pos">The position matrix of the entity.</param>
        /// <param name="velocity">The current velocity of the entity.</param>
        /// <param name="rotation">The orientation matrix of the entity.</param>
        /// <param name="actions">The action states of the entity.</param>
        /// <param name="collisionNormal">The collision polygon normal or custom collision normal.</param>
        /// <param name="intersection">The distance of the collision between the two entities.</param>
        /// <param name="elapsedTime">Elapsed game time.</param>
        public override void CollisionResponse(Vector3 oldVel, ref Vector3 pos, ref Vector3 velocity, 
            ref Quaternion rotation, ref ActionStates actions, ref Vector3 collisionNormal, 
            ref float intersection, CollisionTypes collisionType, float elapsedTime)
        {
            pos = pos + collisionNormal * intersection;

            // The object bounces: velocity is mirrored about the normal and damped to 80 percent.
            // Below a squared speed of 8 (speed about 2.83) it stops and is marked as not moving.
            Vector3.Reflect(ref velocity, ref collisionNormal, out velocity);
            //Decrease velocity
            velocity = velocity * 0.8f;
            // If a tiny velocity, set m_isMoving to false and velocity to Zero
            if (velocity.LengthSquared() < 8f)
            {
                m_isMoving = false;
                velocity = Vector3.Zero;
            }
            // If it's rotating, then brake it down too
            if (m_isRotating)
            {
                m_rotationAngle *= 0.8f;
            }
            // When reflected, the object is back inside the playfield. Position needs to be recalculated.
            pos = pos + collisionNormal * intersection;
        }

        /// <summary>
        /// Drawing a GameObject.
        /// </summary>
        public override void Draw()
        {
            if (m_model != null)
            {
                m_model.Draw(this.CurrentWorld);
            }
        }

        /// <summary>
        /// Drawing the outer bounding sphere
        /// </summary>
        /// <param name="device">The XNA Graphics Device</param>
        /// <param name="effect">The Unshaded Effect</param>
        public void DrawBoundingSphere(GraphicsDevice device, Effect effect)
        {
            this.OuterCollisionSphere.Draw(ref device, ref effect, new Vector4(1, 1, 1, 0.5f));
        }


        /// <summary>
        /// Drawing the inner collision shapes
        /// </summary>
        /// <param name="device">The XNA Graphics Device</param>
        /// <param name="effect">The Unshaded Effect</param>
        public void DrawInnerCollision(GraphicsDevice device, Effect effect)
        {
            foreach (CollisionShape shape in this.collisionShapes)
                shape.Draw(ref device, ref effect, new Vector4(1, 1, 1, 0.5f));
        }

        /// <summary>
        /// Custom drawing of a GameObject using the given effect.
        /// </summary>
        /// <param name="effect">The effect to use while drawing. Preset single pass drawing will be used. Assumed singletechnique shader</param>
        public virtual void Draw(ref Effect effect)
        {
            if (m_model != null)
            {
                // The effect must expose a World parameter, or this lookup yields null and
                // SetValue throws.
                effect.Parameters["World"].SetValue(this.CurrentWorld);

                foreach (AdvancedModelMesh mesh in m_model.Meshes)
                {
                    foreach (AdvancedModelMeshPart meshpart in mesh.MeshParts)
                    {
                        meshpart.DrawPresetSinglePass(ref effect);
                    }
                }
            }
        }

        /// <summary>
        /// Unloads the resources used by this game object.
        /// </summary>
        public virtual void Unload()
        {
            m_model = null;
        }

        /// <summary>
        /// Writes the object the file path "DedicatedContent/" and adding ".object" to give the file a nice filetype
        /// </summary>
        /// <param name="name">Name of the file without any file extension, it's set later on.</param>
        public void SaveAsFile(string name)
        {
            if (!Directory.Exists("DedicatedContent"))
                Directory.CreateDirectory("DedicatedContent");
            // FileMode.Create overwrites an existing file of the same name.
            FileStream fs = new FileStream("DedicatedContent/" + name + ".object", FileMode.Create);
            BinaryWriter w = new BinaryWriter(fs);
            this.SaveToFile(w);
            w.Close();
            fs.Close();
        }

        /// <summary>
        /// Writes one single object to a stream.
        /// </summary>
        /// <param name="writer">The binary writer to use. Don't forget to flush the stream after writing this object!</param>
        public void SaveToFile(BinaryWriter writer)
        {
            // Write order is outer sphere then first inner shape; LoadFromFile reads in the same
            // order, and SaveToFile requires that first shape to be a sphere format LoadFromFile
            // can read.
            outerCollisionSphere.SaveToFile(writer);
            collisionShapes[0].SaveToFile(writer);
        }

        /// <summary>
        /// Loads a GamObject with inner and outer CollisionSphere from a stream.
        /// </summary>
        /// <param name="reader">The BinaryReader to put to stream.</param>
        /// <returns>The GameObject.</returns>
        public static GameObject LoadFromFile(BinaryReader reader)
        {
            // The parameterless constructor adds no shapes, so the loaded inner sphere becomes
            // shape index 0; no model is attached.
            GameObject gameObject = new GameObject();

            CollisionSphere outerSphere = CollisionSphere.LoadFromFile(reader);
            CollisionSphere innerSphere = CollisionSphere.LoadFromFile(reader);

            gameObject.OuterCollisionSphere = outerSphere;
            gameObject.CollisionShapes.Add(innerSphere);
            return gameObject;
        }
    }
}
