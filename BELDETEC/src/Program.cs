using System;
using System.Windows.Forms;

namespace _BELDETEC
{
    static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment for clipboard and common dialogs.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.Run(new LPGWindow());
        }
    }
}
