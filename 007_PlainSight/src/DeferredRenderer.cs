using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using AdvancedModelSystem;
using FenmeNia;
using FenmeNia.Entities;
using FenmeNia.Entities.GameEntities;
using FenmeNia.ScreenSystem;
using FenmeNia.Graphics;

namespace PlainSight
{
    /// <summary>
    /// MRT Deferred Renderer but rewritten for the GameplayScreen
    /// </summary>
    public class DeferredRenderer : IDeferredRenderer
    {
        Effect levelEffect;
        Effect characterEffect;
        Effect edgeEnhance;
        Effect clearBufferEffect;
        Effect directionalLightEffect;
        Effect pointLightEffect;
        Effect shadowEffect;
        BasicEffect basicEffect;
        Vector2 halfPixel;

        EffectParameter cameraViewProjection;

        EffectParameter colourMapParameter;
        // The bloom extract's colour map, which XNA 3.1 shared with colourMapParameter through the effect pool.
        EffectParameter bloomColourMapParameter;
        EffectParameter normalMapParameter;
        EffectParameter depthMapParameter;

        // Render Targets
        RenderTarget2D sceneRenderTarget;
        RenderTarget2D[] mainRenderTargets;

        // Character Textures
        Texture2D characterDiffuseMap;
        Texture2D characterEmissiveMap;

        // Textures
        Texture2D starTexture;
        Texture2D redLaser;
        Texture2D orangeLaser;
        Texture2D whiteLaser;

        // Declarations
        VertexDeclaration laserVertDeclaration;
        static readonly BlendState lightBlend = new BlendState { ColorSourceBlend = Blend.One, ColorDestinationBlend = Blend.One, AlphaSourceBlend = Blend.One, AlphaDestinationBlend = Blend.One };

        public DeferredRenderer()
        {
        }

        /// <summary>
        /// Loads all the textures and effects
        /// </summary>
        /// <param name="content">The ContentManager used to load the assets</param>
        public void LoadContent(ContentManager content)
        {
            // Load our textures
            LoadTextures(content);

            // Load our effects
            LoadEffects(content);

            // Set up all our render targets for the deferred renderers
            SetUpRenderTargets();

            // Set our effect parameters
            cameraViewProjection = levelEffect.Parameters["CameraViewProjection"];

            // These three parameters belong to the directional light effect and are reused by
            // DrawEdgeEnhancement, which sets the colour map to the scene texture each frame.
            colourMapParameter = directionalLightEffect.Parameters["colorMap"];
            normalMapParameter = directionalLightEffect.Parameters["normalMap"];
            depthMapParameter = directionalLightEffect.Parameters["depthMap"];
            bloomColourMapParameter = content.Load<Effect>("Effects/BloomExtract").Parameters["colorMap"];
            directionalLightEffect.Parameters["AmbientColour"].SetValue(0.1f);
            // Uses ScreenManager's width and height while the targets use the back buffer size;
            // both must describe the same resolution for the filter sampling offsets to be
            // correct.
            edgeEnhance.Parameters["ScreenResolution"].SetValue(new Vector2(ScreenManager.ScreenWidth, ScreenManager.ScreenHeight));
        }

        /// <summary>
        /// Unloads all assets that don't get whisked away during a context switch
        /// </summary>
        public void Unload()
        {
            // unload everything
            UnloadEffects();
            UnloadRTs();
            UnloadTextures();

            // Remove the effect parameters
            cameraViewProjection = null;
            colourMapParameter = null;
            bloomColourMapParameter = null;
            normalMapParameter = null;
            depthMapParameter = null;
        }

        /// <summary>
        /// Create the RenderTargets used for the MRT rendering
        /// </summary>
        void SetUpRenderTargets()
        {
            // Unload the RTs first in case there was a swap in RT color formatting
            UnloadRTs();

            mainRenderTargets = new RenderTarget2D[3];

            // One format is shared by all four targets; HalfVector4 gives higher precision for
            // depth and normals on the high quality setting, Color packs 8 bits per channel
            // otherwise. Multiple render targets bound together generally need a matching format.
            SurfaceFormat surfaceFormat = (Global.devData.gfxQuality.active) ? SurfaceFormat.HalfVector4 : SurfaceFormat.Color;

            //space out the render targets by depth, normals and colour
            mainRenderTargets[0] = new RenderTarget2D(ScreenManager.GraphicsDevice, ScreenManager.GraphicsDevice.PresentationParameters.BackBufferWidth, ScreenManager.GraphicsDevice.PresentationParameters.BackBufferHeight, false, surfaceFormat, DepthFormat.Depth24);
            mainRenderTargets[1] = new RenderTarget2D(ScreenManager.GraphicsDevice, ScreenManager.GraphicsDevice.PresentationParameters.BackBufferWidth, ScreenManager.GraphicsDevice.PresentationParameters.BackBufferHeight, false, surfaceFormat, DepthFormat.Depth24);
            mainRenderTargets[2] = new RenderTarget2D(ScreenManager.GraphicsDevice, ScreenManager.GraphicsDevice.PresentationParameters.BackBufferWidth, ScreenManager.GraphicsDevice.PresentationParameters.BackBufferHeight, false, surfaceFormat, DepthFormat.Depth24);

            // Create the scene RT
            sceneRenderTarget = new RenderTarget2D(ScreenManager.GraphicsDevice, ScreenManager.GraphicsDevice.PresentationParameters.BackBufferWidth, ScreenManager.GraphicsDevice.PresentationParameters.BackBufferHeight, false, surfaceFormat, DepthFormat.Depth24);

            //half pixel
            halfPixel.X = 0.5f / ScreenManager.GraphicsDevice.PresentationParameters.BackBufferWidth;
            halfPixel.Y = 0.5f / ScreenManager.GraphicsDevice.PresentationParameters.BackBufferHeight;
            // halfPixel depends on the back buffer size, so it is reset whenever the targets are
            // rebuilt.
            directionalLightEffect.Parameters["halfPixel"].SetValue(halfPixel);

            //Select the correct technique for the edge enhancement
            if (Global.devData.antiAliasing.active)
                edgeEnhance.CurrentTechnique = edgeEnhance.Techniques["AntiAliasEdgeEnhance"];
            else
                edgeEnhance.CurrentTechnique = edgeEnhance.Techniques["EdgeEnhance"];

            //Select the correct technique for the screen space lighting
            if (Global.devData.gfxQuality.active)
                directionalLightEffect.CurrentTechnique = directionalLightEffect.Techniques["HighQuality"];
            else
                directionalLightEffect.CurrentTechnique = directionalLightEffect.Techniques["LowQuality"];
        }

        /// <summary>
        /// Unload the RTs for cleanup or reinitialisation
        /// </summary>
        void UnloadRTs()
        {
            // Guards each slot so a partly built array can be disposed without a null dereference;
            // after this call both fields are null.
            if (mainRenderTargets != null)
            {
                for (int i = 0; i < mainRenderTargets.Length; i++)
                {
                    if (mainRenderTargets[i] != null)
                    {
                        mainRenderTargets[i].Dispose();
                        mainRenderTargets[i] = null;
                    }
                }
                mainRenderTargets = null;
            }

            if (sceneRenderTarget != null)
            {
                sceneRenderTarget.Dispose();
                sceneRenderTarget = null;
            }
        }

        /// <summary>
        /// Load all of the effects for the MRT Deferred Renderer
        /// </summary>
        /// <param name="content">The content manager</param>
        void LoadEffects(ContentManager content)
        {
            levelEffect = content.Load<Effect>("Effects/MRT_Level_Effect");
            characterEffect = content.Load<Effect>("Effects/MRT_Character_Effect");
            edgeEnhance = content.Load<Effect>("Effects/MRT_EdgeEnhance_PP");
            basicEffect = new BasicEffect(ScreenManager.GraphicsDevice);

            basicEffect.Alpha = 1.0f;
            basicEffect.AmbientLightColor = new Vector3(0.75f, 0.75f, 0.75f);
            basicEffect.VertexColorEnabled = true;
            basicEffect.LightingEnabled = true;

            clearBufferEffect = content.Load<Effect>("Effects/MRT_Clear_Effect");
            directionalLightEffect = content.Load<Effect>("Effects/MRT_DirectionalLight_PP");
            pointLightEffect = content.Load<Effect>("Effects/MRT_PointLight_PP");
            shadowEffect = content.Load<Effect>("Effects/MRT_Shadows_PP");
        }

        /// <summary>
        /// Unload the effects for cleanup or reinitialisation.
        /// </summary>
        void UnloadEffects()
        {
            if (levelEffect != null)
                levelEffect.Dispose();

            if (characterEffect != null)
                characterEffect.Dispose();

            if (edgeEnhance != null)
                edgeEnhance.Dispose();

            if (clearBufferEffect != null)
                clearBufferEffect.Dispose();

            if (directionalLightEffect != null)
                directionalLightEffect.Dispose();

            if (pointLightEffect != null)
                pointLightEffect.Dispose();

            if (basicEffect != null)
                basicEffect.Dispose();

            if (shadowEffect != null)
                shadowEffect.Dispose();
        }

        /// <summary>
        /// Load all of the various Textures used in this class
        /// </summary>
        void LoadTextures(ContentManager content)
        {
            characterDiffuseMap = content.Load<Texture2D>("Textures/robot_white");
            characterEmissiveMap = content.Load<Texture2D>("Textures/light");
            starTexture = content.Load<Texture2D>("Textures/star");
            redLaser = content.Load<Texture2D>("Textures/laser_red");
            orangeLaser = content.Load<Texture2D>("Textures/laser_orange");
            whiteLaser = content.Load<Texture2D>("Textures/laser_white");

            // Laser Vertex Declaration to match texture
            laserVertDeclaration = new VertexDeclaration(VertexPositionColorTexture.VertexDeclaration.GetVertexElements());
        }

        /// <summary>
        /// Unload all of the various Textures used in this class
        /// </summary>
        void UnloadTextures()
        {
            if (characterDiffuseMap != null)
                characterDiffuseMap.Dispose();

            if (characterEmissiveMap != null)
                characterEmissiveMap.Dispose();

            if (starTexture != null)
                starTexture.Dispose();

            if (redLaser != null)
            {
                redLaser.Dispose();
            }

            if (orangeLaser != null)
            {
                orangeLaser.Dispose();
            }

            if (whiteLaser != null)
            {
                whiteLaser.Dispose();
            }
        }

        /// <summary>
        /// Handle the graphics being toggled on or off
        /// </summary>
        public void DisplayChanged()
        {
            // Rebuilds targets at the new back buffer size and re-picks the quality and
            // anti-aliasing techniques, then refreshes the filter resolution, which otherwise
            // still holds the size set at load.
            SetUpRenderTargets();
            edgeEnhance.Parameters["ScreenResolution"].SetValue(new Vector2(ScreenManager.ScreenWidth, ScreenManager.ScreenHeight));
        }

        /// <summary>
        /// Master draw method for the deferred renderer
        /// </summary>
        public void Draw()
        {
            SetSharedEffectParameters();
            SetGBuffer();
            ClearGBuffer();

            BatchDrawSceneWithEffect();
            BatchDrawCharactersWithEffect();

            ResolveGBuffer();

            // The G-buffer is sampled only after ResolveGBuffer has moved the device off these
            // targets; XNA 3.1 returns undefined content from GetTexture while a target is still
            // bound. Order of the three textures must match the MRT slots set in SetGBuffer: 0
            // depth, 1 normal, 2 colour.
            depthMapParameter.SetValue(mainRenderTargets[0]);
            normalMapParameter.SetValue(mainRenderTargets[1]);
            colourMapParameter.SetValue(mainRenderTargets[2]);

            //Change the render states for the lights passes
            ScreenManager.GraphicsDevice.DepthStencilState = DepthStencilState.DepthRead;

            // Clears only the colour of sceneRenderTarget to zero before lights add into it; depth
            // and stencil are left as they are. The light passes must come after this clear, since
            // the point lights blend additively.
            ScreenManager.GraphicsDevice.Clear(ClearOptions.Target, Color.Transparent, 0, 0);
            // Directional light first writes the base lit image; the point lights then add on top
            // with One/One blending, so swapping the two would let the full-screen quad overwrite
            // the point light output.
            DrawDirectionalLight();
            DrawPointLights();
            // The sky is drawn after lighting so it lands directly in the lit scene rather than in
            // the G-buffer, and before the outline filter so edges also run over it.
            GameplayScreen.Instance.skySphere.Draw(GameplayScreen.Instance.skySphere.World);

            DrawEdgeEnhancement();
        }

        /// <summary>
        /// Set the shared shader params
        /// </summary>
        void SetSharedEffectParameters()
        {
            GameplayScreen.Instance.SetEnvironmentLights(directionalLightEffect);

            //Set the common camera parameters
            cameraViewProjection.SetValue(GameplayScreen.Instance.Camera.ViewProjection);
            GameplayScreen.Instance.SetSharedViewProjection(characterEffect, pointLightEffect, shadowEffect);

            directionalLightEffect.Parameters["InvertViewProjection"].SetValue(Matrix.Invert(GameplayScreen.Instance.Camera.ViewProjection));
            pointLightEffect.Parameters["CameraView"].SetValue(GameplayScreen.Instance.Camera.View);
            directionalLightEffect.Parameters["FrustumCorners"].SetValue(GameplayScreen.Instance.Camera.CollisionFrustum.Corners);
            directionalLightEffect.Parameters["FarClip"].SetValue(GameplayScreen.Instance.Camera.FarClip);
        }

        /// <summary>
        /// Sets the G buffer before drawing the scene
        /// </summary>
        void SetGBuffer()
        {
            // Binds depth, normal and colour targets together so one draw writes all three outputs
            // of the level and character effects.
            ScreenManager.GraphicsDevice.SetRenderTargets(mainRenderTargets[0], mainRenderTargets[1], mainRenderTargets[2]);
        }

        /// <summary>
        /// Clears the G buffer using the clear effect
        /// </summary>
        void ClearGBuffer()
        {
            // Turn off rasterizer and blend states
            ScreenManager.GraphicsDevice.BlendState = BlendState.Opaque;
            ScreenManager.GraphicsDevice.DepthStencilState = DepthStencilState.None;
            // Counter-clockwise faces are culled for normal scene geometry; DrawPointLights flips
            // this temporarily and restores it.
            ScreenManager.GraphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;

            // clear the G-Buffer to a default value, in this case, the background
            clearBufferEffect.CurrentTechnique = clearBufferEffect.Techniques[0];
            // The quad spans -1 to 1 on both axes, covering the whole screen in clip space, so
            // every G-buffer texel gets the default value before geometry is drawn.
            QuadRenderer.DrawScreenAligned(ScreenManager.GraphicsDevice, ref clearBufferEffect, Vector2.One * -1, Vector2.One);
        }

        /// <summary>
        /// Resolves the MRT Buffer
        /// </summary>
        void ResolveGBuffer()
        {
            ScreenManager.GraphicsDevice.SetRenderTarget(sceneRenderTarget);
            // Unbinding slots 1 and 2 ends multiple render target output; leaving them bound would
            // let the light passes keep writing into the normal and colour buffers they are
            // reading.
        }

        public void SetColourMap()
        {
            // set up the colour map for the directional pass
            colourMapParameter.SetValue(mainRenderTargets[2]);
            bloomColourMapParameter.SetValue(mainRenderTargets[2]);
        }

        public void DrawColourMap()
        {
            ScreenManager.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Opaque);
            ScreenManager.SpriteBatch.Draw(mainRenderTargets[2], Vector2.Zero, Color.White);
            ScreenManager.SpriteBatch.End();
        }

        /// <summary>
        /// Draws all the objects in the level, the stars and the characters.
        /// This is a standard forward render pass and as such no need for a technique
        /// for this.
        /// </summary>
        void DrawScene()
        {
            //Set our render states
            ScreenManager.GraphicsDevice.DepthStencilState = DepthStencilState.Default;

            //draw the level
            GameplayScreen.Instance.Camera.DrawSceneAmbient();

            // Draw all the active Robot pieces
            RobotPieceController.Draw();

            //draw the collectable star power-ups
            if (Level.Instance.PowerUps != null)
            {
                Level.Instance.DrawPowerUps();
            }

            //draw the MRT version of each character.
            for (byte i = 0; i < GameplayScreen.Instance.Characters.Length; ++i)
            {
                // if we are active, alive and not hidden, draw our attachables
                if (GameplayScreen.Instance.Characters[i].IsActive && !GameplayScreen.Instance.Characters[i].TestActionState(ActionStates.Dead) &&
                    !GameplayScreen.Instance.Characters[i].TestActionState(ActionStates.Detonate))
                    GameplayScreen.Instance.Characters[i].DrawAttachables();
            }
        }

        /// <summary>
        /// Draws all the objects in the level, the stars and the characters using the seperate render
        /// pass effect. Draws the full colour buffer data and the normal buffer data
        /// If there are objects with no lighting i.e. the confused stars then we use the emissive map
        /// for the area its on.
        /// </summary>
        void BatchDrawSceneWithEffect()
        {
            //Set our render states
            ScreenManager.GraphicsDevice.DepthStencilState = DepthStencilState.Default;

            //Set the technique for the level
            levelEffect.CurrentTechnique = levelEffect.Techniques["Phong"];

            //Draw the level
            for (int pass = 0; pass < levelEffect.CurrentTechnique.Passes.Count; pass++)
            {
                // Every draw below happens inside each pass, so a technique with several passes
                // draws the whole level that many times.
                levelEffect.CurrentTechnique.Passes[pass].Apply();

                //Draw the map
                Level.Instance.BatchDrawAmbient(ref levelEffect, GameplayScreen.Instance.Camera);

                // Draw all the active Robot pieces
                RobotPieceController.Draw(ref levelEffect);

                //draw the collectable star power-ups
                if (Level.Instance.PowerUps != null)
                {
                    //Set the diffuse map
                    EffectParameterManager.SetParameter(ref levelEffect, EffectParameterName.DiffuseMap, ref starTexture);

                    //Set no lighting
                    EffectParameterManager.SetParameter(ref levelEffect, EffectParameterName.DiffuseColor, Vector4.Zero);

                    Level.Instance.DrawPowerUps(ref levelEffect);

                    // Draw all the game rule objects
                    GameplayScreen.Instance.RuleSet.DrawObjects(ref levelEffect);

                    // Confused stars are drawn only inside the power-up branch, so they are
                    // skipped whenever the level has no power-ups.
                    for (byte i = 0; i < GameplayScreen.Instance.Characters.Length; ++i)
                    {
                        // if the player is active and alive
                        if (GameplayScreen.Instance.Characters[i].IsActive && !GameplayScreen.Instance.Characters[i].TestActionState(ActionStates.Dead) && GameplayScreen.Instance.Characters[i].IsBeingJammed())
                        {
                            GameplayScreen.Instance.Characters[i].DrawConfusedStars(ref levelEffect);
                        }
                    }
                }

                //draw the MRT version of each character.
                for (byte i = 0; i < GameplayScreen.Instance.Characters.Length; ++i)
                {
                    // if the player is active and alive
                    if (GameplayScreen.Instance.Characters[i].IsActive && !GameplayScreen.Instance.Characters[i].TestActionState(ActionStates.Dead) && !GameplayScreen.Instance.Characters[i].TestActionState(ActionStates.Detonate))
                    {
                        GameplayScreen.Instance.Characters[i].BatchDrawAttachables(ref levelEffect, false);
                    }
                }

                // Hack to get around the pass issue
                for (byte i = 0; i < GameplayScreen.Instance.Characters.Length; ++i)
                {
                    // Because it just adds a white total white quad then set it straight up again
                    if (GameplayScreen.Instance.Characters[i].IsActive && !GameplayScreen.Instance.Characters[i].TestActionState(ActionStates.Dead) && !GameplayScreen.Instance.Characters[i].TestActionState(ActionStates.Detonate))
                    {
                        // A second draw of the same attachables with the extra flag set, run only
                        // after all first draws have finished.
                        GameplayScreen.Instance.Characters[i].BatchDrawAttachables(ref levelEffect, true);
                    }
                }
            }
        }

        /// <summary>
        /// Not used any more. Culled but handy to keep around.
        /// 
        /// Draws all the characters (no attachables draw seperate).
        /// This is a standard forward render pass and as such no need for a technique
        /// for this.
        /// </summary>
        void DrawCharacters()
        {
            //draw the MRT version of each character.
            for (byte i = 0; i < GameplayScreen.Instance.Characters.Length; ++i)
            {
                // if the player is active and alive
                if (GameplayScreen.Instance.Characters[i].IsActive && !GameplayScreen.Instance.Characters[i].TestActionState(ActionStates.Dead) && !GameplayScreen.Instance.Characters[i].TestActionState(ActionStates.Detonate))
                    GameplayScreen.Instance.Characters[i].DrawAmbient();
            }
        }

        /// <summary>
        /// Draws all the characters (no attachables draw seperate) using the seperate render
        /// pass effect. Draws the full colour buffer data and the normal buffer data
        /// If there are objects with no lighting i.e. the confused stars then we use the emissive map
        /// for the area its on.
        /// </summary>
        void BatchDrawCharactersWithEffect()
        {
            //Set the technique and the maps for the technique
            characterEffect.CurrentTechnique = characterEffect.Techniques["Phong"];

            //draw the MRT version of each character.
            for (int pass = 0; pass < characterEffect.CurrentTechnique.Passes.Count; pass++)
            {
                characterEffect.CurrentTechnique.Passes[pass].Apply();

                //Bind the diffuse map
                EffectParameterManager.SetParameter(ref characterEffect, EffectParameterName.DiffuseMap, ref characterDiffuseMap);

                for (byte i = 0; i < GameplayScreen.Instance.Characters.Length; ++i)
                {
                    // if the player is active and alive
                    if (GameplayScreen.Instance.Characters[i].IsActive && !GameplayScreen.Instance.Characters[i].TestActionState(ActionStates.Dead) && !GameplayScreen.Instance.Characters[i].TestActionState(ActionStates.Detonate))
                    {
                        GameplayScreen.Instance.Characters[i].BatchDrawAmbient(ref characterEffect, false);
                    }
                }

                //Set the emissive map
                EffectParameterManager.SetParameter(ref characterEffect, EffectParameterName.DiffuseMap, ref characterEmissiveMap);

                for (byte i = 0; i < GameplayScreen.Instance.Characters.Length; ++i)
                {
                    // if the player is active and alive
                    if (GameplayScreen.Instance.Characters[i].IsActive && !GameplayScreen.Instance.Characters[i].TestActionState(ActionStates.Dead) && !GameplayScreen.Instance.Characters[i].TestActionState(ActionStates.Detonate))
                    {
                        GameplayScreen.Instance.Characters[i].BatchDrawAmbient(ref characterEffect, true);
                    }
                }
            }
        }

        /// <summary>
        /// Draw a full screen quad for the directional lighting using the G-Buffer
        /// </summary>
        void DrawDirectionalLight()
        {
            QuadRenderer.DrawFullscreen(ScreenManager.GraphicsDevice, ref directionalLightEffect);
        }

        /// <summary>
        /// Draws the ball centric point lighting using spheres
        /// </summary>
        void DrawPointLights()
        {
            //Alpha blend
            ScreenManager.GraphicsDevice.BlendState = lightBlend;

            //Set the depth buffer read only
            ScreenManager.GraphicsDevice.DepthStencilState = DepthStencilState.None;

            //Change the cull mode so we render the inside of the sphere
            ScreenManager.GraphicsDevice.RasterizerState = RasterizerState.CullClockwise;

            //Draw the point lights
            pointLightEffect.CurrentTechnique.Passes[0].Apply();

            //We want to draw the characters furthest away from the camera first and
            //move closer towards the player. 
            for (int i = GameplayScreen.Instance.Characters.Length - 1; i >= 0; i--)
            {
                // if the player is active and alive
                if (GameplayScreen.Instance.Characters[i].IsActive && !GameplayScreen.Instance.Characters[i].TestActionState(ActionStates.Dead))
                    GameplayScreen.Instance.Characters[i].Light.Draw(ScreenManager.GraphicsDevice, ref pointLightEffect, GameplayScreen.Instance.Camera);
            }

            //Reset render states
            ScreenManager.GraphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;
            // Restores the cull, depth and blend states the G-buffer passes expect at the start of
            // the next frame; depth writes stay off until the scene pass turns them on.
            ScreenManager.GraphicsDevice.DepthStencilState = DepthStencilState.DepthRead;
            ScreenManager.GraphicsDevice.BlendState = BlendState.Opaque;
        }

        /// <summary>
        /// Draw cube shadows under the characters
        /// </summary>
        void DrawDropShadows()
        {
            //Set standard alpha blending
            ScreenManager.GraphicsDevice.BlendState = BlendState.NonPremultiplied;

            //Shadow shader
            shadowEffect.CurrentTechnique.Passes[0].Apply();

            // The inverse view is recomputed on every call from the camera.
            shadowEffect.Parameters["InvertView"].SetValue(Matrix.Invert(GameplayScreen.Instance.Camera.View));

            //We want to draw the characters furthest away from the camera first and
            //move closer towards the player. 
            for (int i = GameplayScreen.Instance.Characters.Length - 1; i >= 0; i--)
            {
                // if the player is active and alive
                if (GameplayScreen.Instance.Characters[i].IsActive && !GameplayScreen.Instance.Characters[i].TestActionState(ActionStates.Dead))
                {
                    // Half of each character's scale is passed to the shadow shader.
                    shadowEffect.Parameters["scale"].SetValue(GameplayScreen.Instance.Characters[i].Scale * 0.5f);
                    // The cuboid is stretched 50 times along its local Y before the character's
                    // world transform is applied.
                    Cuboid.Draw(ScreenManager.GraphicsDevice, ref shadowEffect, Matrix.CreateScale(new Vector3(1, 50, 1)) * GameplayScreen.Instance.Characters[i].CurrentWorld);
                }
            }
        }

        /// <summary>
        /// Draw the edge enhancement using the NPR edge enhancement shader
        /// </summary>
        void DrawEdgeEnhancement()
        {
            // The final image is written into the colour G-buffer target, which is free again
            // because the lighting passes read it earlier in the frame and now draw into
            // sceneRenderTarget. The colour map parameter is repointed at the lit scene so the
            // filter samples that instead of the raw albedo.
            ScreenManager.GraphicsDevice.SetRenderTarget(mainRenderTargets[2]);

            //Set the scene render target as the texture
            colourMapParameter.SetValue(sceneRenderTarget);
            edgeEnhance.Parameters["colorMap"].SetValue(sceneRenderTarget);

            //Draw the full screen quad
            QuadRenderer.DrawFullscreen(ScreenManager.GraphicsDevice, ref edgeEnhance);
        }

    }
}
