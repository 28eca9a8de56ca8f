/*
 * Runs a GPU particle effect whose particles sit in a fixed ring of slots, each slot being four
 * vertices of a quad drawn through a shared index buffer. AddParticle writes a new particle at the
 * free end, stamped with its birth time. Draw uploads the slots added since the last upload into
 * the dynamic vertex buffer and draws every live slot, passing the current time to the effect.
 * Update advances that time and retires particles older than the configured duration; a few draws
 * later it returns their slots for reuse. Settings come either from the subclass hook or from a
 * system being cloned.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;


namespace FenmeNia.Graphics.Particles
{
    public abstract class ParticleSystem
    {
        protected Effect particleEffect;
        private EffectParameter effectViewParameter, effectProjectionParameter, effectTimeParameter;
        private EffectParameter effectStartSizeParameter, effectEndSizeParameter;
        private EffectParameter effectMinColorParameter, effectMaxColorParameter, effectGravityParameter;
        private EffectParameter effectAnchorPointParameter;

        /// <summary>
        /// Holds the configuration that the effect parameters, the ring size and the blend state
        /// are all built from; Unload sets it to null.
        /// </summary>
        private ParticleSettings m_settings = new ParticleSettings();

        /// <summary>
        /// Holds four vertices per particle, so particle n uses entries 4n to 4n+3.
        /// </summary>
        private ParticleVertex[] particles;
        private DynamicVertexBuffer vertexBuffer;
        private VertexDeclaration vertexDeclaration;
        private IndexBuffer indexBuffer;
        private BlendState blendState;

        /// <summary>
        /// The four ring indices stay in the order retired, active, new, free, wrapping at
        /// MaxParticles. Retired slots wait for the GPU, active to new are already uploaded, and
        /// new to free have been written but not uploaded.
        /// </summary>
        private int firstActiveParticle;
        private int firstNewParticle;
        private int firstFreeParticle;
        private int firstRetiredParticle;

        /// <summary>
        /// Effect time in seconds (scaled by ageingRate); particle birth times are measured against
        /// it.
        /// </summary>
        private float currentTime;
        private float ageingRate;

        /// <summary>
        /// Counts Draw calls and is used to stamp retired slots, so it measures draws rather than
        /// time.
        /// </summary>
        private int drawCounter;

        private static Random random = new Random();

        /// <summary>
        /// Returns the internal array itself, not a copy, so changes made through it affect live
        /// particle data.
        /// </summary>
        public ParticleVertex[] Particles
        {
            get { return particles; }
        }

        public int FirstActiveParticle
        {
            get { return firstActiveParticle; }
        }

        public int FirstNewParticle
        {
            get { return firstNewParticle; }
        }

        public int FirstFreeParticle
        {
            get { return firstFreeParticle; }
        }

        public float AgeingRate
        {
            get { return ageingRate; }
            set { ageingRate = value; }
        }

        public Vector4 MinColor
        {
            get { return m_settings.MinColor; }
        }

        public Vector4 MaxColor
        {
            get { return m_settings.MaxColor; }
        }

        public bool IsAnchored
        {
            get { return m_settings.IsAnchored; }
        }


        /// <summary>
        /// Only fills the settings; this path creates no particle array, buffers or effect.
        /// </summary>
        protected ParticleSystem()
        {
            InitializeSettings(m_settings);
        }

        /// <summary>
        /// The subclass hook runs here, before the subclass constructor body, and fills the
        /// settings before anything is sized from MaxParticles.
        /// </summary>
        protected ParticleSystem(ContentManager content)
        {
            InitializeSettings(m_settings);
            particles = new ParticleVertex[m_settings.MaxParticles * 4];
            LoadParticleEffect(content);
            vertexDeclaration = new VertexDeclaration(ParticleVertex.VertexElements);
            
            // Four vertices per particle (a quad, as MonoGame has no point sprites).
            vertexBuffer = new DynamicVertexBuffer(FenmeNia.ScreenSystem.ScreenManager.GraphicsDevice, vertexDeclaration, particles.Length, BufferUsage.WriteOnly);
            CreateQuads();
            ParticleManager.RegisterParticleSystem(this);
        }

        /// <summary>
        /// Copies the source system's settings instead of calling the hook, then builds its own
        /// buffers and its own effect copy.
        /// </summary>
        protected ParticleSystem(ContentManager content, ParticleSystem particleType)
        {
            m_settings.CloneSettings(particleType.m_settings);
            particles = new ParticleVertex[m_settings.MaxParticles * 4];
            LoadParticleEffect(content);
            vertexDeclaration = new VertexDeclaration(ParticleVertex.VertexElements);

            vertexBuffer = new DynamicVertexBuffer(FenmeNia.ScreenSystem.ScreenManager.GraphicsDevice, vertexDeclaration, particles.Length, BufferUsage.WriteOnly);
            CreateQuads();
            ParticleManager.RegisterParticleSystem(this);
        }

        /// <summary>
        /// Gives each particle's four vertices their corners and indexes them as two triangles.
        /// </summary>
        private void CreateQuads()
        {
            // Six indices per particle describe two triangles; for particle 2 they are 8, 9, 10,
            // 8, 10, 11. Since they are 16-bit, every vertex number has to fit in a ushort.
            ushort[] indices = new ushort[m_settings.MaxParticles * 6];
            int[] corners = { 0, 1, 2, 0, 2, 3 };
            for (int i = 0; i < m_settings.MaxParticles; i++)
            {
                // Corners are written only here; AddParticle never overwrites them, so they
                // survive every time a slot is reused.
                particles[i * 4].Corner = new Short2(-1, -1);
                particles[i * 4 + 1].Corner = new Short2(1, -1);
                particles[i * 4 + 2].Corner = new Short2(1, 1);
                particles[i * 4 + 3].Corner = new Short2(-1, 1);
                for (int j = 0; j < 6; j++)
                    indices[i * 6 + j] = (ushort)(i * 4 + corners[j]);
            }
            indexBuffer = new IndexBuffer(FenmeNia.ScreenSystem.ScreenManager.GraphicsDevice, IndexElementSize.SixteenBits, indices.Length, BufferUsage.WriteOnly);
            indexBuffer.SetData(indices);
        }

        private void LoadParticleEffect(ContentManager content)
        {
            Effect effect = content.Load<Effect>("Effects/ParticleEffect");
            
            // Cloning gives this system its own parameter values instead of sharing them with
            // other users of the loaded effect.
            particleEffect = effect.Clone();

            EffectParameterCollection parameters = particleEffect.Parameters;

            // Keeps the parameter handles that are changed later, so those changes need no name
            // lookup.
            effectViewParameter = parameters["View"];
            effectProjectionParameter = parameters["Projection"];
            effectTimeParameter = parameters["CurrentTime"];
            effectStartSizeParameter = parameters["StartSize"];
            effectEndSizeParameter = parameters["EndSize"];
            effectMinColorParameter = parameters["MinColor"];
            effectMaxColorParameter = parameters["MaxColor"];
            effectGravityParameter = parameters["Gravity"];
            effectAnchorPointParameter = parameters["AnchorPoint"];

            parameters["ViewportHeight"].SetValue(FenmeNia.ScreenSystem.ScreenManager.ScreenHeight);

            // Duration is sent in seconds to match currentTime, which RetireActiveParticles also
            // compares against it.
            parameters["Duration"].SetValue((float)m_settings.Duration.TotalSeconds);
            parameters["DurationRandomness"].SetValue(m_settings.DurationRandomness);
            parameters["AlphaFalloffRate"].SetValue(m_settings.AlphaFalloffRate);
            parameters["EndVelocity"].SetValue(m_settings.EndVelocity);
            effectGravityParameter.SetValue(m_settings.Gravity);
            effectMinColorParameter.SetValue(m_settings.MinColor);
            effectMaxColorParameter.SetValue(m_settings.MaxColor);

            parameters["RotateSpeed"].SetValue(new Vector2(m_settings.MinRotateSpeed, m_settings.MaxRotateSpeed));

            effectStartSizeParameter.SetValue(new Vector2(m_settings.MinStartSize, m_settings.MaxStartSize));
            effectEndSizeParameter.SetValue(new Vector2(m_settings.MinEndSize, m_settings.MaxEndSize));

            // Load the particle texture, and set it onto the effect.
            Texture2D texture = content.Load<Texture2D>("Textures/Particles/" + m_settings.TextureName);

            parameters["Texture"].SetValue(texture);

            effectAnchorPointParameter.SetValue(Vector3.Zero);

            particleEffect.CurrentTechnique = particleEffect.Techniques[m_settings.TechniqueName];

            // Set here so that both constructors start with normal ageing.
            ageingRate = 1.0f;
        }

        /// <summary>
        /// Removes the system from the manager and releases its GPU objects; after m_settings is
        /// cleared, Update, Draw or AddParticle cannot be used on this instance.
        /// </summary>
        public void Unload()
        {
            ParticleManager.RemoveParticleSystem(this);
            if (particleEffect != null)
                particleEffect.Dispose();

            particles.Initialize();

            if (vertexBuffer != null)
                vertexBuffer.Dispose();
            if (indexBuffer != null)
                indexBuffer.Dispose();
            if (vertexDeclaration != null)
                vertexDeclaration.Dispose();

            m_settings = null;
        }

        protected abstract void InitializeSettings(ParticleSettings settings);

        /// <summary>
        /// Time advances by elapsed time times ageingRate; for example, 0.016 s at a rate of 0.5
        /// adds 0.008 s.
        /// </summary>
        public void Update(float elapsedTime)
        {
            currentTime += elapsedTime * ageingRate;
            RetireActiveParticles();
            FreeRetiredParticles();

            // With no live particles there are no birth times to keep consistent, so the clock
            // restarts at zero, which keeps float precision.
            if (firstActiveParticle == firstFreeParticle)
                currentTime = 0;

            // Once no retired slots are waiting, no stamps depend on the counter, so it can
            // restart.
            if (firstRetiredParticle == firstActiveParticle)
                drawCounter = 0;
        }

        /// <summary>
        /// Walks from the oldest live particle and stops at the first one that has not expired,
        /// because birth times rise along the ring. Particles that are not yet uploaded are never
        /// retired.
        /// </summary>
        private void RetireActiveParticles()
        {
            float particleDuration = (float)m_settings.Duration.TotalSeconds;

            while (firstActiveParticle != firstNewParticle)
            {
                // All four vertices share one birth time, so the first one is enough; with a 2 s
                // duration, time 5 and birth 2.5, the age is 2.5 and the particle retires.
                float particleAge = currentTime - particles[firstActiveParticle * 4].Time;

                if (particleAge < particleDuration)
                    break;

                // The now-unused Time field is reused to record the draw count at retirement.
                particles[firstActiveParticle * 4].Time = drawCounter;

                firstActiveParticle++;

                if (firstActiveParticle >= m_settings.MaxParticles)
                    firstActiveParticle = 0;
            }
        }

        /// <summary>
        /// A retired slot is released only after three more draws; for example, stamped at 4 and
        /// counter at 7 gives age 3. This leaves the vertex data alone while earlier NoOverwrite
        /// draws may still read it.
        /// </summary>
        private void FreeRetiredParticles()
        {
            while (firstRetiredParticle != firstActiveParticle)
            {
                int age = drawCounter - (int)particles[firstRetiredParticle * 4].Time;

                if (age < 3)
                    break;

                firstRetiredParticle++;

                if (firstRetiredParticle >= m_settings.MaxParticles)
                    firstRetiredParticle = 0;
            }
        }

        public void Draw()
        {
            // If the device lost the buffer contents, the whole array is uploaded again from the
            // CPU copy.
            if (vertexBuffer.IsContentLost)
                vertexBuffer.SetData(particles);

            if (firstNewParticle != firstFreeParticle)
                AddNewParticlesToVertexBuffer();

            // Draws from the active index to the free index, so retired slots are not drawn, while
            // written but not yet uploaded ones are uploaded just above.
            if (firstActiveParticle != firstFreeParticle)
            {
                SetParticleRenderStates(FenmeNia.ScreenSystem.ScreenManager.GraphicsDevice);

                // The effect needs the current time, since particles store only their birth time.
                effectTimeParameter.SetValue(currentTime);

                FenmeNia.ScreenSystem.ScreenManager.GraphicsDevice.SetVertexBuffer(vertexBuffer);
                FenmeNia.ScreenSystem.ScreenManager.GraphicsDevice.Indices = indexBuffer;

                for (int i = 0; i < particleEffect.CurrentTechnique.Passes.Count; i++)
                {
                    particleEffect.CurrentTechnique.Passes[i].Apply();

                    // When the live range wraps past the array end, it is drawn in two parts:
                    // from active to the end, then from 0 to free (two triangles per particle).
                    if (firstActiveParticle < firstFreeParticle)
                    {
                        // The start index is six per particle and the count is two triangles per
                        // particle; active 3 and free 10 start at index 18 and draw 14 triangles.
                        FenmeNia.ScreenSystem.ScreenManager.GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, firstActiveParticle * 6,
                                                          (firstFreeParticle - firstActiveParticle) * 2);
                    }
                    else
                    {
                        // In the wrapped case with MaxParticles 100, active 90 and free 5, this
                        // draws from index 540 with 20 triangles, and the call below draws from
                        // index 0 with 10 triangles.
                        FenmeNia.ScreenSystem.ScreenManager.GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, firstActiveParticle * 6,
                                                          (m_settings.MaxParticles - firstActiveParticle) * 2);
                        if (firstFreeParticle > 0)
                        {
                            FenmeNia.ScreenSystem.ScreenManager.GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, firstFreeParticle * 2);
                        }
                    }
                }
            }

            // Counts every Draw call, even one that draws nothing, so retired slots keep ageing.
            drawCounter++;
        }

        private void AddNewParticlesToVertexBuffer()
        {
            int stride = ParticleVertex.SizeInBytes;

            if (firstNewParticle < firstFreeParticle)
            {
                // The byte offset is the vertex index times the stride; for example, particle 10
                // starts at byte 10 * 4 * 36 = 1440.
                vertexBuffer.SetData(firstNewParticle * stride * 4, particles,
                                     firstNewParticle * 4,
                                     (firstFreeParticle - firstNewParticle) * 4,
                                     stride, SetDataOptions.NoOverwrite);
            }
            else
            {
                // Wrapped range: uploads from the new index to the end of the array, then from
                // slot 0 up to the free index.
                vertexBuffer.SetData(firstNewParticle * stride * 4, particles,
                                     firstNewParticle * 4,
                                     (m_settings.MaxParticles - firstNewParticle) * 4,
                                     stride, SetDataOptions.NoOverwrite);

                if (firstFreeParticle > 0)
                {
                    vertexBuffer.SetData(0, particles, 0, firstFreeParticle * 4,
                                         stride, SetDataOptions.NoOverwrite);
                }
            }

            // Every written particle is now on the GPU, so the next upload starts at the free
            // index.
            firstNewParticle = firstFreeParticle;
        }


        /// <summary>
        /// The blend state is built once from the settings; later changes to the blend fields are
        /// not picked up. Only blending is set; other device states are left as they are.
        /// </summary>
        private void SetParticleRenderStates(GraphicsDevice device)
        {
            if (blendState == null)
                blendState = new BlendState { ColorBlendFunction = m_settings.BlendFunction, AlphaBlendFunction = m_settings.BlendFunction,
                    ColorSourceBlend = m_settings.SourceBlend, AlphaSourceBlend = m_settings.SourceBlend,
                    ColorDestinationBlend = m_settings.DestinationBlend, AlphaDestinationBlend = m_settings.DestinationBlend };
            device.BlendState = blendState;
        }

        /// <summary>
        /// Needs to be called before Draw so the effect has the current view and projection.
        /// </summary>
        public void SetCamera(Matrix view, Matrix projection)
        {
            effectViewParameter.SetValue(view);
            effectProjectionParameter.SetValue(projection);
        }

        public void SetNewColor(Vector4 color)
        {
            SetNewMinColor(color);
            SetNewMaxColor(color);
        }

        /// <summary>
        /// Spreads the colour range around the given colour, alpha included; (0.4, 0.2, 1, 1) gives
        /// a minimum of (0.2, 0.1, 0.5, 0.5) and a maximum of (0.8, 0.4, 2, 2).
        /// </summary>
        public void SetNewColorAverage(Vector4 color)
        {
            SetNewMinColor(color * 0.5f);
            SetNewMaxColor(color * 2.0f);
        }

        public void SetNewColorFullAlpha(Vector4 color)
        {
            // Vector4 is a struct, so this changes only the local copy, not the caller's value.
            color.W = 1.0f;

            SetNewMinColor(color);
            SetNewMaxColor(color);
        }

        /// <summary>
        /// Updates both the settings and the effect so that the MaxColor property matches what is
        /// drawn; the effect value covers every particle drawn afterwards.
        /// </summary>
        public void SetNewMaxColor(Vector4 maxColor)
        {
            m_settings.MaxColor = maxColor;
            effectMaxColorParameter.SetValue(maxColor);
        }

        public void SetNewMinColor(Vector4 minColor)
        {
            m_settings.MinColor = minColor;
            effectMinColorParameter.SetValue(minColor);
        }

        /// <summary>
        /// Scales from the stored base sizes rather than the current ones, so calling with 2 twice
        /// still gives double size; the settings are left unchanged.
        /// </summary>
        public void ScaleSizes(float scale)
        {
            effectStartSizeParameter.SetValue(new Vector2(m_settings.MinStartSize * scale, m_settings.MaxStartSize * scale));
            effectEndSizeParameter.SetValue(new Vector2(m_settings.MinEndSize * scale, m_settings.MaxEndSize * scale));
        }

        /// <summary>
        /// Changes only the effect value; the Gravity setting stays as it is.
        /// </summary>
        public void SetGravity(Vector3 gravity)
        {
            effectGravityParameter.SetValue(gravity);
        }

        public void SetAnchorPoint(Vector3 anchor)
        {
            effectAnchorPointParameter.SetValue(anchor);
        }

        /// <summary>
        /// One slot is always left empty so that a full ring can be told apart from an empty one;
        /// with MaxParticles 4, retired 0 and free 3, the next slot is 0 and the particle is
        /// dropped silently.
        /// </summary>
        public void AddParticle(Vector3 position, Vector3 velocity)
        {
            int nextFreeParticle = firstFreeParticle + 1;

            if (nextFreeParticle >= m_settings.MaxParticles)
                nextFreeParticle = 0;

            if (nextFreeParticle == firstRetiredParticle)
                return;

            // The emitter's velocity is scaled first, then a random horizontal push and a random
            // vertical push are added on top.
            velocity *= m_settings.EmitterVelocitySensitivity;

            float horizontalVelocity = MathHelper.Lerp(m_settings.MinHorizontalVelocity, m_settings.MaxHorizontalVelocity, FastRandom.Instance.NextFloat());
            // A random angle over a full turn points the horizontal speed in any direction in the
            // X-Z plane.
            double horizontalAngle = FastRandom.Instance.NextDouble() * MathHelper.TwoPi;

            velocity.X += horizontalVelocity * (float)Math.Cos(horizontalAngle);
            velocity.Z += horizontalVelocity * (float)Math.Sin(horizontalAngle);

            velocity.Y += MathHelper.Lerp(m_settings.MinVerticalVelocity, m_settings.MaxVerticalVelocity, FastRandom.Instance.NextFloat());

            // Four random bytes give each particle its own variation inside the effect.
            Color randomValues = new Color((byte)FastRandom.Instance.Next(255),
                                           (byte)FastRandom.Instance.Next(255),
                                           (byte)FastRandom.Instance.Next(255),
                                           (byte)FastRandom.Instance.Next(255));

            // All four corners get the same data so the quad moves as one particle.
            for (int i = firstFreeParticle * 4; i < firstFreeParticle * 4 + 4; i++)
            {
                particles[i].Position = position;
                particles[i].Velocity = velocity;
                particles[i].Random = randomValues;
                // The birth time is measured on the current clock; RetireActiveParticles uses it
                // to work out the particle's age.
                particles[i].Time = currentTime;
            }

            firstFreeParticle = nextFreeParticle;
        }
    }
}
