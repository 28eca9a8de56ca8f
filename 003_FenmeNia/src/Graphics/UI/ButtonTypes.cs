/*
 * Enumerates three button kinds: main menu, normal and none.
 */
namespace FenmeNia.Graphics.UI
{
	public enum ButtonTypes
	{
        MainMenu,
        Normal,
        None
    }
}
