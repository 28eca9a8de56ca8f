using System.IO;
using Microsoft.Xna.Framework.Input;
using FenmeNia.IO;

namespace FenmeNia
{
    /// <summary>
    /// A key or mouse button binding (or none), tested against InputState's current and last frame.
    /// </summary>
    public class Input
    {
        /// <summary>
        /// Indexed by m_mouse: 0 is none, 1 left, 2 right and 3 middle. This matches the cases in
        /// IsDown and the range of the loop in FindNewPress.
        /// </summary>
        static readonly string[] g_mouseNames = { "None", "MouseLeft", "MouseRight", "MouseMiddle" };

        Keys m_key;
        byte m_mouse;

        public static Input MouseLeft = new Input(Keys.None, 1);
        public static Input MouseRight = new Input(Keys.None, 2);
        public static Input Return = new Input(Keys.Enter);
        public static Input Escape = new Input(Keys.Escape);
        public static Input Space = new Input(Keys.Space);
        public static Input LShift = new Input(Keys.LeftShift);
        public static Input RShift = new Input(Keys.RightShift);
        public static Input LAlt = new Input(Keys.LeftAlt);
        public static Input RAlt = new Input(Keys.RightAlt);
        public static Input Print = new Input(Keys.PrintScreen);

        public Input()
        {
        }

        public Input(Keys key)
        {
            m_key = key;
        }

        /// <summary>
        /// Private, so mouse bindings are made only by the statics, FindNewPress and LoadFromFile.
        /// </summary>
        Input(Keys key, byte mouse)
        {
            m_key = key;
            m_mouse = mouse;
        }

        static bool IsDown(Input input, KeyboardState keys, MouseState mouse)
        {
            // A mouse button takes precedence over the key. An m_mouse outside 1..3 falls through
            // to the key test.
            switch (input.m_mouse)
            {
                case 1: return mouse.LeftButton == ButtonState.Pressed;
                case 2: return mouse.RightButton == ButtonState.Pressed;
                case 3: return mouse.MiddleButton == ButtonState.Pressed;
            }
            return input.m_key != Keys.None && keys.IsKeyDown(input.m_key);
        }

        public bool TestDown()
        {
            return IsDown(this, InputState.keyState, InputState.mouseButtonState);
        }

        public bool TestUp()
        {
            return !TestDown();
        }

        public bool TestSinglePress()
        {
            // True only on the frame the binding goes down: it is down now and was up in the last
            // frame's state.
            return TestDown() && !IsDown(this, InputState.oldkeyState, InputState.oldMouseButtonState);
        }

        public bool TestSingleRelease()
        {
            return !TestDown() && IsDown(this, InputState.oldkeyState, InputState.oldMouseButtonState);
        }

        public string GetName()
        {
            // Mouse bindings and the empty binding take their name from g_mouseNames. Key bindings
            // use the Keys enum name.
            return m_mouse != 0 || m_key == Keys.None ? g_mouseNames[m_mouse] : m_key.ToString();
        }

        /// <summary>
        /// The first key or mouse button pressed on this frame, or null.
        /// </summary>
        public static Input FindNewPress()
        {
            // Keys are checked before mouse buttons, so if a key and a click both happen on one
            // frame, the key is returned.
            foreach (Keys key in InputState.keyState.GetPressedKeys())
                if (InputState.oldkeyState.IsKeyUp(key))
                    return new Input(key);
            for (byte i = 1; i < g_mouseNames.Length; i++)
                if (new Input(Keys.None, i).TestSinglePress())
                    return new Input(Keys.None, i);
            return null;
        }

        public void SaveToFile(BinaryWriter writer)
        {
            // Writes five bytes: the key as an Int32, then the mouse byte. LoadFromFile reads them
            // in the same order.
            writer.Write((int)m_key);
            writer.Write(m_mouse);
        }

        public static Input LoadFromFile(BinaryReader reader)
        {
            return new Input((Keys)reader.ReadInt32(), reader.ReadByte());
        }

        public static bool operator ==(Input a, Input b)
        {
            // Null equals only null. Otherwise bindings compare by value, so a loaded binding
            // equals a static one with the same key and button.
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
                return ReferenceEquals(a, b);
            return a.m_key == b.m_key && a.m_mouse == b.m_mouse;
        }

        public static bool operator !=(Input a, Input b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return this == obj as Input;
        }

        public override int GetHashCode()
        {
            // With m_mouse in 0..3, key * 4 + mouse keeps bindings apart. For example, Enter (13)
            // with no mouse gives 52.
            return (int)m_key * 4 + m_mouse;
        }
    }
}
