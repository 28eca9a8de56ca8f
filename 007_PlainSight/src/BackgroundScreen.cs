/*
 * Draws and animates the menu backdrop and plays the menu music. Each Update runs
 * AdjustGradientColours, which blends two full-screen gradients through a five-colour cycle and
 * moves the fade values of the robot images and beams up or down according to the fadeLeft,
 * fadeRight, fadeCentre and beams flags; Draw2D then layers the textures using those values.
 * LoadContent must run before Draw2D because it loads the textures and computes every draw offset,
 * and it also sets startPos and mainMenuOffset relative to the logo. The screen ignores input and
 * the back action.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Content;
using FenmeNia;
using FenmeNia.ScreenSystem;
using FenmeNia.Graphics.UI;
using FenmeNia.IO;

namespace PlainSight
{
    /// <summary>
    /// Draws the animated background behind the menus
    /// </summary>
    class BackgroundScreen : BaseListMenuScreen
    {
        /// <summary>
        /// The cycle's colours as RGB in the 0 to 1 range; targets are picked with index and (index
        /// + 1) % 5, so that modulus must match the array's length of five.
        /// </summary>
        private Vector3[] colours = new Vector3[]
        {
            new Vector3(0, 146.0f / 255.0f, 226.0f / 255.0f), // blue
            new Vector3(141.0f / 255.0f, 212.0f / 255.0f, 0), // green
            new Vector3(221.0f / 255.0f, 195.0f / 255.0f, 0), // yellow
            new Vector3(223.0f / 255.0f, 0, 68.0f / 255.0f), // red
            new Vector3(43.0f / 255.0f, 88.0f / 255.0f, 169.0f / 255.0f) // indigo
        };

        Texture2D background;
        Texture2D gradientLeft;
        Texture2D gradientRight;
        Texture2D logoImage;
        Texture2D beamsImage;
        Texture2D leftRobot, leftRobotLight, centreRobot, centreRobotLight, rightRobot, rightRobotLight;

        Vector4 rightGradientColour, leftGradientColour;
        Vector4 rightRobotColour, leftRobotColour;
        /// <summary>
        /// leftAlpha and rightAlpha are the alpha of the left and right robot light overlays,
        /// centreAlpha is the alpha of both gradients and of the centre light, and robotAlpha
        /// covers the three robot outline images.
        /// </summary>
        float leftAlpha, rightAlpha, centreAlpha;
        float robotAlpha, beamsAlpha;

        Vector2 backgroundOffset, leftGradientOffset, rightGradientOffset, logoOffset;

        /// <summary>
        /// frameCounter runs from 0 to 999 within one colour step, index is the colour the left
        /// gradient is heading toward, and fraction is this frame's blend amount.
        /// </summary>
        int frameCounter;
        int index;
        float fraction;

        SoundEffect menuMusic;
        /// <summary>
        /// Created by Update the first time music is on and then reused; null means no instance has
        /// been made yet.
        /// </summary>
        SoundEffectInstance m_musicInstance;

        /// <summary>
        /// Initializes the background screen
        /// </summary>
        public BackgroundScreen()
            : base(false)
        {
            robotAlpha = leftAlpha = rightAlpha = centreAlpha = 0;
            index = 0;

            // The background begins as being black so that scene fades in and robots fade in as the gradient goes to full width.
            leftGradientColour = new Vector4(colours[index], 0);
            // Alpha 0 hides both gradients at first; the left starts at colour 0 and the right at
            // colour 1, and index moves to 1 so the first step blends them toward colours 1 and 2.
            rightGradientColour = new Vector4(colours[index + 1], 0);
            index++;

            frameCounter = 0;
            fadeCentre = false;
        }

        /// <summary>
        /// Loads the content for the base menu screen
        /// </summary>
        public override void LoadContent()
        {
            base.LoadContent();
            background = ContentManager.Load<Texture2D>(@"Content/Textures/UI/" + ScreenManager.UIResolution + @"/bg/ui_bg");
            gradientLeft = ContentManager.Load<Texture2D>(@"Content/Textures/UI/" + ScreenManager.UIResolution + @"/bg/gradient_left");
            gradientRight = ContentManager.Load<Texture2D>(@"Content/Textures/UI/" + ScreenManager.UIResolution + @"/bg/gradient_right");
            logoImage = ContentManager.Load<Texture2D>(@"Content/Textures/UI/highres/bg/logo");
            beamsImage = ContentManager.Load<Texture2D>(@"Content/Textures/UI/highres/bg/beams");
            leftRobot = ContentManager.Load<Texture2D>(@"Content/Textures/UI/" + ScreenManager.UIResolution + @"/bg/robot_left");
            leftRobotLight = ContentManager.Load<Texture2D>(@"Content/Textures/UI/" + ScreenManager.UIResolution + @"/bg/robot_light_left");
            rightRobot = ContentManager.Load<Texture2D>(@"Content/Textures/UI/" + ScreenManager.UIResolution + @"/bg/robot_right");
            rightRobotLight = ContentManager.Load<Texture2D>(@"Content/Textures/UI/" + ScreenManager.UIResolution + @"/bg/robot_light_right");
            centreRobot = ContentManager.Load<Texture2D>(@"Content/Textures/UI/" + ScreenManager.UIResolution + @"/bg/robot_center");
            centreRobotLight = ContentManager.Load<Texture2D>(@"Content/Textures/UI/" + ScreenManager.UIResolution + @"/bg/robot_light_center");

            // Music is loaded here only when enabled; Update loads it later if music is switched
            // on afterwards.
            if (Global.devData.music.active)
            {
                menuMusic = ContentManager.Load<SoundEffect>(@"Content/Sounds/MP3/plainsight8");
            }

            // Each image is centred on the screen with integer division, but the background's left
            // edge is not placed further left than -220; a 1920-wide background on a 1280-wide
            // screen would centre at -320 and is drawn at -220 instead.
            backgroundOffset = new Vector2(MathHelper.Max(-220, (ScreenManager.ScreenWidth - background.Width) / 2), (ScreenManager.ScreenHeight - background.Height) / 2);
            leftGradientOffset = new Vector2((ScreenManager.ScreenWidth - gradientLeft.Width) / 2, (ScreenManager.ScreenHeight - gradientLeft.Height) / 2);
            rightGradientOffset = new Vector2((ScreenManager.ScreenWidth - gradientRight.Width) / 2, (ScreenManager.ScreenHeight - gradientRight.Height) / 2);
            // Centres the main menu image under the beams, plus one pixel, and places it 11 pixels
            // above the beams image's bottom edge.
            mainMenuOffset = new Point((beamsImage.Width - ScreenManager.MainMenu[2].Width) / 2 + 1, beamsImage.Height - 11);
     
            // Protect agaisnt lowres
            if (ScreenManager.UIResolution == "lowres")
            {
                // On low resolution the logo is pulled up by half its height, and startPos and
                // mainMenuOffset below take the same vertical shift.
                logoOffset = new Vector2(0, -logoImage.Height / 2);
            }
            else
            {
                logoOffset = new Vector2(0, 0);
            }
            startPos = new Vector2(79, logoImage.Height + 5);
            startPos += logoOffset;
            mainMenuOffset.Y += (int)logoOffset.Y;
        }

        /// <summary>
        /// Unloads the background screens content.
        /// </summary>
        public override void UnloadContent(Boolean hardExit)
        {
            base.UnloadContent(hardExit);
            if (background != null)
            {
                background.Dispose();
                background = null;
            }
            if (gradientLeft != null)
            {
                gradientLeft.Dispose();
            }
            if (gradientRight != null)
            {
                gradientRight.Dispose();
            }
            if (logoImage != null)
            {
                logoImage.Dispose();
            }
            if (leftRobot != null)
            {
                leftRobot.Dispose();
            }
            if (leftRobotLight != null)
            {
                leftRobotLight.Dispose();
            }
            if (rightRobot != null)
            {
                rightRobot.Dispose();
            }
            if (rightRobotLight != null)
            {
                rightRobotLight.Dispose();
            }
            if (centreRobot != null)
            {
                centreRobot.Dispose();
            }
            if (centreRobotLight != null)
            {
                centreRobotLight.Dispose();
            }
            // The instance is stopped before it is disposed, and the IsDisposed check keeps it
            // from being disposed a second time.
            if ((m_musicInstance != null) && !m_musicInstance.IsDisposed)
            {
                if (m_musicInstance.State == SoundState.Playing)
                {
                    m_musicInstance.Stop();
                }
                m_musicInstance.Dispose();
            }
            if (menuMusic != null)
            {
                menuMusic.Dispose();
            }
        }

        /// <summary>
        /// Empty so a back action on the background screen does nothing.
        /// </summary>
        public override void BackScreen()
        {
        }

        #region update

        #endregion

        #region input

        /// <summary>
        /// The background takes no input.
        /// </summary>
        public override void HandleInput()
        {
        }

        #endregion

        #region 3D draw

        /// <summary>
        /// 3D draw for the main menu
        /// </summary>
        public override void Draw3D()
        {
        }

        #endregion

        #region 2D draw

        /// <summary>
        /// 2D draw for the main menu
        /// </summary>
        public override void Draw2D()
        {
            int width = ScreenManager.ScreenWidth;
            int height = ScreenManager.ScreenHeight;

            // Fill the whole screen with black
            ScreenManager.GraphicsDevice.Clear(Color.Black);

            // Draw the gradients where the right one is drawn on top
            ScreenManager.SpriteBatch.Draw(gradientLeft, leftGradientOffset, new Color(leftGradientColour));
            ScreenManager.SpriteBatch.Draw(gradientRight, rightGradientOffset, new Color(rightGradientColour));

            // Draw the robots outline image first, masked in black by the alpha channel
            // The robot bkg's need to be drawn in the same order as they're gradient pair
            ScreenManager.SpriteBatch.Draw(leftRobot, backgroundOffset, new Color(1f, 1f, 1f, robotAlpha));
            ScreenManager.SpriteBatch.Draw(rightRobot, backgroundOffset, new Color(1f, 1f, 1f, robotAlpha));
            ScreenManager.SpriteBatch.Draw(centreRobot, backgroundOffset, new Color(1f, 1f, 1f, robotAlpha));

            // The colour for each robot outline, to replace the black
            ScreenManager.SpriteBatch.Draw(leftRobotLight, backgroundOffset, new Color(leftRobotColour));
            ScreenManager.SpriteBatch.Draw(rightRobotLight, backgroundOffset, new Color(rightRobotColour));

            // The centre robot changes from white, to pearly white and back as the gradient alpha increase/decreases
            ScreenManager.SpriteBatch.Draw(centreRobotLight, backgroundOffset, new Color(1f, 1f, 1f, centreAlpha));

            // Draw the logo if required
            if (logo)
            {
                // The beams fade with beamsAlpha beneath a fully opaque logo, both shifted by
                // logoOffset; the version text is right-aligned 10 pixels from the screen's right
                // edge.
                ScreenManager.SpriteBatch.Draw(beamsImage, logoOffset, new Color(1f, 1f, 1f, beamsAlpha));
                ScreenManager.SpriteBatch.Draw(logoImage, logoOffset, Color.White);
                ScreenManager.DrawOutlinedString(ScreenManager.ButtonFont, "version 1.2.0.0", new Vector2(ScreenManager.ScreenWidth - ScreenManager.ButtonFont.MeasureString("version 1.2.0.0").X - 10, 2), Color.White, Color.Black);
            }
        }

        #endregion

        #region Background colour handling
        public override void Update()
        {
            base.Update();
            // Colours advance once per Update call, so a colour step is counted in frames, while
            // the fades below scale with elapsed time.
            AdjustGradientColours();

            // Play the menu music only while music is enabled
            if (Global.devData.music.active)
            {
                // Each call takes at most one step: load the sound, then create the instance, then
                // start it at volume 0.35; the last branch also restarts the instance whenever it
                // has stopped, which keeps the music repeating.
                if (menuMusic == null)
                {
                    menuMusic = ContentManager.Load<SoundEffect>(@"Content/Sounds/MP3/plainsight8");
                }
                else if (m_musicInstance == null)
                {
                    m_musicInstance = menuMusic.CreateInstance();
                }
                else if (m_musicInstance.State != SoundState.Playing)
                {
                    m_musicInstance.Volume = 0.35f;
                    m_musicInstance.Play();
                }
            }
            else if ((m_musicInstance != null) && (m_musicInstance.State == SoundState.Playing))
            {
                // Switching music off only stops the instance; it is kept and played again if
                // music is switched back on.
                m_musicInstance.Stop();
            }
        }

        /// <summary>
        /// Adjusts the gradient colours
        /// </summary>
        private void AdjustGradientColours()
        {
            // The fraction is the amount that will be added to the current background colour after each frame so that
            // it has a value of 0 at the start of transition and a value of 1 at the end.
            // Hence the higher the frame counter range remaining, the lower the addition amount.
            fraction = 1.0f / (1000 - frameCounter);
            // Fading in adds 0.3 per unit of elapsed time, so a value climbs from 0 to 1 in about
            // 3.3 units; the fade-outs below run at twice that rate, except robotAlpha's.
            float fadeAmount = ScreenManager.ElapsedTime * 0.3f;
            if (fadeLeft == true)
            {
                if (leftAlpha < 1.0f)
                {
                    leftAlpha = leftAlpha + fadeAmount;
                }
                else
                {
                    // fadeRight is set only once the left light has fully faded in, so the right
                    // light follows the left.
                    fadeRight = true;
                }
            }
            else if (leftAlpha > 0)
            {
                leftAlpha = leftAlpha - fadeAmount * 2; // second/2
            }

            if (fadeRight == true)
            {
                if (rightAlpha < 1.0f)
                {
                    rightAlpha = rightAlpha + fadeAmount;
                }
            }
            else if (rightAlpha > 0)
            {
                rightAlpha = rightAlpha - fadeAmount * 2; // second/2
            }

            // The centre robot fades in quicker than the gradient
            if (fadeLeft == true && fadeRight == true && fadeCentre == true)
            {
                if (centreAlpha < 1.0f)
                {
                    centreAlpha = centreAlpha + fadeAmount;
                    robotAlpha = robotAlpha + fadeAmount / 5; // second/5
                }
            }
            else if (centreAlpha > 0)
            {
                centreAlpha = centreAlpha - fadeAmount * 2; // second/2
                robotAlpha = robotAlpha - fadeAmount / 2.5f; //second/2.5
            }

            if (beams)
            {
                if (beamsAlpha < 1.0f)
                {
                    beamsAlpha = beamsAlpha + fadeAmount;
                }
            }
            else if (beamsAlpha > 0)
            {
                beamsAlpha = beamsAlpha - fadeAmount * 2; // second/2
            }

            // Each gradient keeps the colour it reached last frame and blends it further toward
            // its target; its alpha is centreAlpha, so the gradients appear and vanish together
            // with the centre light.
            leftGradientColour = new Vector4(Vector3.Lerp(new Vector3(leftGradientColour.X, leftGradientColour.Y,
                leftGradientColour.Z), colours[index], fraction), centreAlpha);

            rightGradientColour = new Vector4(Vector3.Lerp(new Vector3(rightGradientColour.X, rightGradientColour.Y,
                rightGradientColour.Z), colours[(index + 1) % 5], fraction), centreAlpha);

            // The side robot lights take the matching gradient's colour but their own alpha.
            leftRobotColour = leftGradientColour;
            leftRobotColour.W = leftAlpha;

            rightRobotColour = rightGradientColour;
            rightRobotColour.W = rightAlpha;

            // After the 1000th frame of a step, index moves on, wrapping after the fifth colour,
            // and frameCounter is set to -1 so the increment below restarts it at 0.
            if (frameCounter == 999)
            {
                index = (index + 1) % 5;
                frameCounter = -1;
            }
            frameCounter++;
        }

        #endregion
    }
}
