using Microsoft.Xna.Framework;
using FenmeNia.ScreenSystem;

namespace FenmeNia.Graphics.UI
{
    /// <summary>
    /// A text box that slides up from bottomLeft, stays for a set time, then slides back down.
    /// </summary>
    public class HintBox
    {
        /// <summary>
        /// States that the system is in while the hint is being displayed
        /// </summary>
        public enum AnimState
        {
            PoppingUp,
            Notifying,
            MovingAcross,
            PoppingDown,
            Unactive
        }

        //Timings
        private const float m_popUpTime = 1.0f;
        private const float m_notifyingTime = 5.0f;
        private const float m_popDownTime = 1.0f;

        //Parameters
        private AnimState m_animState;
        private Vector2 m_pos;
        private Vector2 m_bottomLeft;
        private int m_height;
        private int m_width;
        private int m_popUpHeight;
        private float m_popUpSpeed;
        private float m_notifyingTotal;
        private float m_popDownSpeed;
        private WrappedText m_text;
        private float m_elapsed;

        #region Accessors
        public AnimState GetAnimState
        {
            get { return m_animState; }
        }
        #endregion

        /// <summary>
        /// Creates a Hint box
        /// </summary>
        /// <param name="bottomLeft">The bottom left corner position of the Hintbox</param>
        /// <param name="width">The width of the Hintbox</param>
        public HintBox(Vector2 bottomLeft, int width)
        {
            m_bottomLeft = bottomLeft;
            m_pos = bottomLeft;
            m_width = width;
        }
        /// <summary>
        /// Updates the hintbox
        /// </summary>
        /// <param name="elapsedTime">Elapsed game time</param>
        public void Update(float elapsedTime)
        {
            // Unactive does nothing. Update and Draw fail until BeginPopUp has created the text.
            switch (m_animState)
            {
                case AnimState.PoppingUp:
                    PoppingUp(elapsedTime);
                    break;
                case AnimState.Notifying:
                    Notifying(elapsedTime);
                    break;
                case AnimState.PoppingDown:
                    PoppingDown(elapsedTime);
                    break;
            }
            m_text.Position = m_pos;
        }
        /// <summary>
        /// Moves the HintBox down until it is hidden again
        /// </summary>
        /// <param name="elapsedTime">Elapsed game time</param>
        private void PoppingDown(float elapsedTime)
        {
            if (m_pos.Y < m_bottomLeft.Y)
            {
                // Position may overshoot in one frame. The next call clamps it to bottomLeft.
                m_pos.Y += m_popDownSpeed * elapsedTime;
            }
            else
            {
                m_pos.Y = m_bottomLeft.Y;
                m_animState = AnimState.Unactive;
            }
        }
        /// <summary>
        /// State for how long the HintBox should be displayed
        /// </summary>
        /// <param name="elapsedTime">Elapsed game time</param>
        private void Notifying(float elapsedTime)
        {
            // Accumulates time until it passes 5 seconds. The state switch lands on the frame
            // after that.
            if (m_notifyingTotal < m_notifyingTime)
            {
                m_notifyingTotal += elapsedTime;
            }
            else
            {
                m_animState = AnimState.PoppingDown;
                m_notifyingTotal = 0;
            }
        }
        /// <summary>
        /// Begins the PopUp
        /// </summary>
        /// <param name="message">
        /// The message to be displayed during the pop up
        /// </param>
        public void BeginPopUp(string message)
        {
            Clear();//Reset all parameters
            m_animState = AnimState.PoppingUp;
            m_text = new WrappedText(ScreenManager.TextFont, message, m_pos, m_width, true, WrappedText.Alignment.Centre);
            m_height = m_text.GetHeight();
            // Screen Y grows downward, so the top target sits one text height above the bottom.
            m_popUpHeight = (int)m_bottomLeft.Y - m_height;
            // The speed is height over time. For example, 60 pixels over 1 second gives 60 pixels
            // per second.
            m_popUpSpeed = m_height / m_popUpTime;
            m_popDownSpeed = m_height / m_popDownTime;
        }
        /// <summary>
        /// Clears all derived and temporay variables
        /// </summary>
        private void Clear()
        {
            m_text = null;
            m_height = 0;
            m_popUpHeight = 0;
            m_popUpSpeed = 0.0f;
            m_pos = m_bottomLeft;
        }
        public void ForcePopDown()
        {

        }
        /// <summary>
        /// Method for popping up
        /// </summary>
        /// <param name="elapsedTime">Elapsed game time</param>
        private void PoppingUp(float elapsedTime)
        {
            if (m_pos.Y > m_popUpHeight)
            {
                m_pos.Y -= m_popUpSpeed * elapsedTime;
            }
            else
            {
                m_pos.Y = m_popUpHeight;
                m_animState = AnimState.Notifying;
            }
        }
        /// <summary>
        /// Draws the hint message
        /// </summary>
        internal void Draw()
        {
            m_text.Draw();
        }
    }
}
