/*
 * Animated HUD widgets: each UIWidget plays a queue of UIWidgetBehaviour steps in order, and each
 * step interpolates position, size and colour from start to end values over its lifetime using
 * ScreenManager.ElapsedTime. Each frame a caller runs Update to copy the active step's values into
 * the widget, IsAlive to move on to the next step once the current one ends, and Draw to render a
 * texture rectangle with centred text. BehaviorModifier holds up to three widget names in slots
 * and, while a slot is held, forces the matching widgets' active step to solid red until that step
 * ends.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using FenmeNia.ScreenSystem;

namespace PlainSight
{
    /// <summary>
    /// Widget whose look is driven by a list of behaviour steps, one active at a time; at least one
    /// step must be added before ActiveBehavior, IsAlive, Update or PassToBMod, since they index
    /// the list and an empty List throws ArgumentOutOfRangeException.
    /// </summary>
    public class UIWidget
    {
        /// <summary>
        /// Cached by Update from the active step; used as the texture's top-left corner and as the
        /// centre of the text.
        /// </summary>
        public Vector2 m_pos2D;
        private Color m_col;
        /// <summary>
        /// Width and height in pixels for the texture rectangle, not a multiplier.
        /// </summary>
        private Vector2 m_scale;
        private Texture2D m_texture;
        private string m_text;
        private string m_widgetName;

        /// <summary>
        /// When true, Draw colours the text red instead of the local player's colour.
        /// </summary>
        public bool m_collideTest;

        public UIWidgetBehaviour ActiveBehavior() { return m_behaviour[m_currentWidget]; }

        public string Text
        {
            get { return m_text; }
            set { m_text = value; }
        }

        public UIWidget()
        {
            m_behaviour = new List<UIWidgetBehaviour>();
            m_currentWidget = 0;
            m_text = "";
            m_collideTest = false;
        }

        public string Name{
            get{ return m_widgetName;}
            set{ m_widgetName = value;}
        }

        /// <summary>
        /// Advances at most one step per call and never past the last step, so once the last step
        /// ends this returns false on every later call.
        /// </summary>
        public bool IsAlive()
        {
            if (!m_behaviour[m_currentWidget].IsAlive && m_currentWidget<m_behaviour.Count-1)
            {
                m_currentWidget++;

                // A relative step is re-anchored when it becomes active: e.g. previous step at
                // (400,300) with relative move (0,-50) gives a move from (400,300) to (400,250).
                if (!m_behaviour[m_currentWidget].IsAbsPos())
                {
                    Vector2 start = new Vector2();
                    Vector2 end = new Vector2();
                    m_behaviour[m_currentWidget-1].GetStartEndPos(ref start, ref end);
                    // Chains from the previous step's last interpolated position.
                    end = m_behaviour[m_currentWidget-1].GetPosition();

                    Vector2 NewPos = end + m_behaviour[m_currentWidget].GetRelMove();
                    m_behaviour[m_currentWidget].SetPos(end,NewPos);
                }
            }

            return m_behaviour[m_currentWidget].IsAlive;
        }

        public void SetTexture(Texture2D texture)
        {
            m_texture = texture;
        }

        public void AddBehaviour(UIWidgetBehaviour behavior)
        {
            m_behaviour.Add(behavior);
        }

        /// <summary>
        /// Reports the flag of the active step only, so its value can change whenever IsAlive
        /// advances.
        /// </summary>
        public bool PassToBMod()
        {
            return m_behaviour[m_currentWidget].PassToBMod;
        }

        /// <summary>
        /// Draw uses the cached values set here, so Update must run before Draw each frame for the
        /// widget to show the step's progress.
        /// </summary>
        public void Update()
        {
            m_behaviour[m_currentWidget].Update();
            m_pos2D = m_behaviour[m_currentWidget].GetPosition();
            m_scale = m_behaviour[m_currentWidget].GetScale();
            m_col = m_behaviour[m_currentWidget].GetColor();
        }

        /// <summary>
        /// Advances the step's clock without refreshing the cached position, size and colour, so
        /// Draw keeps the old values until the next Update.
        /// </summary>
        public void ForceBehaviourUpdate()
        {
            m_behaviour[m_currentWidget].Update();
        }

        public void Draw()
        {
            if (m_texture != null)
            {
                // Float position and size are truncated to whole pixels by the int casts.
                ScreenManager.SpriteBatch.Draw(m_texture, new Rectangle((int)m_pos2D.X, (int)m_pos2D.Y, (int)m_scale.X, (int)m_scale.Y), m_col);
            }

            Color TextCol;

            if (m_collideTest)
            {
                TextCol = Color.Red;
            }
            else
            {
                // Requires the game's character list to hold an Entity at the local player index.
                TextCol = new Color(((FenmeNia.Entities.Entity)CurrentGame.GameScreen.Characters[(int)CurrentGame.GameScreen.LocalPlayerIndex]).Colour);
            }

            // Copying the widget's alpha lets a fading step fade the text colour along with the
            // texture.
            TextCol.A = m_col.A;

            Vector2 TextSize = ScreenManager.HudFont.MeasureString(m_text);
            // Text is centred on the position: a string measuring 40x20 at (100,50) is drawn from
            // (80,40).
            ScreenManager.DrawShadowedString(ScreenManager.HudFont, m_text, new Vector2(m_pos2D.X-TextSize.X/2.0f,m_pos2D.Y-TextSize.Y/2.0f), m_col, TextCol);
        }

        /// <summary>
        /// Steps run in insertion order; the index only ever increases.
        /// </summary>
        private List<UIWidgetBehaviour> m_behaviour;
        private int m_currentWidget;
    }

    /// <summary>
    /// One timed step that interpolates position, size and colour linearly from start to end values
    /// over its lifetime, then stops and keeps its final values.
    /// </summary>
    public class UIWidgetBehaviour
    {
        private string m_name;
        /// <summary>
        /// Seconds spent in this step, clamped to the lifetime once the step ends.
        /// </summary>
        private float m_timeThrough;
        private float m_lifeTime;
        private Vector2 m_startPos2D;
        private Vector2 m_endPos2D;
        /// <summary>
        /// Offset added to the previous step's position when this step is relative; read only by
        /// UIWidget.IsAlive.
        /// </summary>
        private Vector2 m_relativeMovement;

        private Color m_startColor;
        private Color m_endColor;

        private Vector2 m_startScale;
        private Vector2 m_endScale;

        private Color m_currentCol;
        private Vector2 m_currentPos;
        private Vector2 m_currentScale;

        private bool m_passToBehaviorMod;

        public bool IsAlive
        {
            get { return m_isAlive; }
            set { m_isAlive = value; }
        }

        private bool m_isAlive = true;
        private bool m_bAbsPos = true;

        /// <summary>
        /// Defaults: green, one-second lifetime, absolute position and zero size, so a texture
        /// draws with zero width and height until SetSizes is called.
        /// </summary>
        public UIWidgetBehaviour()
        {
            m_startColor = Color.Green;
            m_endColor = Color.Green;
            m_currentCol = m_startColor;
            m_lifeTime = 1.0f;
            m_startScale = Vector2.Zero;
            m_endScale = Vector2.Zero;
            m_relativeMovement = Vector2.Zero;
            m_name = "unnamed";
            m_bAbsPos = true;
            m_passToBehaviorMod = false;
        }

        public void SetName(string name)
        {
            m_name = name;
        }

        public string GetName()
        {
            return m_name;
        }

        public bool PassToBMod
        {
            get { return m_passToBehaviorMod; }
            set { m_passToBehaviorMod = value; }
        }

        /// <summary>
        /// Copies elapsed time and the alive flag too, so copying a finished step gives a finished
        /// step; the current scale stays at its default zero until the copy's first Update.
        /// </summary>
        public UIWidgetBehaviour(UIWidgetBehaviour copy)
        {
            m_timeThrough = copy.m_timeThrough;
            m_lifeTime = copy.m_lifeTime;
            m_isAlive = copy.m_isAlive;
            m_startPos2D = copy.m_startPos2D;
            m_endPos2D = copy.m_endPos2D;
            m_relativeMovement = copy.m_relativeMovement;
            m_startColor = copy.m_startColor;
            m_endColor = copy.m_endColor;
            m_currentCol = copy.m_currentCol;
            m_currentPos = copy.m_currentPos;
            m_startScale = copy.m_startScale;
            m_endScale = copy.m_endScale;
            m_bAbsPos = copy.m_bAbsPos;
            m_name = copy.m_name;
            m_passToBehaviorMod = copy.m_passToBehaviorMod;
        }

        public void SetSizes(Vector2 startSize, Vector2 endSize)
        {
            m_startScale = startSize;
            m_endScale = endSize;
        }

        /// <summary>
        /// Moves the current position back to the start but leaves the elapsed time as it is.
        /// </summary>
        public void SetPos(Vector2 startPos, Vector2 endPos)
        {
            m_startPos2D = startPos;
            m_endPos2D = endPos;
            m_currentPos = m_startPos2D;
        }

        /// <summary>
        /// With absPos false, UIWidget replaces this step's start and end positions when the step
        /// becomes active.
        /// </summary>
        public void SetAbsPos(bool absPos, Vector2 relMove)
        {
            m_bAbsPos = absPos;
            m_relativeMovement =  relMove;
        }

        public Vector2 GetRelMove()
        {
            return m_relativeMovement;
        }

        public void GetStartEndPos(ref Vector2 start, ref Vector2 end)
        {
            start = m_startPos2D;
            end = m_endPos2D;
        }

        public bool IsAbsPos()
        {
            return m_bAbsPos;
        }

        public void SetColors(Color startCol,Color endCol)
        {
            m_startColor = startCol;
            m_endColor = endCol;
        }

        /// <summary>
        /// Same time units as ScreenManager.ElapsedTime; it is the divisor of the interpolation
        /// factor, so it must be above zero.
        /// </summary>
        public void SetLifeTime(float lifetime)
        {
            m_lifeTime = lifetime;
        }
        
        /// <summary>
        /// Interpolation factor is elapsed time over lifetime: with a lifetime of 2 and 0.5
        /// elapsed, values sit a quarter of the way from start to end. After the step ends nothing
        /// changes further.
        /// </summary>
        public void Update()
        {
            if (m_isAlive)
            {
                m_timeThrough += ScreenManager.ElapsedTime;

                float lerpC = m_timeThrough/m_lifeTime;

                if (m_timeThrough >= m_lifeTime)
                {
                    m_timeThrough = m_lifeTime;
                    m_isAlive = false;
                }

                m_currentPos = Vector2.Lerp(m_startPos2D, m_endPos2D, lerpC);
                m_currentScale = Vector2.Lerp(m_startScale, m_endScale, lerpC);
                // Colour channels, alpha included, are interpolated separately, so an end alpha of
                // 0 fades the widget out.
                m_currentCol = new Color(Vector4.Lerp(m_startColor.ToVector4(), m_endColor.ToVector4(), lerpC));
            }
        }

        public Color GetColor()
        {
            return m_currentCol;
        }

        public Vector2 GetPosition()
        {
            return m_currentPos;
        }

        public Vector2 GetScale()
        {
            return m_currentScale;
        }
    }

    /// <summary>
    /// Tracks up to three widget names and recolours the matching widgets red while they hold a
    /// slot.
    /// </summary>
    public class BehaviorModifier
    {
        /// <summary>
        /// One slot; a cleared slot holds the name "not set", so that name always counts as already
        /// in use.
        /// </summary>
        private class WidgetSlots
        {
            public Vector2 m_slotPositions;
            public float m_timeInSlot;
            public bool m_isSlotUsed;
            public string m_widgetName;

            public WidgetSlots()
            {
                ClearSlot();
            }

            public void ClearSlot()
            {
                m_slotPositions = Vector2.Zero;
                m_timeInSlot = 0.0f;
                m_isSlotUsed = false;
                m_widgetName = "not set";
            }
        }

        public BehaviorModifier()
        {
            m_widgetSlots = new List<WidgetSlots>();

            for (int i = 0; i < m_noOfWidgetSlots; i++)
            {
                m_widgetSlots.Add(new WidgetSlots());
                // Slots sit in a column: (800,500), (800,628), (800,756).
                m_widgetSlots[i].m_slotPositions = new Vector2(800.0f, 500.0f+128*i);
            }
        }

        /// <summary>
        /// Gives the name the first free slot unless a slot already holds it; if all slots are used
        /// the request is dropped.
        /// </summary>
        public void AddWidgetBehMod(string name)
        {
            bool alreadyUsed = false;

            for (int i = 0; i < m_widgetSlots.Count; i++)
            {
                if (m_widgetSlots[i].m_widgetName==name)
                {
                    alreadyUsed = true;
                    break;
                }
            }

            if (!alreadyUsed)
            {
                for (int i = 0; i < m_widgetSlots.Count; i++)
                {
                    if (!m_widgetSlots[i].m_isSlotUsed)
                    {
                        m_widgetSlots[i].m_widgetName = name;
                        m_widgetSlots[i].m_timeInSlot = 0.0f;
                        m_widgetSlots[i].m_isSlotUsed = true;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Each frame, for every used slot, adds elapsed time and recolours every widget with that
        /// name; several widgets sharing a name are all affected.
        /// </summary>
        public void Update(List<UIWidget> widgets)
        {
            for (int i = 0; i < m_noOfWidgetSlots; i++)
            {
                if (m_widgetSlots[i].m_isSlotUsed)
                {
                    m_widgetSlots[i].m_timeInSlot += ScreenManager.ElapsedTime;

                    for (int j=0;j<widgets.Count;j++)
                    {
                        if (widgets[j].Name == m_widgetSlots[i].m_widgetName)
                        {
                            // Same start and end colour, so the step stays solid red for the rest
                            // of its run whatever its progress.
                            widgets[j].ActiveBehavior().SetColors(new Color(1.0f, 0f, 0f, 1.0f), new Color(1.0f, 0.0f, 0.0f, 1.0f));

                            // The slot is freed once the widget's active step has ended, even if
                            // the widget has more steps to run.
                            if (!widgets[j].ActiveBehavior().IsAlive)
                            {
                                m_widgetSlots[i].ClearSlot();
                            }
                        }
                    }
                }
            }
        }

        public Vector2 GetAvailableSlotPos()
        {
            return Vector2.Zero;
        }

        /// <summary>
        /// Slot count used by both the constructor and Update.
        /// </summary>
        private const int m_noOfWidgetSlots = 3;
        private List<WidgetSlots> m_widgetSlots;
    }
}
