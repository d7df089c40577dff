using System.Drawing;
using System.Windows.Forms;

namespace FullScreenMode
{
    /// <summary>
    /// Shows a form borderless over the whole of its screen, and back as it was.
    /// </summary>
    public class FullScreen
    {
        private readonly Form mForm;
        private bool mIsFullScreen;
        private FormBorderStyle mBorderStyle;
        private FormWindowState mWindowState;
        private Rectangle mBounds;

        public FullScreen(Form pForm)
        {
            mForm = pForm;
        }

        public bool IsFullScreen()
        {
            return mIsFullScreen;
        }

        public void ShowFullScreen(bool pFullScreen)
        {
            if (pFullScreen == mIsFullScreen)
            {
                return;
            }
            if (pFullScreen)
            {
                mBorderStyle = mForm.FormBorderStyle;
                mWindowState = mForm.WindowState;
                mBounds = mForm.Bounds;
                mForm.WindowState = FormWindowState.Normal;
                mForm.FormBorderStyle = FormBorderStyle.None;
                mForm.Bounds = Screen.FromControl(mForm).Bounds;
            }
            else
            {
                mForm.FormBorderStyle = mBorderStyle;
                mForm.Bounds = mBounds;
                mForm.WindowState = mWindowState;
            }
            mIsFullScreen = pFullScreen;
        }
    }
}
