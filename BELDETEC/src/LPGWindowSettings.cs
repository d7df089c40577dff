using System.Drawing;
using System.Windows.Forms;

namespace _BELDETEC
{
    /// <summary>
    /// The main window's state kept between starts. The defaults are those of a first start.
    /// </summary>
    public class LPGWindowSettings
    {
        /// <summary>
        /// true for imperial units, false for metric.
        /// </summary>
        public bool MetricOrImperial { get; set; }

        public Size WindowSize { get; set; } = new Size(1024, 600);

        public Point WindowLocation { get; set; }

        public FormWindowState WindowState { get; set; } = FormWindowState.Normal;

        public bool Fullscreen { get; set; }
    }
}
