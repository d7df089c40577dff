/*
 * Question box whose buttons return DialogResult.Yes or DialogResult.No; Enter picks Yes.
 */
using System.Windows.Forms;

namespace _lanbeTo
{
    public partial class SafetyWarningDialog : Form
    {
        public SafetyWarningDialog()
        {
            InitializeComponent();
        }
    }
}
