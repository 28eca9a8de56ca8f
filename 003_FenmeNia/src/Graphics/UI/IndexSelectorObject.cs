using Microsoft.Xna.Framework;
using FenmeNia.ScreenSystem;

namespace FenmeNia.Graphics.UI
{
    /// <summary>
    /// Two arrows at the ends of its region (top and bottom when vertical) that step a
    /// CollectionIndex between 0 and maxIndex; the owner draws what the index selects.
    /// </summary>
    public class IndexSelectorObject : UIObject
    {
        CollectionIndex m_index;
        bool m_vertical;

        public IndexSelectorObject(CollectionIndex index, Rectangle region, bool vertical)
            : base(region)
        {
            m_index = index;
            m_vertical = vertical;
        }

        public IndexSelectorObject(CollectionIndex index, Vector2 position, bool vertical)
            : this(index, new Rectangle((int)position.X, (int)position.Y, ScreenManager.SelectorArrow[0].Width * (vertical ? 1 : 3), ScreenManager.SelectorArrow[0].Height * (vertical ? 3 : 1)), vertical)
        {
        }

        public override void HandleInput()
        {
            int step = ArrowInput(ArrowRegions(region, m_vertical));
            int index = MathHelper.Clamp(m_index.index + step, 0, m_index.maxIndex);
            if (index != m_index.index)
            {
                m_index.index = index;
                FireTrigger();
            }
        }

        public override void Draw()
        {
            DrawArrows(ArrowRegions(region, m_vertical), m_vertical);
        }
    }
}
