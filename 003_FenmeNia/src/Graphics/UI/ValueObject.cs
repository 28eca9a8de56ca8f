using System;
using Microsoft.Xna.Framework;
using FenmeNia.ScreenSystem;

namespace FenmeNia.Graphics.UI
{
    /// <summary>
    /// Generic T cannot use the + and - operators, so arithmetic goes through a calculator type.
    /// </summary>
    public interface ICalculator<T>
    {
        T Add(T a, T b);
        T Subtract(T a, T b);
    }

    public class IntCalculator : ICalculator<int>
    {
        public int Add(int a, int b) { return a + b; }
        public int Subtract(int a, int b) { return a - b; }
    }

    public class UIntCalculator : ICalculator<uint>
    {
        public uint Add(uint a, uint b) { return a + b; }
        public uint Subtract(uint a, uint b) { return a - b; }
    }

    public class ByteCalculator : ICalculator<byte>
    {
        /// <summary>
        /// The cast keeps the low 8 bits: 250 + 10 gives 4.
        /// </summary>
        public byte Add(byte a, byte b) { return (byte)(a + b); }
        public byte Subtract(byte a, byte b) { return (byte)(a - b); }
    }

    /// <summary>
    /// Shows a ValueOption's value between two arrows (after its name when placed at a position)
    /// and steps it by its increment, staying within its limits.
    /// </summary>
    public class ValueObject<T, C> : UIObject where T : struct, IComparable<T> where C : ICalculator<T>, new()
    {
        /// <summary>
        /// Static fields belong to each constructed generic type, so every T and C pair shares one
        /// calculator.
        /// </summary>
        static C g_calculator = new C();
        ValueOption<T> m_option;
        bool m_vertical;
        Rectangle m_selector;

        /// <summary>
        /// Here the whole region is the selector, so Draw shows no name because m_selector.X equals
        /// region.X.
        /// </summary>
        public ValueObject(ValueOption<T> option, Rectangle region)
            : base(region)
        {
            m_option = option;
            m_selector = region;
        }

        public ValueObject(ValueOption<T> option, Vector2 position, bool vertical)
            : base(new Rectangle((int)position.X, (int)position.Y, 0, Math.Max(ScreenManager.TextFont.LineSpacing, ScreenManager.SelectorArrow[0].Height)))
        {
            m_option = option;
            m_vertical = vertical;
            int nameWidth = (int)ScreenManager.TextFont.MeasureString(option.name + ": ").X;
            // The value area is sized to fit maxValue with a space on each side.
            int valueWidth = (int)ScreenManager.TextFont.MeasureString(" " + option.maxValue + " ").X;
            // Vertical makes room for the value with an arrow above and below it; horizontal adds
            // one arrow width on each side.
            m_selector = vertical
                ? new Rectangle(region.X + nameWidth, region.Y, valueWidth, region.Height * 3)
                : new Rectangle(region.X + nameWidth, region.Y, valueWidth + ScreenManager.SelectorArrow[0].Width * 2, region.Height);
            region.Width = nameWidth + m_selector.Width;
            region.Height = m_selector.Height;
        }

        public override void HandleInput()
        {
            int step = ArrowInput(ArrowRegions(m_selector, m_vertical));
            // A step is applied only away from a limit, so pressing at an end changes nothing and
            // fires nothing.
            if (step < 0 && m_option.value.CompareTo(m_option.minValue) > 0)
                m_option.value = g_calculator.Subtract(m_option.value, m_option.increment);
            else if (step > 0 && m_option.value.CompareTo(m_option.maxValue) < 0)
                m_option.value = g_calculator.Add(m_option.value, m_option.increment);
            else
                return;
            // Clamping after the step lands on the limit when the increment does not divide the
            // range. With 0..10 by 3, 9 goes to 12 and is clamped to 10.
            if (m_option.value.CompareTo(m_option.minValue) < 0)
                m_option.value = m_option.minValue;
            if (m_option.value.CompareTo(m_option.maxValue) > 0)
                m_option.value = m_option.maxValue;
            FireTrigger();
        }

        public override void Draw()
        {
            Color colour = isGrayedOut ? Color.Gray : (isHighlighted ? selectedColour : Color.White);
            // The name is drawn only when the selector starts right of the region, which is true
            // only for the position constructor.
            if (m_selector.X > region.X)
                ScreenManager.DrawOutlinedString(ScreenManager.TextFont, m_option.name + ": ", new Vector2(region.X, region.Y), colour, Color.Black);
            string value = m_option.value.ToString();
            Vector2 size = ScreenManager.TextFont.MeasureString(value);
            ScreenManager.DrawOutlinedString(ScreenManager.TextFont, value,
                new Vector2((int)(m_selector.Center.X - size.X / 2), (int)(m_selector.Center.Y - size.Y / 2)), colour, Color.Black);
            DrawArrows(ArrowRegions(m_selector, m_vertical), m_vertical);
        }
    }
}
