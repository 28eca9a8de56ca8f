using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using FenmeNia.ScreenSystem;

namespace FenmeNia.Graphics.UI
{
    /// <summary>
    /// One line of a table under the given column headers: each text is drawn in its column, at
    /// line RowNumber below them. A selectable row fires triggerFired when clicked.
    /// </summary>
    public class TableRowObject : UIObject
    {
        UIObject[] m_columns;
        string[] m_texts;
        bool m_isSelectable;
        SpriteFont m_font;

        public TableRowObject(UIObject[] columns, string[] texts, int rowNumber, int rowCount, SpriteFont font)
            : this(columns, texts, rowNumber, rowCount, false, font)
        {
        }

        public TableRowObject(UIObject[] columns, string[] texts, int rowNumber, int rowCount, bool isSelectable, SpriteFont font)
            : base(Rectangle.Empty)
        {
            m_columns = columns;
            // The texts are cloned so later changes to the caller's array do not alter this row.
            m_texts = (string[])texts.Clone();
            m_isSelectable = isSelectable;
            m_font = font;
            RowNumber = rowNumber;
        }

        public int RowNumber
        {
            // This inverts the setter: with a header bottom of 100 and a line spacing of 20, a Y
            // of 160 gives row 3.
            get { return (region.Y - m_columns[0].Region.Bottom) / m_font.LineSpacing; }
            set
            {
                // Starting from column 0 and widening to cover every column makes the row span the
                // leftmost to the rightmost column. At least one column is required.
                int left = m_columns[0].Region.Left, right = m_columns[0].Region.Right;
                foreach (UIObject column in m_columns)
                {
                    left = System.Math.Min(left, column.Region.Left);
                    right = System.Math.Max(right, column.Region.Right);
                }
                // The row is exactly one line high, placed value lines below the header.
                region = new Rectangle(left, m_columns[0].Region.Bottom + value * m_font.LineSpacing, right - left, m_font.LineSpacing);
            }
        }

        public override void HandleInput()
        {
            if (!m_isSelectable || isGrayedOut)
                return;
            // On a frame with a left release only the mouse decides; otherwise select works while
            // the row is highlighted.
            if (Input.MouseLeft.TestSingleRelease() ? IsMouseWithinRegion(region) : isHighlighted && FenmeNia.IO.InputState.MenuSelect(0))
                FireTrigger();
        }

        public override void Draw()
        {
            bool hover = m_isSelectable && (isHighlighted || IsMouseWithinRegion(region));
            if (hover)
                ScreenManager.DrawRectangle(region, new Color(255, 255, 255, 40));
            // Surplus columns or texts beyond the shorter array are ignored, and a null text
            // leaves its cell blank.
            for (int i = 0; i < m_columns.Length && i < m_texts.Length; i++)
            {
                if (m_texts[i] != null)
                    ScreenManager.DrawOutlinedString(m_font, m_texts[i], new Vector2(m_columns[i].Region.Left, region.Y),
                        isHighlighted && m_isSelectable ? selectedColour : Color.White, Color.Black);
            }
        }
    }
}
