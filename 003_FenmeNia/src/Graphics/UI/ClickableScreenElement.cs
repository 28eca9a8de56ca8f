using System;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using FenmeNia.ScreenSystem;

namespace FenmeNia.Graphics.UI
{
    /// <summary>
    /// A textured button that raises m_triggerFired on a left-click release inside its region, or
    /// on menu-select while highlighted.
    /// </summary>
    public class ClickableScreenElement : UIObject
    {
        #region Fields
        private Texture2D m_highlightTexture; //if not null, show a highlight when the mouse hovers it
        private Texture2D m_texture; //texture to use for the clickable
        private bool m_selected;
        public bool m_grayedOut;
        public bool m_triggered; //updated each frame when HandleInput is called
        public bool m_drawHitbox;
        #endregion

        #region Event handlers
        public event EventHandler m_triggerFired;//fired when the button is triggered
        #endregion

        #region Constructor
        public ClickableScreenElement(Vector2 position, int width, int height)
            : base(new Rectangle((int)position.X, (int)position.Y, width, height))
        {
            m_drawHitbox = false; //don't draw hitboxes by default
            m_selected = false;//not selected by default
            m_grayedOut = false; //dont gray out by default
        } 
        #endregion

        #region Properties
        public bool Selected  //whether the button is selected (for controller input)
        {
            get { return m_selected; }
            set { m_selected = value; }
        }
        #endregion

        #region Methods
        public void SetTextures(Texture2D texture, Texture2D highlight)
        {
            m_texture = texture;
            m_highlightTexture = highlight;
        }
        #endregion

        #region IScreenElement methods
        public override void Draw()
        {
            Draw(1.0f, 1.0f);
        }

        public void Draw(float screenResRatioX, float screenResRatioY)
        {
            // Nothing is drawn without a highlight texture, though the hitbox can still be drawn.
            if (m_highlightTexture != null)
            {
                if (IsMouseWithinRegion(region) && !m_grayedOut)
                {
                    //the mouse is highlighting it: draw using highlight
                    ScreenManager.SpriteBatch.Draw(m_highlightTexture, new Rectangle((int)region.X, (int)region.Y,
                        (int)(m_highlightTexture.Width * 0.5f * screenResRatioX), (int)(m_highlightTexture.Height * 0.5f * screenResRatioY)), Color.White);
                }
                else
                {
                    Color tempColor = Color.Black;
                    if (Selected)
                    {
                        tempColor.A = 20;
                        ScreenManager.SpriteBatch.Draw(m_highlightTexture, new Rectangle((int)region.X, (int)region.Y,
                            (int)(m_texture.Width * 0.5f * screenResRatioX), (int)(m_highlightTexture.Height * 0.5f * screenResRatioY)), Color.White);
                    }
                    else
                    {
                        tempColor.A = 20;
                        ScreenManager.SpriteBatch.Draw(m_texture, new Rectangle((int)region.X, (int)region.Y,
                            (int)(m_texture.Width * 0.5f * screenResRatioX), (int)(m_highlightTexture.Height * 0.5f * screenResRatioY)), Color.White);
                        ScreenManager.SpriteBatch.Draw(m_texture, new Rectangle((int)region.X, (int)region.Y,
                            (int)(m_texture.Width * 0.5f * screenResRatioX), (int)(m_texture.Height * 0.5f * screenResRatioY)), tempColor);
                        if (m_grayedOut)
                        {
                            tempColor = Color.Black;
                            // A mostly opaque black overlay darkens a grayed-out button.
                            tempColor.A = 200;
                            ScreenManager.SpriteBatch.Draw(m_texture, new Rectangle((int)region.X, (int)region.Y,
                                (int)(m_texture.Width * 0.5f * screenResRatioX), (int)(m_texture.Height * 0.5f * screenResRatioY)), tempColor);
                        }
                    }
                }
            }
            if (m_drawHitbox)
            {
                ScreenManager.DrawRectangle(region, new Color(0,80,0,180));
            }
        }
        /// <summary>
        /// Action to preform when the user clicks with the left mouse button
        /// </summary>
        public override void OnLeftPressed()
        {
            
        }
        /// <summary>
        /// Action to preform when the user clicks with the right mouse button
        /// </summary>
        public override void OnRightPressed()
        {
            
        }
        /// <summary>
        /// Handles mouse input, firing a trigger if the mouse clicks within the button's region.
        /// Also supports controller input like X-box controllers
        /// </summary>
        public override void HandleInput()
        {
            // The flag is cleared each frame, so it stays true for a single frame only.
            m_triggered = false;
            if (m_grayedOut) return; //if grayed out, do nothing else
            if (FenmeNia.IO.InputState.isInputAllowed && Input.MouseLeft.TestSingleRelease())
            {
                if (IsMouseWithinRegion(region))
                {
                    // A mouse trigger also selects the element, even if no handler is attached.
                    if (m_triggerFired != null)
                        m_triggerFired(this, null);
                    m_selected = true;
                    m_triggered = true;
                }
            }
            else
            {
                if (isHighlighted)
                {
                    // A menu-select press triggers only when a handler is attached and the repeat
                    // check allows it.
                    if (FenmeNia.IO.InputState.MenuSelect(0) && CheckRepeatAction() && m_triggerFired != null)
                    {
                        m_triggerFired(this, null);
                        m_triggered = true;
                    }
                }
            }
        } 
        #endregion
    }
}
