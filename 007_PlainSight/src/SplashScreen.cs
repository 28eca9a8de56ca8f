using FenmeNia;
using FenmeNia.IO;
using FenmeNia.ScreenSystem;

namespace PlainSight
{
    /// <summary>
    /// The opening over the background: the logo shows for a few seconds (a key or click cuts it
    /// short), then the login screen follows.
    /// </summary>
    public class SplashScreen : BaseListMenuScreen
    {
        const float g_duration = 3f;
        float m_time;

        public SplashScreen()
            : base(true)
        {
            logo = true;
            fadeLeft = true;
            fadeCentre = false;
        }

        public override void HandleInput()
        {
            if (InputState.MenuSelect(0) || InputState.MenuBack(0) || Input.MouseLeft.TestSingleRelease())
                m_time = g_duration;
        }

        public override void Update()
        {
            base.Update();
            m_time += ScreenManager.ElapsedTime;
            if (m_time >= g_duration)
            {
                ParentScreenManager.RemoveScreen(this, true);
                ParentScreenManager.AddScreen(new LoginScreen());
            }
        }
    }
}
