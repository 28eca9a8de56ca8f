using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using AdvancedModelSystem;
using FenmeNia.Entities.GameEntities;
using FenmeNia.Entities.CollisionShapes;
using FenmeNia.Collision;


namespace FenmeNia.Entities
{
    /// <summary>
    /// A collidable entity.
    /// </summary>
    public class CollidableEntity : Entity
    {
        /// <summary>
        /// The collision shapes for this entity.
        /// </summary>
        protected List<CollisionShape> collisionShapes;
        public List<CollisionShape> CollisionShapes
        {
            get { return collisionShapes; }
        }

        /// <summary>
        /// Outer sphere which is checked before all collisions, later used for gravity influence.
        /// </summary>
        protected CollisionSphere outerCollisionSphere;
        public CollisionSphere OuterCollisionSphere
        {
            get { return outerCollisionSphere; }
            set { outerCollisionSphere = value; }
        }

        /// <summary>
        /// If the orientation of this collidable entity is a Matrix this matrix is a dummy matrix.
        /// It's used just to contain the values on rotation matrix and then convert it on a quaternion.
        /// </summary>
        protected Matrix rotationMatrix;

        /// <summary>
        /// If the orientation of this collidable entity is a Quaternion this is a dummy Quaternion
        /// which is used just to store the values of the orientation matrix.
        /// </summary>
        protected Quaternion dummyRotation;
        public Quaternion DummyRotation
        {
            get { return dummyRotation; }
            set { dummyRotation = value; }
        }

        public int contactMesh;
        public int contactMeshPart;

        /// <summary>
        /// Sets/gets the current world transformation matrix.
        /// </summary>
        public override Matrix CurrentWorld
        {
            get
            {
                return base.CurrentWorld;
            }
            set
            {
                base.CurrentWorld = value;

                if (outerCollisionSphere != null)
                {
                    // Shapes are repositioned only when an outer sphere exists; a null outer
                    // sphere leaves all shapes at their old transforms.
                    outerCollisionSphere.CurrentWorld = value * Matrix.CreateTranslation(Global.SafeTransformNormal(outerCollisionSphere.Offset, value));
                    foreach (CollisionShape shape in collisionShapes)
                    {
                        shape.CurrentWorld = value * Matrix.CreateTranslation(Global.SafeTransformNormal(shape.Offset, value));
                    }
                }
            }
        }

        /// <summary>
        /// CTOR
        /// </summary>
        public CollidableEntity()
        {
            collisionShapes = new List<CollisionShape>();
            // An outer sphere of float.MaxValue radius means the broad-phase check always passes
            // until a real sphere is assigned.
            outerCollisionSphere = new CollisionSphere(float.MaxValue, Matrix.Identity);

            contactMeshPart = -1;
        }

        /// <summary>
        /// CTOR
        /// </summary>
        /// <param name="world">Sets the initial world transformation.</param>
        public CollidableEntity(Matrix world)
            : base(world)
        {
            collisionShapes = new List<CollisionShape>();
            outerCollisionSphere = new CollisionSphere(float.MaxValue, Matrix.Identity);

            contactMeshPart = -1;
        }

        /// <summary>
        /// The passed list is kept by reference, so later changes to it by the caller change this
        /// entity's shapes.
        /// </summary>
        public CollidableEntity(List<CollisionShape> collision)
        {
            collisionShapes = collision;
            outerCollisionSphere = new CollisionSphere(float.MaxValue, Matrix.Identity);

            contactMeshPart = -1;
        }

        public CollidableEntity(List<CollisionShape> collision, CollisionSphere outerCollision)
        {
            collisionShapes = collision;
            outerCollisionSphere = outerCollision;

            contactMeshPart = -1;
        }

        /// <summary>
        /// The action of an entity when encounters a collision.
        /// </summary>
        /// <param name="oldVel">The last velocity before the collision.</param>
        /// <param name="pos">The position matrix of the entity.</param>
        /// <param name="velocity">The current velocity of the entity.</param>
        /// <param name="rotation">The orientation matrix of the entity.</param>
        /// <param name="actions">The action states of the entity.</param>
        /// <param name="collisionNormal">The collision polygon normal or custom collision normal.</param>
        /// <param name="intersection">The distance of the collision between the two entities.</param>
        /// <param name="collisionType">The type of the collision between these two entities.</param>
        /// <param name="elapsedTime">Elapsed game time.</param>
        public virtual void CollisionResponse(Vector3 oldVel, ref Vector3 pos, ref Vector3 velocity, ref Quaternion rotation, 
            ref ActionStates actions, ref Vector3 collisionNormal, ref float intersection, CollisionTypes collisionType, float elapsedTime)
        {
            // Pushes the entity out along the normal by the penetration depth, then removes the
            // velocity part along the normal so it slides along the surface.
            pos = pos + collisionNormal * intersection;

            Vector3 crossVelocity = Vector3.Dot(velocity, collisionNormal) * collisionNormal;

            velocity = velocity - crossVelocity;
        }

        /// <summary>
        /// Update the rotation of an entity
        /// </summary>
        /// <param name="state">The state that contains the rotation of an entity.</param>
        public void UpdateRotation(ref EntityState state)
        {
            // Starts from identity so translation and scale entries are clean before the three
            // axes go in; the axes should be orthonormal for the quaternion conversion to be
            // meaningful.
            rotationMatrix = Matrix.Identity;
            rotationMatrix.Forward = state.Forward;
            rotationMatrix.Up = state.Up;
            rotationMatrix.Right = state.Right;

            state.Rotation = Quaternion.CreateFromRotationMatrix(rotationMatrix);
        }

        /// <summary>
        /// Alignes a local space axis forward, right or up in the direction of some other vector.
        /// </summary>
        /// <param name="alignmentVector">The vector which defines the direction the axis 'axis' of the local coordinate system should be aligned to.</param>
        /// <param name="axis">The axis which should be aligned to the alignmentVector. Possible values are 'forward','right' or 'up'.</param>
        /// <param name="interpolationAmount">A value between 0.0f and 1.0f interpolating between the non-aligned and the aligned rotation.</param>
        /// <param name="rotation">The rotation which shall be modified accordingly.</param>
        public virtual void AlignToVector(Vector3 alignmentVector, string axis, float interpolationAmount, ref Quaternion rotation)
        {
            Global.SafeNormalise(ref alignmentVector);

            //first check wihch one vector we should rotate - and compute the temporary rotation vectors
            Vector3 rotationVector;

            Vector3 tempRotatedVector = Vector3.Zero;
            Vector3 tempRotationAxis = Vector3.Zero;
            // Any other axis string leaves both vectors zero, giving a zero dot product and a 90
            // degree turn about a zero axis.
            switch (axis)
            {
                case "forward":
                    tempRotatedVector = Global.SafeTransform(Vector3.Forward, rotation);
                    tempRotationAxis = Global.SafeTransform(Vector3.Up, rotation);
                    break;

                case "up":
                    tempRotatedVector = Global.SafeTransform(Vector3.Up, rotation);
                    tempRotationAxis = Global.SafeTransform(Vector3.Right, rotation);
                    break;

                case "right":
                    tempRotatedVector = Global.SafeTransform(Vector3.Right, rotation);
                    tempRotationAxis = Global.SafeTransform(Vector3.Forward, rotation);
                    break;
            }

            //compute the angle between both vectors. As both are normalized, it reduces to a simple dot product.
            Vector3.Dot(ref tempRotatedVector, ref alignmentVector, out float dotProduct);

            // if the angle is bigger than zero (so the vectors are different), we have work to do.
            if (dotProduct < 1)
            {
                // Near opposite vectors the cross product vanishes, so a fixed perpendicular local
                // axis is used instead; e.g. aligning forward to backward rotates by about 180
                // degrees around local up.
                if (dotProduct < -.99f)
                {
                    // if the angle is about 180, we have to rotate around 180 God knows which axis.
                    // that's why we rotate the missed vector, which is not used, but uses the same axis configuration 
                    // (we use up instead of forward, or right instead of forward, or vice versa)
                    rotationVector = tempRotationAxis;
                }
                else
                {
                    // if the angle is a simple rotation angle, we compute the rotationVector with a crossproduct.
                    Vector3.Cross(ref tempRotatedVector, ref alignmentVector, out rotationVector);
                    Global.SafeNormalise(ref rotationVector);
                }

                //convert the vector and the angle into a rotation quaternion.
                Quaternion deltaRotation;
                Quaternion identity = Quaternion.Identity;
                // Acos needs a dot in -1..1, so rounding below -1 is clamped; rounding above 1 is
                // skipped by the dotProduct < 1 test.
                Quaternion.CreateFromAxisAngle(ref rotationVector, (float)Math.Acos(MathHelper.Clamp(dotProduct, -1f, 1f)), out deltaRotation);

                //with slerp, we interpolate between our 'would be' rotation and nothing (identity)
                // therefore, we create  kind of halfway rotation - when the interpolationAmount is 0.5
                // or .25 rotation - when it's 0.25
                Quaternion.Slerp(ref identity, ref deltaRotation, interpolationAmount, out deltaRotation);

                //add or 'would be' rotation to the temporary rotation.
                Quaternion.Concatenate(ref rotation, ref deltaRotation, out rotation);
            }

            //make sure it's normalized. 
            Global.SafeNormalise(ref rotation);
        }

        /// <summary>
        /// Update the previous world matrix of collidable enitty and collision shapes.
        /// </summary>
        public override void UpdatePreviousWorld()
        {
            previousWorld = currentWorld;

            if (outerCollisionSphere != null)
            {
                outerCollisionSphere.UpdatePreviousWorld();
                foreach (CollisionShape shape in collisionShapes)
                {
                    shape.UpdatePreviousWorld();
                }
            }
        }

        /// <summary>
        /// Update the current world matrix of collidable enitty and each collision shape.
        /// </summary>
        public override void ApplyChangesToWorld()
        {
            base.ApplyChangesToWorld();

            if (outerCollisionSphere != null)
            {
                // Like the CurrentWorld setter, this applies SafeTransformNormal to the outer sphere
                // offset, so the offset is rotated and scaled
                // but not translated by the world.
                outerCollisionSphere.CurrentWorld = currentWorld * Matrix.CreateTranslation(Global.SafeTransformNormal(outerCollisionSphere.Offset, currentWorld));
                UpdateShapes();
            }
        }

        /// <summary>
        /// Update the current world matrix of each collision shape.
        /// </summary>
        protected virtual void UpdateShapes()
        {
            foreach (CollisionShape shape in collisionShapes)
            {
                shape.CurrentWorld = currentWorld * Matrix.CreateTranslation(Global.SafeTransformNormal(shape.Offset, currentWorld));
            }
        }

        /// <summary>
        /// Position of one shape for a candidate pose, used before the world matrix is applied;
        /// shapeIndex must be within the shape list.
        /// </summary>
        public virtual Vector3 GetCollisionShapePosition(int shapeIndex, Vector3 position, Quaternion rotation)
        {
            return position + Global.SafeTransform(collisionShapes[shapeIndex].Offset, rotation);
        }
    }
}
