/*
 * Contract for a renderer that loads and releases content, reacts to display changes, and draws
 * both a scene and a colour map.
 */
using Microsoft.Xna.Framework.Content;

namespace PlainSight
{
    public interface IDeferredRenderer
    {
        void LoadContent(ContentManager content);
        void Unload();
        void DisplayChanged();
        void Draw();
        void SetColourMap();
        void DrawColourMap();
    }
}
