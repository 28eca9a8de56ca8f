/*
 * A camera entity that either orbits a target entity (tracking) or flies freely under player
 * input. In tracking mode, UpdateDummy places the camera on a sphere around an offset point on the
 * target, at a vertical angle, and builds an obstruction segment from the desired camera spot
 * toward that point. CreateRenderList then intersects that segment with level mesh parts, pulls
 * the camera in front of blocking walls or fades meshes between it and the target, and fills the
 * visible and transparent index lists that the draw methods read. Update runs these steps on
 * simulationState and rebuilds the matrices. SetActualState copies the result into actualState and
 * rebuilds the matrices again from it. CollisionResponse reuses the surface list built by the
 * latest CreateRenderList, so that list only exists once CreateRenderList has run in tracking
 * mode.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using FenmeNia.ScreenSystem;
using FenmeNia.Entities.CollisionShapes;
using FenmeNia.Collision;
using FenmeNia.Entities.GameEntities;
using FenmeNia.Physics;
using FenmeNia.IO;

namespace FenmeNia.Entities.Cameras
{
	/// <summary>
	/// Update works on simulationState, SetActualState copies it into actualState, and the start of
	/// each Update copies actualState into previousSimulationState, so previous always holds the
	/// last committed frame.
	/// </summary>
	public class Camera : CollidableEntity
	{
		/// <summary>
		/// view, projection and viewProjection are rebuilt together by UpdateMatrices; the public
		/// properties return whatever the last rebuild produced.
		/// </summary>
		private Matrix view;
		private Matrix projection;
		private Matrix viewProjection;
		private Matrix previousTransform;

		/// <summary>
		/// Entity followed while tracking: its Position, DummyRotation, Rotation and Scale drive
		/// placement, zoom limits and the obstruction segment. Unload sets it to null.
		/// </summary>
		private CollidableEntity target;
		/// <summary>
		/// Created by the first UpdateViewProjection; later calls only replace its matrix, so
		/// references handed out stay valid.
		/// </summary>
		private CollisionFrustum collisionFrustum;
		/// <summary>
		/// Starts at the desired camera position and runs toward targetPosition, stopping minZoom
		/// short of it. Fraction 0 is the far camera end and fraction 1 is the near-target end.
		/// </summary>
		private Segment obstructionSegment;

		/// <summary>
		/// Point handed to CreateLookAt; in tracking mode it includes the shake offset, so the view
		/// direction shakes together with the position.
		/// </summary>
		private Vector3 lookAtPosition;
		private Vector3 desiredPosition;
        private Vector3 lookVelocity;

		/// <summary>
		/// Look-at point before shake: targetPosition plus lookAtOffset turned by the target's
		/// rotation.
		/// </summary>
		private Vector3 desiredLookAtPosition;

        /// <summary>
        /// Unit direction from targetPosition out to the camera; multiplied by cameraDistance to
        /// place the camera.
        /// </summary>
        private Vector3 positionOffset;
        /// <summary>
        /// Holds the unnormalised offset that Reset rotates and then renormalises.
        /// </summary>
        private Vector3 desiredPositionOffset;
        /// <summary>
        /// Shake displacement from UpdateAffectedOffset, added to camera position, look-at point
        /// and obstruction segment origin.
        /// </summary>
        private Vector3 affectedPositionOffset;

        /// <summary>
        /// Input for this frame multiplied by ScreenManager.ElapsedTime, so rotation speed is in
        /// radians per second.
        /// </summary>
        private Vector2 rotationAmount;

        private Quaternion desiredRotation;
        /// <summary>
        /// Rotation about the target's right axis by desiredVerticalAngle; it tilts the
        /// behind-the-target vector up or down.
        /// </summary>
        private Quaternion currentHorizontalRotation;
        private Quaternion currentVerticalRotation;

        /// <summary>
        /// lookAtOffset and targetOffset are in the target's local space and are turned by its
        /// rotation before use; only targetOffset is multiplied by the target's Scale.
        /// </summary>
        private Vector3 lookAtOffset;
        private Vector3 targetOffset;
        /// <summary>
        /// The point the camera orbits and measures cameraDistance from.
        /// </summary>
        private Vector3 targetPosition;

        /// <summary>
        /// Buffer for the octree box query; only the first count entries returned by the query are
        /// valid.
        /// </summary>
        private ushort[] meshPartIndices;
        /// <summary>
        /// Surfaces hit by the obstruction segment, rebuilt on each tracked CreateRenderList and
        /// read again by CollisionResponse.
        /// </summary>
        private List<CollisionSurface> segmentCollisionSurfaces;
        /// <summary>
        /// Mesh part indices drawn by DrawSceneAmbient; kept sorted by CreateRenderList.
        /// </summary>
        private List<ushort> visibleMeshIndices;
        /// <summary>
        /// Mesh part indices currently fading; a part stays here until its UpdateAlpha returns
        /// true, then it goes back to the visible list.
        /// </summary>
        public List<ushort> transparentMeshes;

		private float fieldOfView;
        /// <summary>
        /// Base for the Widen/Narrow step size and the value NormaliseViewAngle returns to; only
        /// the tracking constructor sets it.
        /// </summary>
        private float defaultFoV;
		private float aspectRatio;
		private float nearClip;
		private float farClip;
        private float zoomRate;

        /// <summary>
        /// minZoom is the hard lower clamp for cameraDistance and the segment end, userMinZoom the
        /// lower limit for player zoom before scaling, and maxZoom the upper limit.
        /// </summary>
        private float minZoom;
        private float userMinZoom;
        private float maxZoom;

        /// <summary>
        /// Limits for desiredVerticalAngle in tracking mode, and per-frame pitch limits in free
        /// mode; Initialise sets them to plus and minus 80 degrees.
        /// </summary>
        private float minAngle;
        private float maxAngle;

        /// <summary>
        /// Current shake amplitude in world units; it is multiplied by shakeDamping on each
        /// UpdateAffectedOffset call and counts as finished below 0.001.
        /// </summary>
        private float shakeMagnitude;
        private float horizontalShakeElapsed;
        private float verticalShakeElapsed;
        private float verticalShakeElapsedOffset;

        private float stiffness = 2000.0f;
        private float lookStiffness = 3600.0f;
        private float damping = 600.0f;
        private float lookDamping = 600.0f;
        private float shakeDamping = 0.9f;
        private float mass = 50.0f;
        private float lookMass = 50.0f;

        /// <summary>
        /// Pitch of the tracked camera around the target's right axis in radians; 0 puts the camera
        /// straight behind the target.
        /// </summary>
        private float desiredVerticalAngle;
        private float currentVerticalAngle;

        /// <summary>
        /// desiredCameraDistance is where the camera wants to be, cameraDistance is where it is
        /// after easing and wall pushes, and userCameraDistance is the distance the player chose
        /// with zoom, which NormaliseDistance returns to.
        /// </summary>
        public float desiredCameraDistance;
        private float cameraDistance;
        private float userCameraDistance;

        private bool m_isTracking;
        private bool m_isSpectating;
        private bool m_isAbleToMove;

        private bool ableToRetract;

        /// <summary>
        /// Seconds counted while free movement is disabled; HandleInput re-enables movement once it
        /// reaches 4.
        /// </summary>
        private float m_movementTimer;

        /// <summary>
        /// Index of the target in the players array passed to SelectNewTarget.
        /// </summary>
        private int targetID;

        private CollisionSurfaceComparer surfaceComparer;

		public Matrix View
		{
			get { return this.view; }
		}

		public Matrix Projection
		{
			get { return this.projection; }
		}

		public Matrix ViewProjection
		{
			get { return this.viewProjection; }
		}

        public Matrix RotationMatrix
        {
            get { return this.rotationMatrix; }
        }

        public CollisionFrustum CollisionFrustum
        {
            get { return this.collisionFrustum; }
        }

        /// <summary>
        /// Lower zoom limit, scaled by the target while tracking; for example userMinZoom 3 with
        /// target Scale 2 gives 6, and PullIn stops at twice that, 12.
        /// </summary>
        private float MinZoom
        {
            get
            {
                if (m_isTracking)
                    return userMinZoom * target.Scale;
                else
                    return userMinZoom;
            }
        }

        /// <summary>
        /// Upper zoom limit, scaled like MinZoom; for example 40 with target Scale 0.5 gives 20.
        /// CreateRenderList and the audio height use the unscaled fields instead.
        /// </summary>
        private float MaxZoom
        {
            get
            {
                if (m_isTracking)
                    return maxZoom * target.Scale;
                else
                    return maxZoom;
            }
        }

		/// <summary>
		/// Setting these properties does not rebuild projection; the new values take effect at the
		/// next UpdateMatrices.
		/// </summary>
		public float FieldOfView
		{
			get { return fieldOfView; }
			set { fieldOfView = value; }
		}

		public float AspectRatio
		{
			get { return aspectRatio; }
			set { aspectRatio = value; }
		}

		public float NearClip
		{
			get { return nearClip; }
			set { nearClip = value; }
		}

		public float FarClip
		{
			get { return farClip; }
			set { farClip = value; }
		}

        public bool Tracking
        {
            get { return m_isTracking; }
            set { m_isTracking = value; }
        }

        /// <summary>
        /// Write-only. When false, HandleInput counts four seconds and then sets it back to true on
        /// its own.
        /// </summary>
        public bool IsAbleToMove
        {
            set { m_isAbleToMove = value; }
        }

        public bool Spectating
        {
            get { return m_isSpectating; }
            set { m_isSpectating = value; }
        }

        public int TargetID
        {
            get { return targetID; }
        }

        public float CameraDistance
        {
            get { return cameraDistance; }
        }
        #region public constructors
        /// <summary>
        /// Constructor 1 for the camera class.
        /// It takes vector 3 objects that describe the position, what it is looking at and its up vector
        /// </summary>
        public Camera(Vector3 pos, Vector3 look, Vector3 camUp)
        {
            // Free camera: the target stays null and desiredCameraDistance stays at its default of
            // zero, so Move puts the look-at point zero units ahead.
            this.actualState.Position = pos;
            this.lookAtPosition = look;
            this.actualState.Up = camUp;

            // 70 degrees is about 1.22 radians.
            this.fieldOfView = MathHelper.ToRadians(70);
            this.aspectRatio = 1;
            this.nearClip = 0.1f;
            this.farClip = 3000;

            this.rotationMatrix = Matrix.Identity;

            // Must follow the position, look-at and up assignments because the view is built from
            // them. Initialise comes afterwards, but it does not touch the matrices.
            UpdateMatrices(ref this.actualState);
            this.Initialise();
            this.m_isTracking = false;
        }

        /// <summary>
        /// Constructor 2 for the camera class.
        /// It takes vector 3 objects that describe the position, what it is looking at and its up vector,
        /// as well as floats that describe properties of its field of view and the volume that it can view.
        /// </summary>
        public Camera(Vector3 pos, Vector3 look, Vector3 camUp, float fov, float aspect, float near, float far)
        {
            this.actualState.Position = pos;
            this.lookAtPosition = look;
            this.actualState.Up = camUp;
            this.positionOffset = Vector3.Zero;
            this.desiredPositionOffset = Vector3.Zero;

            this.desiredCameraDistance = 0;
            this.cameraDistance = 0;

            this.fieldOfView = fov;
            this.aspectRatio = aspect;
            this.nearClip = near;
            this.farClip = far;

            this.rotationMatrix = Matrix.Identity;

            UpdateMatrices(ref this.actualState);
            this.Initialise();

            this.m_isTracking = false;
        }

        /// <summary>
        /// Tracking constructor: starts the camera cameraDistance behind the target, facing the
        /// target's look-at point, and is the only constructor that sets defaultFoV.
        /// </summary>
        public Camera(CollidableEntity target, int targetID, float cameraDistance, Vector3 lookAtOffset, Vector3 targetOffset)
        {
            this.target = target;
            this.targetID = targetID;
            this.lookAtOffset = lookAtOffset;
            this.targetOffset = targetOffset;

            // XNA's Forward is (0,0,-1), so an unrotated target gives an offset of (0,0,1): behind
            // the target along +Z.
            this.positionOffset = -Vector3.Transform(Vector3.Forward, target.DummyRotation);
            this.desiredPositionOffset = this.positionOffset;
            this.cameraDistance = cameraDistance;
            // Player and desired distance start equal, so NormaliseDistance has nothing to do at
            // first.
            this.userCameraDistance = this.desiredCameraDistance = cameraDistance;

            Matrix tempTargetOrientation = Matrix.CreateFromQuaternion(target.DummyRotation);

            // For example, a target at the origin with identity rotation and distance 10 puts the
            // camera at (0,0,10).
            simulationState.Position = target.actualState.Position + this.positionOffset * cameraDistance;

            // X, Y and Z of lookAtOffset run along the target's right, up and forward axes; for
            // example, (0,2,0) looks two units above the target.
            this.lookAtPosition = target.actualState.Position
                + tempTargetOrientation.Right * lookAtOffset.X
                + tempTargetOrientation.Up * lookAtOffset.Y
                + tempTargetOrientation.Forward * lookAtOffset.Z;

            this.targetPosition = this.lookAtPosition;
            simulationState.Up = tempTargetOrientation.Up;
            simulationState.Forward = tempTargetOrientation.Forward;
            simulationState.Right = tempTargetOrientation.Right;

            UpdateRotation(ref simulationState);
            // All three states start identical, so the first frame has no jump between previous
            // and actual state.
            this.previousSimulationState = this.actualState = this.simulationState;

            AlignToVector(this.lookAtPosition - this.actualState.Position, "forward", 1.0f, ref this.actualState.Rotation);

            this.previousTransform = Matrix.Identity;
            this.previousTransform.Forward = tempTargetOrientation.Forward;
            this.previousTransform.Up = tempTargetOrientation.Up;
            this.previousTransform.Right = Vector3.Cross(tempTargetOrientation.Up, tempTargetOrientation.Forward);

            this.fieldOfView = MathHelper.ToRadians(70);
            this.defaultFoV = this.fieldOfView;
            this.aspectRatio = 1;
            this.nearClip = 0.1f;
            this.farClip = 3000;

            this.rotationMatrix = Matrix.Identity;

            UpdateMatrices(ref this.actualState);
            this.Initialise();
            this.m_isTracking = true;
        }
		#endregion

        /// <summary>
        /// Sets the collision shapes, buffers, zoom and angle limits, and the spring constants that
        /// all three constructors share.
        /// </summary>
        private void Initialise()
        {
            surfaceComparer = new CollisionSurfaceComparer();

            // Both lists must exist before InitialiseMesh, which calls ClearRenderlists and clears
            // them.
            visibleMeshIndices = new List<ushort>();
            this.transparentMeshes = new List<ushort>();
            // The 1.1 sphere added to collisionShapes is read back as collisionShapes[0] and cast
            // to CollisionSphere in PushCameraToCollisionSurface, where its radius is the
            // clearance kept from walls, so the first shape must stay a sphere.
            this.outerCollisionSphere = new CollisionSphere(1.0f, Matrix.CreateTranslation(actualState.Position));
            this.collisionShapes.Add(new CollisionSphere(1.1f, Matrix.CreateTranslation(actualState.Position)));
            this.InitialiseMesh();
            this.obstructionSegment = new Segment(Vector3.Zero, Vector3.Zero);
            // 1024 is the most mesh parts one obstruction-segment query can report.
            this.meshPartIndices = new ushort[1024];
            this.ableToRetract = true;

            this.rotationAmount = Vector2.Zero;
            this.minAngle = -MathHelper.ToRadians(80);
            this.maxAngle = MathHelper.ToRadians(80);
            // Zoom speed in units per second at full input; Zoom triples it when mouse controls
            // are active.
            this.zoomRate = 50;
            this.userMinZoom = 3;
            this.minZoom = 0.1f;
            this.maxZoom = 40;
            this.lookVelocity = Vector3.Zero;
            this.affectedPositionOffset = Vector3.Zero;
            this.currentHorizontalRotation = Quaternion.Identity;
            this.currentVerticalRotation = Quaternion.Identity;
            this.desiredRotation = Quaternion.Identity;
            this.currentVerticalAngle = 0;
            this.desiredVerticalAngle = 0;

            this.stiffness = 3600.0f;
            this.damping = 600.0f;
            this.lookStiffness = 5000.0f;
            this.lookDamping = 800.0f;
        }

        /// <summary>
        /// Makes every mesh part visible: indices 0 to MeshPartCount minus 1. Without a loaded
        /// level octree the lists are left empty and nothing is drawn.
        /// </summary>
        public void InitialiseMesh()
        {
            this.ClearRenderlists();
            if (Level.Instance != null && Level.Instance.MeshPartOctree != null)
            {
                this.visibleMeshIndices = new List<ushort>((int)Level.Instance.MeshPartOctree.MeshPartCount);
                for (ushort i = 0; i < Level.Instance.MeshPartOctree.MeshPartCount; i++)
                {
                    this.visibleMeshIndices.Add(i);
                }
            }
        }

        /// <summary>
        /// The lists are cleared rather than nulled, so the draw loops still run, with zero items.
        /// </summary>
        public void Unload()
        {
            this.meshPartIndices = null;
            this.target = null;
            this.collisionFrustum = null;
            this.visibleMeshIndices.Clear();
            this.transparentMeshes.Clear();
        }

		/// <summary>
		/// View and projection must both be current before UpdateViewProjection multiplies them.
		/// </summary>
		protected void UpdateMatrices(ref EntityState state)
		{
			UpdateView(ref state);
			UpdateProjection();
			UpdateViewProjection();
		}

		protected void UpdateView(ref EntityState state)
		{
			// The position and up vector come from the given state, but lookAtPosition is always
			// the shared field.
			view = Matrix.CreateLookAt(state.Position, lookAtPosition, state.Up);
		}

		protected void UpdateProjection()
		{
			projection = Matrix.CreatePerspectiveFieldOfView(fieldOfView, aspectRatio, nearClip, farClip);
		}

		protected void UpdateViewProjection()
		{
			// XNA uses row vectors, so view comes first in the product. The frustum's matrix is
			// only reassigned when the product changed.
			viewProjection = view * projection;
            if (this.collisionFrustum == null)
            {
                this.collisionFrustum = new CollisionFrustum(viewProjection);
            }
            else if (this.collisionFrustum.Matrix != viewProjection)
            {
                this.collisionFrustum.Matrix = viewProjection;
            }
		}

        /// <summary>
        /// Places the tracked camera. targetPosition is the target position plus targetOffset,
        /// turned by the target's rotation and scaled. The behind vector is the target's negated
        /// forward, tilted by desiredVerticalAngle about its right axis. The camera sits
        /// cameraDistance along that vector, plus shake. The basis is then re-orthogonalised before
        /// UpdateRotation.
        /// </summary>
        protected void UpdateTargetedPositions(float elapsed)
        {
            // Shake is updated first so the offset added below belongs to this frame.
            UpdateAffectedOffset(elapsed);

            Matrix targetOrientation = Matrix.CreateFromQuaternion(target.DummyRotation);

            targetPosition = target.actualState.Position +
                Global.SafeTransform(targetOffset, target.actualState.Rotation) * target.Scale;
            this.desiredLookAtPosition = targetPosition
                + Global.SafeTransform(lookAtOffset, target.actualState.Rotation);

            this.currentVerticalRotation = Quaternion.CreateFromAxisAngle(targetOrientation.Right, this.desiredVerticalAngle);

            // At angle 0 the offset equals the negated target forward. A positive angle turns it
            // about the target's right axis; at 80 degrees the camera is nearly above or below the
            // target.
            this.positionOffset = Global.SafeTransform(-targetOrientation.Forward, currentVerticalRotation);
            this.desiredPositionOffset = this.positionOffset;
            // desiredPositionOffset keeps the copy from before normalising; Reset reads it.
            Global.SafeNormalise(ref this.positionOffset);

            this.lookAtPosition = desiredLookAtPosition + affectedPositionOffset;

            this.simulationState.Right = targetOrientation.Right;
            this.simulationState.Forward = -this.positionOffset;
            simulationState.Position = targetPosition + this.positionOffset * cameraDistance + affectedPositionOffset;

            // Up is taken as Right × Forward, then Right is recomputed as Forward × Up, so all
            // three axes are perpendicular even when Forward is tilted.
            Vector3.Cross(ref this.simulationState.Right, ref this.simulationState.Forward,
                out this.simulationState.Up);
            Global.SafeNormalise(ref this.simulationState.Up);
            Vector3.Cross(ref this.simulationState.Forward, ref this.simulationState.Up,
                out this.simulationState.Right);
            Global.SafeNormalise(ref this.simulationState.Right);

            UpdateRotation(ref this.simulationState);
        }

        private void UpdateUntargetedPositions()
        {
            this.desiredLookAtPosition = simulationState.Position + simulationState.Forward * desiredCameraDistance;
            this.lookAtPosition = desiredLookAtPosition;
            this.cameraDistance = desiredCameraDistance;
        }

        /// <summary>
        /// The shake is a sine along Right and a cosine along Up, scaled by shakeMagnitude, which
        /// decays per call rather than per second. Magnitude 1 with damping 0.9 falls to about 0.35
        /// after 10 calls and below 0.001 after 66. After that the offset is lerped toward zero by
        /// elapsedTime per call, so 1/60 second removes 1/60 of what remains.
        /// </summary>
        private void UpdateAffectedOffset(float elapsedTime)
        {
            if (shakeMagnitude > 0.001f)
            {
                horizontalShakeElapsed += elapsedTime * 50;
                // verticalShakeElapsedOffset is added on every call, so the vertical phase
                // advances faster than the horizontal one by offset × 50 per call, and the two
                // axes drift out of step.
                verticalShakeElapsed += (elapsedTime + verticalShakeElapsedOffset) * 50;

                affectedPositionOffset = simulationState.Right * (float)Math.Sin(horizontalShakeElapsed);
                affectedPositionOffset += simulationState.Up * (float)Math.Cos(verticalShakeElapsed);

                affectedPositionOffset *= shakeMagnitude;

                shakeMagnitude *= shakeDamping;
            }
            else if (affectedPositionOffset != Vector3.Zero)
            {
                affectedPositionOffset = Vector3.Lerp(affectedPositionOffset, Vector3.Zero, elapsedTime);
            }
        }

        /// <summary>
        /// Restarts both phases at zero; the shake takes effect at the next tracked
        /// UpdateAffectedOffset. The random vertical offset is NextFloat times pi.
        /// </summary>
        public void ShakeCamera(float magnitude)
        {
            this.shakeMagnitude = magnitude;
            this.horizontalShakeElapsed = 0;
            this.verticalShakeElapsed = 0;
            this.verticalShakeElapsedOffset = FastRandom.Instance.NextFloat() * MathHelper.Pi;
        }

        /// <summary>
        /// Turns desiredVerticalAngle toward newForward. The step is the angle between them times
        /// (1 − cosine) × elapsed × 4, so small differences barely move it. For example, 60 degrees
        /// apart gives 1.047 × 0.5 × 4/60 ≈ 0.035 radians at 1/60 second. The sign comes from
        /// whether newForward points below or above the camera's up.
        /// </summary>
        public void AdjustVerticalAngle(Vector3 newForward, float timeElapsed)
        {
            float temp = MathHelper.Clamp(Vector3.Dot(actualState.Forward, newForward), -1f, 1f);
            float tempDot = Vector3.Dot(actualState.Up, newForward);

            if (tempDot < 0.0f)
            {
                // The dot is clamped to [-1, 1], so rounding cannot make Acos return NaN. This
                // method applies no clamp to the angle.
                desiredVerticalAngle -= (float)Math.Acos(temp) * ((1.0f - temp) * timeElapsed * 4f);
            }
            else
            {
                desiredVerticalAngle += (float)Math.Acos(temp) * ((1.0f - temp) * timeElapsed * 4f);
            }
        }

        /// <summary>
        /// The lerp amount is rate divided by the remaining gap, so each call adds about rate
        /// units. For example, desired 10, MaxZoom 40 and rate 2 give amount 2/30 and a new
        /// distance of 12.
        /// </summary>
        public void PullOut(float rate)
        {
            if (this.desiredCameraDistance < this.MaxZoom)
            {
                this.desiredCameraDistance = MathHelper.Lerp(this.desiredCameraDistance,
                    this.MaxZoom, rate * (1.0f / (this.MaxZoom - this.desiredCameraDistance)));
            }
        }

        /// <summary>
        /// Same stepping as PullOut but toward twice MinZoom; with target Scale 1 the floor is 6,
        /// so each call removes about rate units until then.
        /// </summary>
        public void PullIn(float rate)
        {
            if (this.desiredCameraDistance > MinZoom * 2)
            {
                this.desiredCameraDistance = MathHelper.Lerp(desiredCameraDistance,
                    MinZoom * 2, rate * (1.0f / (this.desiredCameraDistance - (this.MinZoom * 2))));
            }
        }

        /// <summary>
        /// The step is 1 / gap, so each call moves one unit toward userCameraDistance. A gap under
        /// one unit is closed in one call.
        /// </summary>
        public void NormaliseDistance()
        {
            if (this.desiredCameraDistance > this.userCameraDistance)
            {
                this.desiredCameraDistance = MathHelper.Lerp(this.desiredCameraDistance,
                    this.userCameraDistance, Math.Min(1.0f, 1.0f / (this.desiredCameraDistance - this.userCameraDistance)));
            }
            else if (this.desiredCameraDistance < this.userCameraDistance)
            {
                this.desiredCameraDistance = MathHelper.Lerp(this.desiredCameraDistance, 
                    this.userCameraDistance, Math.Min(1.0f, 1.0f / (this.userCameraDistance - this.desiredCameraDistance)));
            }
        }

        /// <summary>
        /// The step is measured from defaultFoV, not from the current value, so it is the same on
        /// every call. For example, default 70°, target 90° and rate 0.1 add 2° per call and reach
        /// 90° in ten calls; an overshoot snaps to targetFoV.
        /// </summary>
        public void WidenViewAngle(float targetFoV, float rate)
        {
            if (this.fieldOfView < targetFoV)
            {
                this.fieldOfView += (targetFoV - this.defaultFoV) * rate;
            }
            if (this.fieldOfView > targetFoV)
            {
                this.fieldOfView = targetFoV;
            }
        }

        /// <summary>
        /// Mirror of WidenViewAngle: for example, default 70°, target 50° and rate 0.1 remove 2°
        /// per call, and an undershoot snaps to targetFoV.
        /// </summary>
        public void NarrowViewAngle(float targetFoV, float rate)
        {
            if (this.fieldOfView > targetFoV)
            {
                this.fieldOfView -= (this.defaultFoV - targetFoV) * rate;
            }

            if (this.fieldOfView < targetFoV)
            {
                this.fieldOfView = targetFoV;
            }
        }

        private void AdjustViewAngleForSpeed()
        {
 
        }

        /// <summary>
        /// Each call closes 1% of the gap, so it nears defaultFoV without reaching it. For example,
        /// 90° against 70° leaves a gap of 19.8° after one call and about 7.3° after 100.
        /// </summary>
        public void NormaliseViewAngle()
        {
            if (this.fieldOfView > this.defaultFoV)
            {
                this.fieldOfView = MathHelper.Lerp(fieldOfView, this.defaultFoV, 0.01f);
            }
            else if (this.fieldOfView < this.defaultFoV)
            {
                this.fieldOfView = MathHelper.Lerp(this.fieldOfView, this.defaultFoV, 0.01f);
            }
        }

        /// <summary>
        /// Empties both render lists; drawing shows nothing until the lists are refilled.
        /// </summary>
        public void ClearRenderlists()
        {
            this.transparentMeshes.Clear();
            this.visibleMeshIndices.Clear();
        }

        /// <summary>
        /// Rebuilds the tracked camera pose behind the target without shake and commits it to
        /// actual and previous state for the camera and every collision shape, so the next frame
        /// starts with no motion from the old pose. It needs a non-null target.
        /// </summary>
        public void Reset()
        {
            Spectating = false;

            this.lookAtPosition = this.desiredLookAtPosition;

            simulationState.Right = Vector3.Transform(Vector3.Right, target.DummyRotation);

            Quaternion.CreateFromAxisAngle(ref simulationState.Right, this.currentVerticalAngle,
                out currentVerticalRotation);
            Global.SafeNormalise(ref currentVerticalRotation);

            // desiredPositionOffset is turned by the vertical rotation and stored back before
            // being normalised, the same order UpdateTargetedPositions uses.
            Global.SafeTransform(ref desiredPositionOffset, ref currentVerticalRotation, out positionOffset);
            this.desiredPositionOffset = this.positionOffset;
            Global.SafeNormalise(ref positionOffset);

            this.simulationState.Forward = -this.positionOffset;
            simulationState.Position = targetPosition + this.positionOffset * cameraDistance;
            Vector3.Cross(ref simulationState.Right, ref simulationState.Forward, out simulationState.Up);
            Global.SafeNormalise(ref simulationState.Up);

            Vector3.Cross(ref simulationState.Forward, ref simulationState.Up, out simulationState.Right);
            Global.SafeNormalise(ref simulationState.Right);

            UpdateRotation(ref simulationState);

            this.outerCollisionSphere.simulationState.CopyFrom(simulationState);

            foreach (CollisionShape shape in this.collisionShapes)
            {
                shape.simulationState.CopyFrom(simulationState);
            }

            // actualState must be written before previous copies it, so previous matches the new
            // pose.
            SetActualState();
            this.previousSimulationState.CopyFrom(this.actualState);

            this.outerCollisionSphere.previousSimulationState.CopyFrom(this.outerCollisionSphere.actualState);

            foreach (CollisionShape shape in this.collisionShapes)
            {
                shape.previousSimulationState.CopyFrom(shape.actualState);
            }
        }

        private void FlattenVectorToDisc(ref Vector3 vectorToFlatten)
        {
            Vector3 rotatedPlanetNormal = Vector3.Transform(Vector3.Up, target.DummyRotation);
            Vector3 parallelToNormal = Vector3.Dot(rotatedPlanetNormal, vectorToFlatten) * rotatedPlanetNormal;
            vectorToFlatten = vectorToFlatten - parallelToNormal;
            Global.SafeNormalise(ref vectorToFlatten);
        }

        private Vector3 FlattenVectorToDisc(Vector3 vectorToFlatten)
        {
            Vector3 rotatedPlanetNormal = Vector3.Transform(Vector3.Up, target.DummyRotation);
            Vector3 parallelToNormal = Vector3.Dot(rotatedPlanetNormal, vectorToFlatten) * rotatedPlanetNormal;
            Vector3 rotatedVectorToFlatten = vectorToFlatten - parallelToNormal;
            return Global.SafeNormalise(rotatedVectorToFlatten);
        }
		#region public methods
        /// <summary>
        /// In free mode only the segment is rebuilt; in tracking mode the targeted pose comes first
        /// because the segment is built from the new targetPosition and Forward.
        /// </summary>
        public void UpdateDummy(float elapsedTime)
        {
            if (m_isTracking)
            {
                UpdateTargetedPositions(elapsedTime);
            }

            UpdateObstructionSegment();
        }

		/// <summary>
		/// Order per frame: save previous states, compute the simulated pose and segment, copy the
		/// pose into the shapes, rebuild the matrices, then let CreateRenderList move the camera
		/// for walls. The matrices therefore show the pose before the wall push until
		/// SetActualState rebuilds them.
		/// </summary>
		public override void Update(float elapsedTime)
		{
            // Taken before anything changes simulationState, so previous holds the last committed
            // frame.
            previousSimulationState.CopyFrom(actualState);
            outerCollisionSphere.previousSimulationState.CopyFrom(outerCollisionSphere.actualState);

            foreach (CollisionShape shape in this.collisionShapes)
            {
                shape.previousSimulationState.CopyFrom(shape.actualState);
            }

            UpdateDummy(elapsedTime);
            
            UpdateRotation(ref simulationState);

            outerCollisionSphere.simulationState.CopyFrom(simulationState);

            foreach (CollisionShape shape in this.collisionShapes)
            {
                shape.simulationState.CopyFrom(simulationState);
            }

            UpdateMatrices(ref simulationState);

            CreateRenderList(elapsedTime);

			simulationState.Velocity = (simulationState.Position - previousSimulationState.Position) * elapsedTime;

            // The sound variable is the camera's place between the unscaled minZoom and maxZoom as
            // a percentage; for example, distance 20.05 in 0.1 to 40 gives 50.
            if (ScreenManager.audioEngine != null)
            {
                ScreenManager.audioEngine.SetGlobalVariable("Height",
                    ((this.cameraDistance - this.minZoom) / (this.maxZoom - this.minZoom)) * 100f);
            }
		}

		public void SetActualState()
		{
			SetActualState(ref simulationState);
		}

		/// <summary>
		/// Copies simulationState, not the argument, into actualState for the camera and its
		/// shapes, then rebuilds the matrices from the committed pose.
		/// </summary>
		public void SetActualState(ref EntityState state)
		{
			actualState.CopyFrom(simulationState);

            outerCollisionSphere.actualState.CopyFrom(outerCollisionSphere.simulationState);

            foreach (CollisionShape shape in this.collisionShapes)
            {
                shape.actualState.CopyFrom(shape.simulationState);
            }

			UpdateMatrices(ref actualState);
		}

		/// <summary>
		/// In tracking mode it finds walls on the obstruction segment, moves cameraDistance in
		/// front of them or eases it toward desired, marks meshes between the camera and the target
		/// transparent, updates the fades, and places the camera. In free mode every mesh part is
		/// visible.
		/// </summary>
		public void CreateRenderList(float elapsedTime)
		{
            #region check current mesh visibility and update transparency

            if (Level.Instance == null || Level.Instance.MeshPartOctree == null)
                return;
            if (m_isTracking)
            {
                // unityFraction is the camera's current position along the segment. For example,
                // desired 10 and minZoom 0.1 give length 9.9, so a camera at distance 5 is at
                // fraction 5.1/9.9 ≈ 0.515.
                float unityDistance = desiredCameraDistance - this.cameraDistance;
                float unityFraction = unityDistance / obstructionSegment.Length;

                // The octree query uses the segment's bounding box, which UpdateObstructionSegment
                // refreshed, and writes matching part indices into meshPartIndices.
                ushort meshesCount = Level.Instance.MeshPartOctree.GetMeshesIntersectingAABox(ref this.meshPartIndices, ref obstructionSegment.AABox);
                this.segmentCollisionSurfaces = new List<CollisionSurface>();

                // The first collision shape of each part is cast to CollisionMesh and every hit
                // with the segment is appended.
                for (int i = 0; i < meshesCount; i++)
                {
                    ((CollisionMesh)Level.Instance.MeshPartOctree.MeshParts[this.meshPartIndices[i]].CollisionShapes[0]).SegmentIntersectFindAll(obstructionSegment, ref segmentCollisionSurfaces);
                }

                segmentCollisionSurfaces.Sort(surfaceComparer);

                // Stays −1 when nothing is to be faded; otherwise surfaces from this index to the
                // end of the list become transparent.
                int furthestCollisionIndex = -1;

                if (segmentCollisionSurfaces.Count > 0)
                {
                    for (int i = 0; i < segmentCollisionSurfaces.Count; i++)
                    {
                        if (i + 1 < segmentCollisionSurfaces.Count)
                        {
                            // we found the surface we're currently behind
                            if (segmentCollisionSurfaces[i].SegmentFraction < unityFraction)
                            {
                                // we found the surface we will be behind after updating our camera position
                                if (segmentCollisionSurfaces[i + 1].SegmentFraction >= unityFraction)
                                {
                                    // the surface we will be behind after updating our 
                                    // camera position is facing forward, meaning an interior wall
                                    if (segmentCollisionSurfaces[i + 1].FacingForward)
                                    {
                                        MoveObscuredCamera(i + 1);
                                        break;
                                    }
                                    // the surface we will be behind after updating our 
                                    // camera position is facing backward, meaning an exterior wall
                                    else
                                    {
                                        PushCameraToCollisionSurface(segmentCollisionSurfaces[i]);
                                        furthestCollisionIndex = i + 1;
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                // Eases toward the desired distance at twice the gap per second;
                                // for example, a gap of 4 at 1/60 second adds about 0.133.
                                this.cameraDistance += (this.desiredCameraDistance - this.cameraDistance) * 2.0f * elapsedTime;
                                furthestCollisionIndex = i;
                                break;
                            }
                        }
                        else
                        {
                            // we are behind the furthest wall
                            if (segmentCollisionSurfaces[i].SegmentFraction > unityFraction)
                            {
                                // wall is facing forward
                                if (segmentCollisionSurfaces[i].FacingForward)
                                {
                                    MoveObscuredCamera(i);
                                }
                                // wall is facing backward 
                                else
                                {
                                    this.cameraDistance += (this.desiredCameraDistance - this.cameraDistance) * 2.0f * elapsedTime;
                                    furthestCollisionIndex = i;
                                }
                            }
                            // we are in front the furthest wall
                            else
                            {
                                // going to be in front of a wall, so snap there
                                if (segmentCollisionSurfaces[i].FacingForward)
                                {
                                    PushCameraToCollisionSurface(segmentCollisionSurfaces[i]);
                                }
                                // going to stay in front of a wall, so move to desired position
                                else
                                {
                                    this.cameraDistance += (this.desiredCameraDistance - this.cameraDistance) * 2.0f * elapsedTime;
                                }
                            }
                        }
                    }
                }
                else
                {
                    this.cameraDistance += (this.desiredCameraDistance - this.cameraDistance) * 2.0f * elapsedTime;
                }

                // Contains keeps a mesh index from being listed twice when several of its surfaces
                // are hit.
                if (furthestCollisionIndex >= 0)
                {
                    for (int i = furthestCollisionIndex; i < segmentCollisionSurfaces.Count; i++)
                    {
                        Level.Instance.MeshPartOctree.MeshParts[segmentCollisionSurfaces[i].MeshIndex].Transparent = true;
                        if (!this.transparentMeshes.Contains(segmentCollisionSurfaces[i].MeshIndex))
                            this.transparentMeshes.Add(segmentCollisionSurfaces[i].MeshIndex);
                    }
                }

                // i only advances when the entry stays, because RemoveAt shifts the next entry
                // into slot i.
                for (int i = 0; i < transparentMeshes.Count; )
                {
                    if (Level.Instance.MeshPartOctree.MeshParts[transparentMeshes[i]].UpdateAlpha(elapsedTime))
                    {
                        this.visibleMeshIndices.Add(this.transparentMeshes[i]);
                        this.transparentMeshes.RemoveAt(i);
                    }
                    else
                    {
                        this.visibleMeshIndices.Remove(this.transparentMeshes[i]);
                        i++;
                    }
                }
                visibleMeshIndices.Sort();

                // Clamped to the unscaled limits, so the camera never goes closer than minZoom
                // even when a push asked for it.
                cameraDistance = MathHelper.Clamp(cameraDistance, this.minZoom, this.maxZoom);


                // The position is recomputed from the final distance along −Forward, so any point
                // set by a wall push is replaced by one on the same line.
                simulationState.Position = targetPosition - simulationState.Forward * cameraDistance + affectedPositionOffset;

                this.outerCollisionSphere.simulationState = this.simulationState;

                foreach (CollisionShape shape in this.collisionShapes)
                {
                    shape.simulationState = this.simulationState;
                }

				ableToRetract = true;
                            }
            else
            {
                // Free mode rebuilds the visible list from every mesh part index on each call.
                this.visibleMeshIndices.Clear();
                for (ushort i = 0; i < Level.Instance.MeshPartOctree.MeshParts.Length; i++)
                {
                    this.visibleMeshIndices.Add(i);
                }
            }
            #endregion
        }

        /// <summary>
        /// From startingIndex on, each forward-facing surface followed by a backward-facing one is
        /// a spot where the camera is pushed and then tested against entities. The walk stops at
        /// the first spot where the test returns false, and the last surface is always pushed when
        /// reached. hitLocation is the pose from before any push.
        /// </summary>
        private void MoveObscuredCamera(int startingIndex)
        {
            Vector3 hitLocation = this.simulationState.Position;
            ActionStates actions = ActionStates.None;
            // we found a surface that will be in camera's way
            // the furthest collision surface from the target AND it is facing forward
            for (int j = startingIndex; j < segmentCollisionSurfaces.Count; j++)
            {
                if (j < segmentCollisionSurfaces.Count - 1)
                {
                    if (segmentCollisionSurfaces[j].FacingForward &&
                        !segmentCollisionSurfaces[j + 1].FacingForward)
                    {
                        this.PushCameraToCollisionSurface(segmentCollisionSurfaces[j]);
                        if (!OctreeCollisionSystem.TestTargetWithEntities(hitLocation, 
                                Vector3.Zero, ref this.simulationState.Position, ref this.simulationState.Velocity, ref this.simulationState.Rotation, ref actions,
                                ref this.contactMeshPart, this, CollisionTypes.cameraSimple, ScreenManager.ElapsedTime))
                        {
                            break;
                        }
                    }
                }
                else
                {
                    this.PushCameraToCollisionSurface(segmentCollisionSurfaces[j]);
                }
            }
        }

        /// <summary>
        /// Puts the camera just past the hit point on the segment, then moves it further along the
        /// segment by the sphere radius divided by the cosine between the segment and the surface
        /// normal, and recomputes cameraDistance from that point.
        /// </summary>
        private void PushCameraToCollisionSurface(CollisionSurface surface)
        {
            float dot = Vector3.Dot(Global.SafeNormalise(this.obstructionSegment.Delta), surface.Normal);
            // A dot near zero, when the segment runs along the wall, makes adjust very large or
            // infinite. The clamp below then caps it at the segment end. adjust is a distance, so
            // it is compared as a fraction of the segment.
            float adjust = ((CollisionSphere)this.collisionShapes[0]).Radius / dot;

            // For example, radius 1.1 and dot 0.5 give adjust 2.2; with length 9.9 and hit
            // fraction 0.9, 0.9 + 0.222 is above 1, so adjust becomes 0.1 × 9.9 = 0.99 and the
            // camera stops at the segment end.
            if (surface.SegmentFraction + adjust / this.obstructionSegment.Length > 1.0f)
            {
                adjust = (1.0f - surface.SegmentFraction) * this.obstructionSegment.Length;
            }

            // The extra 0.001 of fraction keeps the point off the surface itself.
            this.simulationState.Position = this.obstructionSegment.GetPoint(surface.SegmentFraction + 0.001f) + adjust * Global.SafeNormalise(this.obstructionSegment.Delta);
            // The distance is measured to where the camera actually ended up, so
            // CreateRenderList's later easing starts from there.
            this.cameraDistance = (this.targetPosition - this.simulationState.Position).Length();
            this.outerCollisionSphere.simulationState = this.simulationState;

            foreach (CollisionShape shape in this.collisionShapes)
            {
                shape.simulationState = this.simulationState;
            }

        }

        /// <summary>
        /// For example, a target at the origin with Forward (0,0,−1), desired 10 and minZoom 0.1
        /// give origin (0,0,10), delta (0,0,−9.9) and length 9.9, ending at (0,0,0.1). ResetAABox
        /// must follow so the octree query uses the new box.
        /// </summary>
        protected virtual void UpdateObstructionSegment()
        {
            this.obstructionSegment.Origin = targetPosition - simulationState.Forward * desiredCameraDistance + affectedPositionOffset;
            this.obstructionSegment.Delta = simulationState.Forward * (desiredCameraDistance - minZoom);
            this.obstructionSegment.Length = obstructionSegment.Delta.Length();
            this.obstructionSegment.ResetAABox();
        }

        /// <summary>
        /// While tracking, cameraSimple collisions (the type MoveObscuredCamera passes to its
        /// entity test) return at once. Other types rerun the surface walk on the stored
        /// segmentCollisionSurfaces without any easing. When the walk reaches the last surface, it
        /// pushes the camera to that surface without checking its fraction. A free camera uses the
        /// base response.
        /// </summary>
        public override void CollisionResponse(Vector3 oldVel, ref Vector3 pos, ref Vector3 velocity, ref Quaternion rotation, ref ActionStates actions, ref Vector3 collisionNormal, ref float intersection, CollisionTypes collisionType, float elapsedTime)
        {
            #region Camera simple collision
            if (m_isTracking)
            {
                #region if the colliding entity is a normal camera


                if (collisionType == CollisionTypes.cameraSimple)
                {
                    return;
                }
                else
                {
                    float unityDistance = desiredCameraDistance - this.cameraDistance;
                    float unityFraction = unityDistance / obstructionSegment.Length;

                    for (int i = 0; i < segmentCollisionSurfaces.Count; i++)
                    {
                        if (i + 1 < segmentCollisionSurfaces.Count)
                        {
                            // we found the surface we're currently behind
                            if (segmentCollisionSurfaces[i].SegmentFraction < unityFraction)
                            {
                                // we found the surface we will be behind after updating our camera position
                                if (segmentCollisionSurfaces[i + 1].SegmentFraction >= unityFraction)
                                {
                                    // the surface we will be behind after updating our 
                                    // camera position is facing forward, meaning an interior wall
                                    if (segmentCollisionSurfaces[i + 1].FacingForward)
                                    {
                                        MoveObscuredCamera(i + 1);
                                        break;
                                    }
                                    // the surface we will be behind after updating our 
                                    // camera position is facing backward, meaning an exterior wall
                                    else
                                    {
                                        PushCameraToCollisionSurface(segmentCollisionSurfaces[i]);
                                        break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            PushCameraToCollisionSurface(segmentCollisionSurfaces[i]);
                        }
                    }
                }
                this.ableToRetract = false;
                #endregion
            }
            // object control camera
            else
            {
                base.CollisionResponse(oldVel, ref pos, ref velocity, ref rotation, ref actions, ref collisionNormal, ref intersection, collisionType, elapsedTime); 
            }
            #endregion
        }
        #region input handling
        /*------------------------------------------
        Reads the keys pressed and calls appropriate
        functions
        ------------------------------------------*/
        public void HandleInput(Vector2 cameraMotion)
        {
            // A free camera aligns, rotates, rebuilds its rotation and directions, and then moves
            // or waits. A tracking camera only zooms and changes its vertical angle, so
            // cameraMotion.X has no effect there.
            if (!m_isTracking)
            {
                if (InputState.TestActionDown("CameraAlign", 0))
                {
                    Vector3 gravityDirection = PhysicsController.GetGravityDirection(this.simulationState.Position,
                        -simulationState.Up, Level.Instance.GravityShapes);
                    // While CameraAlign is held, up is turned toward the direction against gravity
                    // with factor 0.04 on each call.
                    AlignToVector(-gravityDirection, "up", 0.04f, ref this.simulationState.Rotation);
                }

                Rotate(cameraMotion);
                UpdateRotation(ref simulationState);
                SetDirections();

                if (m_isAbleToMove)
                {
                    Move(InputState.Move(0));
                }
                else
                {
                    // Uses the global frame time; movement comes back after 4 seconds and the
                    // timer restarts at zero for the next lockout.
                    this.m_movementTimer += ScreenManager.ElapsedTime;
                    if (this.m_movementTimer >= 4.0f)
                    {
                        this.m_isAbleToMove = true;
                        this.m_movementTimer = 0.0f;
                    }
                }
            }
            else
            {
                Zoom(InputState.CameraZoom(0));
                RotateAroundTarget(cameraMotion);
            }
        }

        /// <summary>
        /// For example, input 1, rate 50 and 1/60 second give about 0.83 units, or 2.5 with mouse
        /// controls. Zooming in while a wall holds the camera closer than desired starts from the
        /// actual distance, so the input takes effect at once. Both distances are then clamped to
        /// the scaled limits.
        /// </summary>
        protected void Zoom(float zoomAmount)
        {
            zoomAmount = zoomAmount * zoomRate * ScreenManager.ElapsedTime;
            if (Global.devData.mouseControls.active)
                zoomAmount *= 3.0f;

            if (zoomAmount < 0.0f && cameraDistance < desiredCameraDistance)
            {
                this.desiredCameraDistance = cameraDistance + zoomAmount;
                this.userCameraDistance = this.desiredCameraDistance;
            }
            else
            {
                this.desiredCameraDistance += zoomAmount;
                this.userCameraDistance += zoomAmount;
            }

            this.desiredCameraDistance = MathHelper.Clamp(this.desiredCameraDistance, MinZoom, MaxZoom);
            this.userCameraDistance = MathHelper.Clamp(this.userCameraDistance, MinZoom, MaxZoom);
        }

        /// <summary>
        /// Only Y is used: it accumulates into desiredVerticalAngle, which is clamped to ±80
        /// degrees; UpdateTargetedPositions applies the angle on the next update.
        /// </summary>
        protected void RotateAroundTarget(Vector2 rotationInput)
        {
            this.rotationAmount = rotationInput * ScreenManager.ElapsedTime;

            desiredVerticalAngle += rotationAmount.Y;

            desiredVerticalAngle = MathHelper.Clamp(desiredVerticalAngle, minAngle, maxAngle);
        }

        /// <summary>
        /// Yaw about the current up with X negated, then pitch about the new right. The clamp
        /// limits only one frame's pitch, not the total angle. The look-at point is one unit ahead.
        /// </summary>
        protected void Rotate(Vector2 rotationInput)
        {
            rotationAmount = rotationInput * ScreenManager.ElapsedTime;
            rotationAmount.Y = MathHelper.Clamp(rotationAmount.Y, minAngle, maxAngle);
            rotationAmount.X = -rotationAmount.X;

            Quaternion horizontalRotation = Quaternion.CreateFromAxisAngle(simulationState.Up, rotationAmount.X);
            simulationState.Right = Global.SafeTransform(simulationState.Right, horizontalRotation);
            simulationState.Forward = Global.SafeTransform(simulationState.Forward, horizontalRotation);

            Quaternion verticalRotation = Quaternion.CreateFromAxisAngle(simulationState.Right, rotationAmount.Y);
            simulationState.Up = Global.SafeTransform(simulationState.Up, verticalRotation);
            simulationState.Forward = Global.SafeTransform(simulationState.Forward, verticalRotation);

            lookAtPosition = simulationState.Position + simulationState.Forward;
            positionOffset = -simulationState.Forward;
        }

        /// <summary>
        /// No time scaling: a movementVector of (0,1) moves one world unit forward per call. X
        /// moves along Right.
        /// </summary>
        protected void Move(Vector2 movementVector)
        {
            simulationState.Position += movementVector.Y * simulationState.Forward;
            simulationState.Position += movementVector.X * simulationState.Right;
            lookAtPosition = simulationState.Position + simulationState.Forward * cameraDistance;
        }
        #endregion
        /// <summary>
        /// Loops through the array of players and grabs the next player in line
        /// </summary>
        public void SelectNewTarget(Character[] players)
        {
            if (!this.m_isTracking)
            {
                this.m_isTracking = true;
                this.targetID = 0;
            }
            else
            {
                // Walks forward from the current target, wrapping around, and stops when it comes
                // back to it, so with no other player active the target stays. An empty array
                // makes the modulo throw.
                for (int i = (this.targetID + 1) % players.Length; i != this.targetID; i = (i + 1) % players.Length)
                {
                    if (players[i].IsActive)
                    {
                        this.targetID = i;
                        break;
                    }
                }
            }
            this.target = players[this.targetID];
        }

        /// <summary>
        /// Switches to tracking without checking playerID; SelectNewTarget later steps on from this
        /// index.
        /// </summary>
        public void SetNewTarget(CollidableEntity player, int playerID)
        {
            m_isTracking = true;
            target = player;
            this.targetID = playerID;
        }

        #region drawing
		/// <summary>
		/// Draws each visible part through its own Draw; Level.Instance and its octree must be
		/// loaded.
		/// </summary>
		public void DrawSceneAmbient()
		{
            for (int i = 0; i < visibleMeshIndices.Count; i++)
            {
                Level.Instance.MeshPartOctree.MeshParts[visibleMeshIndices[i]].Draw();
            }
		}

        public void BatchDrawSceneAmbient(ref Effect effect)
        {
            for (int i = 0; i < visibleMeshIndices.Count; i++)
            {
                Level.Instance.MeshPartOctree.MeshParts[visibleMeshIndices[i]].BatchDrawAmbient(ref effect);
            }
        }

		/// <summary>
		/// World is set once to identity for all transparent parts, which share the same effect.
		/// </summary>
		public void DrawTransparentScene(ref Effect effect)
		{
			effect.Parameters["World"].SetValue(Matrix.Identity);
			for (int i = 0; i < transparentMeshes.Count; i++)
			{
				Level.Instance.MeshPartOctree.MeshParts[transparentMeshes[i]].BatchDrawTransparent(ref effect);
			}
		}
        #endregion
		#endregion
    }
}
