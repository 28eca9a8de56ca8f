using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using FenmeNia.ScreenSystem;

namespace FenmeNia.Graphics.Bloom
{
    /// <summary>
    /// Component for implementing a postprocessing bloom effect.
    /// </summary>
    public class BloomComponent
    {
        #region IntermediateBuffer enum

        
        /// <summary>
        /// Identifies the various intermediate rendertargets used while post-processing.
        /// </summary>
        public enum IntermediateBuffer
        {
            PreBloom,
            BlurredHorizontally,
            BlurredBothWays,
            FinalResult,
        };


        #endregion
        #region Visuals

        FenmeNia.ScreenSystem.GameScreen screen;

        // Optional settings controlling the bloom effect.
        BloomSettings settings = BloomSettings.PresetSettings[0];


        // Which intermediate render target should we show as the final output?
        // This is useful when debugging, as you can see the intermediate results
        // of the postprocessing effect: what elements are being extracted, how
        // strong is the horizontal blur, etc.
        IntermediateBuffer showBuffer = IntermediateBuffer.FinalResult;


        // Effect objects for the postprocessing.
        Effect bloomExtractEffect;
        Effect bloomCombineEffect;
        Effect gaussianBlurEffect;


        // Parameters for the gaussian blur effect.
        EffectParameter weightsParameter;
        EffectParameter offsetsParameter;
        int sampleCount;
        float[] sampleWeights;
        Vector2[] sampleOffsets;


        // Two intermediate rendertargets.
        RenderTarget2D renderTarget1;
        RenderTarget2D renderTarget2;


        #endregion

        public bool isDrawable;

        #region Constructor and Stuff

        /// <summary>
        /// Constructs a new bloom postprocessing component.
        /// </summary>
        public BloomComponent(FenmeNia.ScreenSystem.GameScreen screen)
        {
            this.screen = screen;
            LoadContent();

            // The constructor loads content with the first preset, then swaps in preset 1; the
            // combine-effect intensities and saturations set inside LoadContent therefore come
            // from preset 0, while the blur width read later in ComputeGaussian comes from preset
            // 1.
            Settings = BloomSettings.PresetSettings[1];
        }


        /// <summary>
        /// Load graphics content.
        /// </summary>
        public void LoadContent()
        {
            // Load the bloom postprocessing effect.
            bloomExtractEffect = screen.ContentManager.Load<Effect>("Effects/BloomExtract");
            bloomCombineEffect = screen.ContentManager.Load<Effect>("Effects/BloomCombine");
            gaussianBlurEffect = screen.ContentManager.Load<Effect>("Effects/GaussianBlur");


            // Look up the resolution and format of our main backbuffer.
            PresentationParameters pp = ScreenManager.GraphicsDevice.PresentationParameters;

            int width = ScreenManager.ScreenWidth;
            int height = ScreenManager.ScreenHeight;

            // Half-precision floating-point targets keep brightness values above 1 through the
            // blur when the quality flag is on; otherwise 8-bit colour is used and bright values
            // clamp.
            SurfaceFormat format = Global.devData.gfxQuality.active ? SurfaceFormat.HalfVector4 : SurfaceFormat.Color;

            // Perform some setup specific to our blur implementation.
            weightsParameter = gaussianBlurEffect.Parameters["SampleWeights"];
            offsetsParameter = gaussianBlurEffect.Parameters["SampleOffsets"];


            // Look up how many samples our gaussian blur effect supports.
            sampleCount = weightsParameter.Elements.Count;

            // Create temporary arrays for computing our blur filter.
            sampleWeights = new float[sampleCount];
            sampleOffsets = new Vector2[sampleCount];


            // Look up the bloom shader parameters.
            bloomCombineEffect.Parameters["BloomIntensity"].SetValue(Settings.BloomIntensity);
            bloomCombineEffect.Parameters["BaseIntensity"].SetValue(Settings.BaseIntensity);
            bloomCombineEffect.Parameters["BloomSaturation"].SetValue(Settings.BloomSaturation);
            bloomCombineEffect.Parameters["BaseSaturation"].SetValue(Settings.BaseSaturation);

           
            // Create two rendertargets for the bloom processing. These are half the size of the backbuffer, in order to minimize
            // fillrate costs. Reducing the resolution in this way doesn't hurt quality, because we are going to be blurring the
            // bloom images in any case.
            width /= 2;
            // Integer division, so an odd backbuffer size rounds down, e.g. 1281x721 gives 640x360
            // targets.
            height /= 2;


            renderTarget1 = new RenderTarget2D(ScreenManager.GraphicsDevice, width, height, false, format,
                                                    DepthFormat.None, pp.MultiSampleCount, RenderTargetUsage.DiscardContents);
            renderTarget2 = new RenderTarget2D(ScreenManager.GraphicsDevice, width, height, false, format,
                                                    DepthFormat.None, pp.MultiSampleCount, RenderTargetUsage.DiscardContents);
            // Draw does nothing until this flag is set, so a component whose content failed to
            // load never touches the null targets.
            isDrawable = true;
        }

        /// <summary>
        /// Unload graphics content.
        /// </summary>
        public void UnloadContent()
        {            
            renderTarget1.Dispose();
            renderTarget2.Dispose();

            bloomCombineEffect.Dispose();
            bloomExtractEffect.Dispose();
            gaussianBlurEffect.Dispose();

            // Initialize on a value-type array leaves the contents unchanged; the arrays keep
            // their last filter values after unloading.
            sampleOffsets.Initialize();
            sampleWeights.Initialize();
        }
        #endregion

        public BloomSettings Settings
        {
            get { return settings; }
            set { settings = value; }
        }


        public IntermediateBuffer ShowBuffer
        {
            get { return showBuffer; }
            set { showBuffer = value; }
        }


        public void Draw()
        {
            #region Bloom Apply Routine
            if (!isDrawable)
            {
                return;
            }
            // Pass 1: draw the scene into rendertarget 1, using a
            // shader that extracts only the brightest parts of the image.
            ScreenManager.GraphicsDevice.SetRenderTarget(renderTarget1);

            // This pass reads the scene through the quad renderer rather than a sprite batch
            // texture, so it always runs the extract effect whatever ShowBuffer is.
            QuadRenderer.DrawFullscreen(ScreenManager.GraphicsDevice, ref bloomExtractEffect);
           

            // Pass 2: draw from rendertarget 1 into rendertarget 2,
            // using a shader to apply a horizontal gaussian blur filter.
            SetBlurEffectParameters(1.0f / renderTarget1.Width, 0);

            ScreenManager.GraphicsDevice.SetRenderTarget(renderTarget2);

            DrawFullscreenQuad(renderTarget1, renderTarget2,
                                gaussianBlurEffect,
                                IntermediateBuffer.BlurredHorizontally);

            // Pass 3: draw from rendertarget 2 back into rendertarget 1,
            // using a shader to apply a vertical gaussian blur filter.
            SetBlurEffectParameters(0, 1.0f / renderTarget1.Height);

            ScreenManager.GraphicsDevice.SetRenderTarget(renderTarget1);

            DrawFullscreenQuad(renderTarget2, renderTarget1,
                                gaussianBlurEffect,
                                IntermediateBuffer.BlurredBothWays);

            // Pass 4: draw the final image to the back buffer.
            ScreenManager.GraphicsDevice.SetRenderTarget(null);

            Viewport viewport = ScreenManager.GraphicsDevice.Viewport;
            // The last pass draws at the viewport size, so the half-size blurred image is
            // stretched back to full screen.
            DrawFullscreenQuad(renderTarget1, viewport.Width, viewport.Height,
                               bloomCombineEffect, IntermediateBuffer.FinalResult);
            #endregion
        }

        /// <summary>
        /// Helper for drawing a texture into a rendertarget, using
        /// a custom shader to apply postprocessing effects.
        /// </summary>
        void DrawFullscreenQuad(Texture2D texture, RenderTarget2D renderTarget,
                                Effect effect, IntermediateBuffer currentBuffer)
        {
            DrawFullscreenQuad(texture, renderTarget.Width, renderTarget.Height, effect, currentBuffer);
        }


        /// <summary>
        /// Helper for drawing a texture into the current rendertarget,
        /// using a custom shader to apply postprocessing effects.
        /// </summary>
        void DrawFullscreenQuad(Texture2D texture, int width, int height, Effect effect,
                                         IntermediateBuffer currentBuffer)
        {
            SpriteBatch spriteBatch = ScreenManager.SpriteBatch;
            // No blending, so each pass fully overwrites its target instead of accumulating over
            // the last frame.
            // Stages later than ShowBuffer are drawn without their effect, which copies the
            // previous stage's image straight through so intermediate results can be inspected.
            spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, null, null, null, showBuffer >= currentBuffer ? effect : null);

            // Draw the quad.
            spriteBatch.Draw(texture, new Rectangle(0, 0, width, height), Color.White);

            spriteBatch.End();
        }


        /// <summary>
        /// Computes sample weightings and texture coordinate offsets
        /// for one pass of a separable gaussian blur filter.
        /// </summary>
        void SetBlurEffectParameters(float dx, float dy)
        {
            // The first sample always has a zero offset.
            sampleWeights[0] = ComputeGaussian(0);
            sampleOffsets[0].X = 0;
            sampleOffsets[0].Y = 0;


            // Maintain a sum of all the weighting values.
            float totalWeights = sampleWeights[0];


            // Add pairs of additional sample taps, positioned
            // along a line in both directions from the center.
            for (int i = 0; i < sampleCount / 2; i++)
            {
                // Store weights for the positive and negative taps.
                float weight = ComputeGaussian(i + 1);

                sampleWeights[i * 2 + 1] = weight;
                sampleWeights[i * 2 + 2] = weight;

                totalWeights += weight * 2;


                // To get the maximum amount of blurring from a limited number of
                // pixel shader samples, we take advantage of the bilinear filtering
                // hardware inside the texture fetch unit. If we position our texture
                // coordinates exactly halfway between two texels, the filtering unit
                // will average them for us, giving two samples for the price of one.
                // This allows us to step in units of two texels per sample, rather
                // than just one at a time. The 1.5 offset kicks things off by
                // positioning us nicely in between two texels.
                float sampleOffset = i * 2 + 1.5f;


                Vector2 delta = new Vector2(dx, dy) * sampleOffset;


                // Store texture coordinate offsets for the positive and negative taps.
                sampleOffsets[i * 2 + 1] = delta;
                sampleOffsets[i * 2 + 2] = -delta;
            }


            // Normalize the list of sample weightings, so they will always sum to one.
            for (int i = 0; i < sampleWeights.Length; i++)
            {
                // Without this, brightness would scale with the blur amount; e.g. weights 0.4,
                // 0.2, 0.2 summing 0.8 become 0.5, 0.25, 0.25.
                sampleWeights[i] /= totalWeights;
            }


            // Tell the effect about our new filter settings.
            weightsParameter.SetValue(sampleWeights);
            offsetsParameter.SetValue(sampleOffsets);
        }


        /// <summary>
        /// Evaluates a single point on the gaussian falloff curve.
        /// Used for setting up the blur filter weightings.
        /// </summary>
        float ComputeGaussian(float n)
        {
            float blurAmount = Settings.BlurAmount;

            // The square root takes blurAmount rather than its square, so this is not a unit-area
            // curve; the normalisation above makes the scale irrelevant, and only the exponent
            // shapes the falloff. A blurAmount of zero would divide by zero.
            return (float)(1.0 / Math.Sqrt(2 * Math.PI * blurAmount) *
                                 Math.Exp(-(n * n) / (2 * blurAmount * blurAmount)));
        }
    }
}
