/*
 * Draws each frame by deferred shading. The level and active characters are drawn three times with
 * different effect passes into three screen-sized targets, which the lighting code reads as depth,
 * normal and colour maps. A directional light and additive per-character point lights then light
 * the frame into a fourth scene target, the sky sphere is drawn, and an edge-enhance pass writes
 * the result back into the colour target. LoadContent must run before Draw, DisplayChanged
 * rebuilds the targets when the back buffer changes, and Unload releases them.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using AdvancedModelSystem;
using FenmeNia;
using FenmeNia.Graphics;
using FenmeNia.Entities.GameEntities;
using FenmeNia.Entities;
using ScreenSystem = FenmeNia.ScreenSystem;

namespace PlainSight
{
    /// <summary>
    /// Reads all scene data through the GameplayScreen.Instance and Level.Instance singletons and
    /// all GPU state through ScreenManager.GraphicsDevice, so both singletons must be set up before
    /// Draw or BatchDraw is called.
    /// </summary>
    public class SRTDeferredRenderer : IDeferredRenderer
    {
        #region Declarations

        /// <summary>
        /// Its "Phong" technique has one pass per G-buffer target (0, 1, 2); it also owns the
        /// CameraViewProjection parameter cached below.
        /// </summary>
        private Effect levelEffect;
        /// <summary>
        /// Drawn with the same three passes as levelEffect, once with the diffuse map and once with
        /// the emissive map per pass.
        /// </summary>
        private Effect characterEffect;
        /// <summary>
        /// Final full-screen pass; its technique is picked from the anti-aliasing flag each time
        /// the targets are rebuilt.
        /// </summary>
        private Effect edgeEnhance;
        /// <summary>
        /// Its techniques NormalClear, ColorClear and DepthClear reset the three G-buffer targets
        /// with full-screen quads.
        /// </summary>
        private Effect clearBufferEffect;
        /// <summary>
        /// Besides drawing the full-screen light, this effect holds the colorMap, normalMap,
        /// depthMap and halfPixel parameters the renderer writes.
        /// </summary>
        private Effect directionalLightEffect;
        private Effect pointLightEffect;
        private Effect shadowEffect;
        private BasicEffect basicEffect;
        /// <summary>
        /// Half a texel in texture coordinates, recomputed whenever the targets are rebuilt.
        /// </summary>
        private Vector2 halfPixel;
        /// <summary>
        /// Belongs to levelEffect and is written once per frame in SetSharedEffectParameters.
        /// </summary>
        private EffectParameter cameraViewProjection;
        /// <summary>
        /// Belongs to directionalLightEffect; Draw points it at the colour target, and
        /// DrawEdgeEnhancement repoints it at sceneRenderTarget.
        /// </summary>
        private EffectParameter colourMapParameter;
        // The bloom extract's colour map, which XNA 3.1 shared with colourMapParameter through the effect pool.
        private EffectParameter bloomColourMapParameter;
        private EffectParameter normalMapParameter;
        private EffectParameter depthMapParameter; 

        /// <summary>
        /// Lighting and the sky sphere are drawn into this target, and edge enhancement then
        /// samples it.
        /// </summary>
        private RenderTarget2D sceneRenderTarget;
        /// <summary>
        /// Draw binds index 0 as the depth map, 1 as the normal map and 2 as the colour map; index
        /// 2 also ends each frame holding the edge-enhanced image.
        /// </summary>
        private RenderTarget2D[] mainRenderTargets;
        private Texture2D characterDiffuseMap;
        private Texture2D characterEmissiveMap;
        private Texture2D starTexture;
        private Texture2D redLaser;
        private Texture2D orangeLaser;
        private Texture2D whiteLaser;
        private VertexDeclaration laserVertDeclaration;
        /// <summary>
        /// Plain additive blending: each point light's output is added to what is already in the
        /// target, e.g. 0.3 + 0.4 = 0.7 per channel, with Color-format targets saturating at 1.
        /// </summary>
        private static readonly BlendState lightBlend = new BlendState { ColorSourceBlend = Blend.One, ColorDestinationBlend = Blend.One, AlphaSourceBlend = Blend.One, AlphaDestinationBlend = Blend.One };

        #endregion
        #region Construction

        /// <summary>
        /// Nothing is usable until LoadContent has run.
        /// </summary>
        public SRTDeferredRenderer()
        {
        }

        #endregion
        #region Resource Management

        public void LoadContent(ContentManager content)
        {
            LoadTextures(content);
            // Effects must be loaded before SetUpRenderTargets, which writes halfPixel into
            // directionalLightEffect and selects techniques on it and on edgeEnhance.
            LoadEffects(content);
            SetUpRenderTargets();

            cameraViewProjection = levelEffect.Parameters["CameraViewProjection"];
            colourMapParameter = directionalLightEffect.Parameters["colorMap"];
            normalMapParameter = directionalLightEffect.Parameters["normalMap"];
            depthMapParameter = directionalLightEffect.Parameters["depthMap"];
            // ContentManager returns its cached instance for an asset name already loaded, so this
            // parameter belongs to the same BloomExtract effect as other loads through this
            // manager.
            bloomColourMapParameter = content.Load<Effect>("Effects/BloomExtract").Parameters["colorMap"];
            

            // Set once here; nothing in this class changes the ambient level afterwards.
            directionalLightEffect.Parameters["AmbientColour"].SetValue(0.1f);
            edgeEnhance.Parameters["ScreenResolution"].SetValue(new Vector2(ScreenSystem.ScreenManager.ScreenWidth, ScreenSystem.ScreenManager.ScreenHeight));
        }

        public void Unload()
        {
            // Parameters are nulled last; after this, Draw and SetColourMap need LoadContent
            // again.
            UnloadEffects();
            UnloadRTs();
            UnloadTextures();

            // Release parameters
            cameraViewProjection = null;
            colourMapParameter = null;
            bloomColourMapParameter = null;
            normalMapParameter = null;
            depthMapParameter = null;
        }

        private void SetUpRenderTargets()
        {
            // Disposes any earlier targets first, so this can run again on a display change
            // without leaking the old ones.
            UnloadRTs();

            // GBuffer RTs
            mainRenderTargets = new RenderTarget2D[3];
            // Target 0 is still bound when BatchDraw's first pass runs, so unlike targets 1 and 2
            // it does not need PreserveContents.
            mainRenderTargets[0] = new RenderTarget2D(ScreenSystem.ScreenManager.GraphicsDevice,
                ScreenSystem.ScreenManager.GraphicsDevice.PresentationParameters.BackBufferWidth,
                ScreenSystem.ScreenManager.GraphicsDevice.PresentationParameters.BackBufferHeight,
                false,  // No MIP maps
                Global.devData.gfxQuality.active ? SurfaceFormat.HalfVector4 : SurfaceFormat.Color, DepthFormat.Depth24);       // Preferred surface format

            // PreserveContents keeps the clear from ClearGBuffer, since other targets are bound in
            // between before BatchDraw draws into this one.
            mainRenderTargets[1] = new RenderTarget2D(ScreenSystem.ScreenManager.GraphicsDevice,
                ScreenSystem.ScreenManager.GraphicsDevice.PresentationParameters.BackBufferWidth,
                ScreenSystem.ScreenManager.GraphicsDevice.PresentationParameters.BackBufferHeight,
                false,  // No MIP maps
                Global.devData.gfxQuality.active ? SurfaceFormat.HalfVector4 : SurfaceFormat.Color, DepthFormat.Depth24, 0, RenderTargetUsage.PreserveContents); // Preferred surface format

            // Preserved for the same reason as target 1; the high-quality flag switches all four
            // targets to half-float HalfVector4 instead of 8-bit Color.
            mainRenderTargets[2] = new RenderTarget2D(ScreenSystem.ScreenManager.GraphicsDevice,
                ScreenSystem.ScreenManager.GraphicsDevice.PresentationParameters.BackBufferWidth,
                ScreenSystem.ScreenManager.GraphicsDevice.PresentationParameters.BackBufferHeight,
                false,  // No MIP maps
                Global.devData.gfxQuality.active ? SurfaceFormat.HalfVector4 : SurfaceFormat.Color, DepthFormat.Depth24, 0, RenderTargetUsage.PreserveContents);       // Preferred surface format
            
            // Intermediate render targets for post process effects
            sceneRenderTarget = new RenderTarget2D(ScreenSystem.ScreenManager.GraphicsDevice,
                ScreenSystem.ScreenManager.GraphicsDevice.PresentationParameters.BackBufferWidth,
                ScreenSystem.ScreenManager.GraphicsDevice.PresentationParameters.BackBufferHeight,
                false,  // No MIP maps
                Global.devData.gfxQuality.active ? SurfaceFormat.HalfVector4 : SurfaceFormat.Color, DepthFormat.Depth24); // Preferred surface format

            // calculate half-pixel for effect files
            halfPixel.X = 0.5f / ScreenSystem.ScreenManager.GraphicsDevice.PresentationParameters.BackBufferWidth;
            // At 1280×720 this gives (0.5/1280, 0.5/720) = (0.000390625, about 0.000694).
            halfPixel.Y = 0.5f / ScreenSystem.ScreenManager.GraphicsDevice.PresentationParameters.BackBufferHeight;
            directionalLightEffect.Parameters["halfPixel"].SetValue(halfPixel);

            // Update effect file techniques
            if (Global.devData.antiAliasing.active)
                edgeEnhance.CurrentTechnique = edgeEnhance.Techniques["AntiAliasEdgeEnhance"];
            else edgeEnhance.CurrentTechnique = edgeEnhance.Techniques["EdgeEnhance"];
            // Test high quality dir light
            if (Global.devData.gfxQuality.active)
                directionalLightEffect.CurrentTechnique = directionalLightEffect.Techniques["HighQuality"];
            else directionalLightEffect.CurrentTechnique = directionalLightEffect.Techniques["LowQuality"];
        }

        /// <summary>
        /// Null-safe and repeatable; the loop bound of 3 matches the array built in
        /// SetUpRenderTargets.
        /// </summary>
        private void UnloadRTs()
        {
            // Release render targets and set to null
            if (mainRenderTargets != null)
            {
                for (int c = 0; c < 3; c++)
                {
                    if (mainRenderTargets[c] != null)
                    {
                        mainRenderTargets[c].Dispose();
                        mainRenderTargets[c] = null;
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
        /// The lighting and clear effects are loaded after the BasicEffect, which is created
        /// directly on the graphics device rather than through content.
        /// </summary>
        private void LoadEffects(ContentManager content)
        {
            levelEffect = content.Load<Effect>("Effects/SRT_Level_Effect");
            characterEffect = content.Load<Effect>("Effects/SRT_Character_Effect");
            edgeEnhance = content.Load<Effect>("Effects/MRT_EdgeEnhance_PP");

            // Debug stuff
            basicEffect = new BasicEffect(ScreenSystem.ScreenManager.GraphicsDevice);
            // Opaque, vertex-coloured and lit with 75% grey ambient.
            basicEffect.Alpha = 1.0f;
            basicEffect.AmbientLightColor = new Vector3(0.75f, 0.75f, 0.75f);
            basicEffect.VertexColorEnabled = true;
            basicEffect.LightingEnabled = true;

            clearBufferEffect = content.Load<Effect>("Effects/SRT_Clear_Effect");
            directionalLightEffect = content.Load<Effect>("Effects/MRT_DirectionalLight_PP");
            pointLightEffect = content.Load<Effect>("Effects/MRT_PointLight_PP");
            shadowEffect = content.Load<Effect>("Effects/MRT_Shadows_PP");
        }

        /// <summary>
        /// Each effect is disposed only if it was created, so this is harmless before LoadContent.
        /// </summary>
        private void UnloadEffects()
        {
            // Release effects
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

        private void LoadTextures(ContentManager content)
        {
            characterDiffuseMap = content.Load<Texture2D>("Textures/robot_white");
            characterEmissiveMap = content.Load<Texture2D>("Textures/light");
            starTexture = content.Load<Texture2D>("Textures/star");
            redLaser = content.Load<Texture2D>("Textures/laser_red");
            orangeLaser = content.Load<Texture2D>("Textures/laser_orange");
            whiteLaser = content.Load<Texture2D>("Textures/laser_white");

            // Copies the element layout of VertexPositionColorTexture into a declaration owned by
            // this renderer.
            laserVertDeclaration = new VertexDeclaration(VertexPositionColorTexture.VertexDeclaration.GetVertexElements());
        }

        private void UnloadTextures()
        {
            if (characterDiffuseMap != null) characterDiffuseMap.Dispose();
            if (characterEmissiveMap != null) characterEmissiveMap.Dispose();
            if (starTexture != null) starTexture.Dispose();
            if (redLaser != null) redLaser.Dispose();
            if (orangeLaser != null) orangeLaser.Dispose();
            if (whiteLaser != null) whiteLaser.Dispose();
        }

        #endregion

        /// <summary>
        /// Rebuilding also recomputes halfPixel and reselects the quality and anti-aliasing
        /// techniques, so flag changes take effect here too.
        /// </summary>
        public void DisplayChanged()
        {
            SetUpRenderTargets();
            // Uses ScreenManager's screen size, while the targets take the back buffer size.
            edgeEnhance.Parameters["ScreenResolution"].SetValue(new Vector2(ScreenSystem.ScreenManager.ScreenWidth, ScreenSystem.ScreenManager.ScreenHeight));
        }

        /// <summary>
        /// Order matters: the G-buffer is cleared and filled, then sceneRenderTarget is bound, the
        /// three maps are handed to the lighting effect, and lights, sky and edge enhancement
        /// follow. The frame ends with mainRenderTargets[2] bound and holding the edge-enhanced
        /// image.
        /// </summary>
        public void Draw()
        {
            // It's OK to use: directionalLightEffect effect parameters here, but not to use the effect
            SetSharedEffectParameters();

            // First draw color and normal maps with depth state on then resolve
            ClearGBuffer();
            // ClearGBuffer leaves target 0 bound, so BatchDraw's first pass lands there.
            BatchDraw();
            ResolveGBuffer();

            // Send color, normal, depth maps into the graphics card ...
            depthMapParameter.SetValue(mainRenderTargets[0]);
            // The targets may be sampled only now, once ResolveGBuffer has bound another target.
            normalMapParameter.SetValue(mainRenderTargets[1]);
            colourMapParameter.SetValue(mainRenderTargets[2]);

            // Depth is read but not written for the rest of the frame.
            ScreenSystem.ScreenManager.GraphicsDevice.DepthStencilState = DepthStencilState.DepthRead;
            // Starts the scene target transparent so the light passes build the lit image from
            // nothing.
            ScreenSystem.ScreenManager.GraphicsDevice.Clear(ClearOptions.Target, Color.Transparent, 0.0f, 0);

            DrawDirectionalLight();
            // Adds each character's point light on top of the directional result.
            DrawPointLights();

            GameplayScreen.Instance.skySphere.Draw(GameplayScreen.Instance.skySphere.World);
            DrawEdgeEnhancement();
        }

        /// <summary>
        /// Draws geometry three times with passes 0, 1 and 2 into targets 0, 1 and 2, relying on
        /// the caller having bound target 0 first, as ClearGBuffer does.
        /// </summary>
        public void BatchDraw()
        {
            ScreenSystem.ScreenManager.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
            BatchDrawSceneWithEffect(0);
            BatchDrawCharactersWithEffect(0);

            // Each target has its own depth buffer here, so passes 1 and 2 rebuild depth in theirs.
            ScreenSystem.ScreenManager.GraphicsDevice.SetRenderTarget(mainRenderTargets[1]);
            ScreenSystem.ScreenManager.GraphicsDevice.Clear(ClearOptions.DepthBuffer, Color.Transparent, 1.0f, 0);
            BatchDrawSceneWithEffect(1);
            BatchDrawCharactersWithEffect(1);

            ScreenSystem.ScreenManager.GraphicsDevice.SetRenderTarget(mainRenderTargets[2]);
            ScreenSystem.ScreenManager.GraphicsDevice.Clear(ClearOptions.DepthBuffer, Color.Transparent, 1.0f, 0);
            BatchDrawSceneWithEffect(2);
            BatchDrawCharactersWithEffect(2);
        }

        #region Parameter Settings

        /// <summary>
        /// Writes the camera matrices and frustum data for this frame into every effect that needs
        /// them, before any pass reads them.
        /// </summary>
        private void SetSharedEffectParameters()
        {
            GameplayScreen.Instance.SetEnvironmentLights(directionalLightEffect);
            cameraViewProjection.SetValue(GameplayScreen.Instance.Camera.ViewProjection);
            GameplayScreen.Instance.SetSharedViewProjection(characterEffect, pointLightEffect, shadowEffect);
            // The inverse of the same view-projection set on levelEffect, so both stay from one
            // camera state.
            directionalLightEffect.Parameters["InvertViewProjection"].SetValue(Matrix.Invert(GameplayScreen.Instance.Camera.ViewProjection));
            pointLightEffect.Parameters["CameraView"].SetValue(GameplayScreen.Instance.Camera.View);
            directionalLightEffect.Parameters["FrustumCorners"].SetValue(GameplayScreen.Instance.Camera.CollisionFrustum.Corners);
            directionalLightEffect.Parameters["FarClip"].SetValue(GameplayScreen.Instance.Camera.FarClip);
        }

        #endregion

        #region Rendering

        /// <summary>
        /// Full-screen quads, not device clears, reset the targets, so each can take its own clear
        /// technique; depth testing is off so the quads cover every pixel.
        /// </summary>
        private void ClearGBuffer()
        {
            //-- Settings
            ScreenSystem.ScreenManager.GraphicsDevice.BlendState = BlendState.Opaque;
            ScreenSystem.ScreenManager.GraphicsDevice.DepthStencilState = DepthStencilState.None;
            ScreenSystem.ScreenManager.GraphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;

            //-- Clearing Passes
            clearBufferEffect.CurrentTechnique = clearBufferEffect.Techniques["NormalClear"];
            // Target 0 is cleared last so it stays bound when BatchDraw starts.
            ScreenSystem.ScreenManager.GraphicsDevice.SetRenderTarget(mainRenderTargets[1]);
            QuadRenderer.DrawScreenAligned(ScreenSystem.ScreenManager.GraphicsDevice, ref clearBufferEffect, -Vector2.One, Vector2.One);

            clearBufferEffect.CurrentTechnique = clearBufferEffect.Techniques["ColorClear"];
            ScreenSystem.ScreenManager.GraphicsDevice.SetRenderTarget(mainRenderTargets[2]);
            QuadRenderer.DrawScreenAligned(ScreenSystem.ScreenManager.GraphicsDevice, ref clearBufferEffect, -Vector2.One, Vector2.One);

            clearBufferEffect.CurrentTechnique = clearBufferEffect.Techniques["DepthClear"];
            ScreenSystem.ScreenManager.GraphicsDevice.SetRenderTarget(mainRenderTargets[0]);
            QuadRenderer.DrawScreenAligned(ScreenSystem.ScreenManager.GraphicsDevice, ref clearBufferEffect, -Vector2.One, Vector2.One);
        }

        /// <summary>
        /// Only rebinds the output to sceneRenderTarget; this unbinding is what lets Draw sample
        /// the G-buffer targets next.
        /// </summary>
        private void ResolveGBuffer()
        {
            ScreenSystem.ScreenManager.GraphicsDevice.SetRenderTarget(sceneRenderTarget);
        }

        /// <summary>
        /// Points both the lighting and bloom colour maps at target 2, undoing the repointing done
        /// by DrawEdgeEnhancement.
        /// </summary>
        public void SetColourMap()
        {
            colourMapParameter.SetValue(mainRenderTargets[2]);
            bloomColourMapParameter.SetValue(mainRenderTargets[2]);
        }

        /// <summary>
        /// Copies target 2 to whatever target is currently bound, with opaque blending.
        /// </summary>
        public void DrawColourMap()
        {
            ScreenSystem.ScreenManager.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Opaque);
            ScreenSystem.ScreenManager.SpriteBatch.Draw(mainRenderTargets[2], Vector2.Zero, Color.White);
            ScreenSystem.ScreenManager.SpriteBatch.End();
        }

        /// <summary>
        /// Draws with each object's own effect rather than the G-buffer passes, using the same
        /// character filter as the batched pass.
        /// </summary>
        private void DrawScene()
        {
            ScreenSystem.ScreenManager.GraphicsDevice.DepthStencilState = DepthStencilState.Default;

            GameplayScreen.Instance.Camera.DrawSceneAmbient();

            RobotPieceController.Draw();

            // Draw Power-Ups as a batch (front to back)
            if (Level.Instance.PowerUps != null)
            {
                Level.Instance.DrawPowerUps();
            }

            // Draw Characters as a Batch (Objects drawn at the front are occluded)
            for (byte c = 0; c < GameplayScreen.Instance.Characters.Length; c++)
            {
                // Skips inactive, dead and detonating characters.
                if (GameplayScreen.Instance.Characters[c].IsActive && !GameplayScreen.Instance.Characters[c].TestActionState(ActionStates.Dead) && !GameplayScreen.Instance.Characters[c].TestActionState(ActionStates.Detonate))
                    GameplayScreen.Instance.Characters[c].DrawAttachables();
            }
        }

        /// <summary>
        /// Draws the level, robot pieces, power-ups, rule-set objects and character attachables
        /// with one levelEffect pass.
        /// </summary>
        private void BatchDrawSceneWithEffect(int passNo)
        {
            levelEffect.CurrentTechnique = levelEffect.Techniques["Phong"];
            levelEffect.CurrentTechnique.Passes[passNo].Apply();
            // Stores the pass number on the effect so the methods receiving it by ref can tell
            // which target is being filled.
            levelEffect.Tag = passNo;

            Level.Instance.BatchDrawAmbient(ref levelEffect, GameplayScreen.Instance.Camera);
            RobotPieceController.Draw(ref levelEffect);

            // Draw Power-Ups as a batch (front to back)
            if (Level.Instance.PowerUps != null)
            {
                // Power-ups get the star texture and zero specular power before they are drawn.
                EffectParameterManager.SetParameter(ref levelEffect, EffectParameterName.DiffuseTexture, ref starTexture);
                EffectParameterManager.SetParameter(ref levelEffect, EffectParameterName.SpecularPower, Vector4.Zero);
                Level.Instance.DrawPowerUps(ref levelEffect);

                // Rule-set objects and confused stars sit inside the power-up check, so a level
                // without a power-up list draws neither.
                GameplayScreen.Instance.RuleSet.DrawObjects(ref levelEffect);

                for (byte c = 0; c < GameplayScreen.Instance.Characters.Length; c++)
                {
                    // Jammed characters get stars even while detonating; only inactive and dead
                    // ones are skipped.
                    if (GameplayScreen.Instance.Characters[c].IsActive && !GameplayScreen.Instance.Characters[c].TestActionState(ActionStates.Dead) && GameplayScreen.Instance.Characters[c].IsBeingJammed())
                        GameplayScreen.Instance.Characters[c].DrawConfusedStars(ref levelEffect);
                }
            }

            for (byte c = 0; c < GameplayScreen.Instance.Characters.Length; c++)
            {
                if (GameplayScreen.Instance.Characters[c].IsActive && !GameplayScreen.Instance.Characters[c].TestActionState(ActionStates.Dead) && !GameplayScreen.Instance.Characters[c].TestActionState(ActionStates.Detonate))
                {
                    GameplayScreen.Instance.Characters[c].BatchDrawAttachables(ref levelEffect, false);
                }
            }

            // A second loop with the same filter, so every false-flag attachable is drawn before
            // any true-flag one.
            for (byte c = 0; c < GameplayScreen.Instance.Characters.Length; c++)
            {
                if (GameplayScreen.Instance.Characters[c].IsActive && !GameplayScreen.Instance.Characters[c].TestActionState(ActionStates.Dead) && !GameplayScreen.Instance.Characters[c].TestActionState(ActionStates.Detonate))
                {
                    GameplayScreen.Instance.Characters[c].BatchDrawAttachables(ref levelEffect, true);
                }
            }
        }

        private void DrawCharacters()
        {
            for (byte c = 0; c < GameplayScreen.Instance.Characters.Length; c++)
            {
                if (GameplayScreen.Instance.Characters[c].IsActive && !GameplayScreen.Instance.Characters[c].TestActionState(ActionStates.Dead) && !GameplayScreen.Instance.Characters[c].TestActionState(ActionStates.Detonate))
                    GameplayScreen.Instance.Characters[c].DrawAmbient();
            }
        }

        /// <summary>
        /// Each active, living, non-detonating character is drawn twice, so the texture is set only
        /// once per loop rather than per character.
        /// </summary>
        private void BatchDrawCharactersWithEffect(int passNo)
        {
            characterEffect.CurrentTechnique = characterEffect.Techniques["Phong"];
            characterEffect.CurrentTechnique.Passes[passNo].Apply();
            characterEffect.Tag = passNo;
                
            // Color Mapping
            EffectParameterManager.SetParameter(ref characterEffect, EffectParameterName.DiffuseTexture, ref characterDiffuseMap);

            // Draw Characters as a Batch (Objects drawn at the front are occluded)
            for (byte c = 0; c < GameplayScreen.Instance.Characters.Length; c++)
            {
                // The false flag pairs with the diffuse map set just above.
                if (GameplayScreen.Instance.Characters[c].IsActive && !GameplayScreen.Instance.Characters[c].TestActionState(ActionStates.Dead) && !GameplayScreen.Instance.Characters[c].TestActionState(ActionStates.Detonate))
                    GameplayScreen.Instance.Characters[c].BatchDrawAmbient(ref characterEffect, false);
            }

            // Swaps in the emissive map for the true-flag draws.
            EffectParameterManager.SetParameter(ref characterEffect, EffectParameterName.DiffuseTexture, ref characterEmissiveMap);
            for (byte c = 0; c < GameplayScreen.Instance.Characters.Length; c++)
            {
                if (GameplayScreen.Instance.Characters[c].IsActive && !GameplayScreen.Instance.Characters[c].TestActionState(ActionStates.Dead) && !GameplayScreen.Instance.Characters[c].TestActionState(ActionStates.Detonate))
                    GameplayScreen.Instance.Characters[c].BatchDrawAmbient(ref characterEffect, true);
            }
        }

        #endregion

        #region Post

        private void DrawDirectionalLight()
        {
            QuadRenderer.DrawFullscreen(ScreenSystem.ScreenManager.GraphicsDevice, ref directionalLightEffect);
        }

        /// <summary>
        /// Draws light volumes after the directional light into the same scene target, then
        /// restores the states Draw set before.
        /// </summary>
        private void DrawPointLights()
        {
            // RenderState
            ScreenSystem.ScreenManager.GraphicsDevice.BlendState = lightBlend;

            ScreenSystem.ScreenManager.GraphicsDevice.DepthStencilState = DepthStencilState.None;
            // Reverses the culling used elsewhere, so the faces other passes cull are the ones
            // rasterised here.
            ScreenSystem.ScreenManager.GraphicsDevice.RasterizerState = RasterizerState.CullClockwise;

            // Effect pass
            pointLightEffect.CurrentTechnique.Passes[0].Apply();
                // Runs from last to first; with additive blending the order does not change the
                // summed result.
                for (int p = GameplayScreen.Instance.Characters.Length - 1; p >= 0; p--)
                {
                    // Unlike the geometry passes, detonating characters still emit light; only
                    // inactive and dead ones are skipped.
                    if (GameplayScreen.Instance.Characters[p].IsActive && !GameplayScreen.Instance.Characters[p].TestActionState(ActionStates.Dead))
                        GameplayScreen.Instance.Characters[p].Light.Draw(ScreenSystem.ScreenManager.GraphicsDevice, ref pointLightEffect, GameplayScreen.Instance.Camera);
                }

            // Restores the states Draw relies on for the sky sphere and edge pass.
            ScreenSystem.ScreenManager.GraphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;
            ScreenSystem.ScreenManager.GraphicsDevice.DepthStencilState = DepthStencilState.DepthRead;
            ScreenSystem.ScreenManager.GraphicsDevice.BlendState = BlendState.Opaque;
        }

        /// <summary>
        /// Draws one blended shadow volume per active, living character.
        /// </summary>
        private void DrawDropShadows()
        {
            ScreenSystem.ScreenManager.GraphicsDevice.BlendState = BlendState.NonPremultiplied;

            shadowEffect.CurrentTechnique.Passes[0].Apply();
            shadowEffect.Parameters["InvertView"].SetValue(Matrix.Invert(GameplayScreen.Instance.Camera.View));

            for (int p = GameplayScreen.Instance.Characters.Length - 1; p >= 0; p--)
            {
                if (GameplayScreen.Instance.Characters[p].IsActive && !GameplayScreen.Instance.Characters[p].TestActionState(ActionStates.Dead))
                {
                    // Half the character's scale, e.g. 0.5 for a scale of 1.
                    shadowEffect.Parameters["scale"].SetValue(GameplayScreen.Instance.Characters[p].Scale * 0.5f);
                    // Stretched 50 times along local Y before the character's world transform.
                    Cuboid.Draw(ScreenSystem.ScreenManager.GraphicsDevice, ref shadowEffect, Matrix.CreateScale(new Vector3(1, 50, 1)) * GameplayScreen.Instance.Characters[p].CurrentWorld);
                }
            }
        }

        /// <summary>
        /// Reads the lit scene and writes into target 2, which can be bound here because target 2
        /// is no longer sampled.
        /// </summary>
        private void DrawEdgeEnhancement()
        {
            ScreenSystem.ScreenManager.GraphicsDevice.SetRenderTarget(mainRenderTargets[2]);
            // The lighting colour map is repointed too; SetColourMap moves it back to target 2.
            colourMapParameter.SetValue(sceneRenderTarget);
            edgeEnhance.Parameters["colorMap"].SetValue(sceneRenderTarget);
            QuadRenderer.DrawFullscreen(ScreenSystem.ScreenManager.GraphicsDevice, ref edgeEnhance);
        }

        #endregion
    }
}
