using System;
using System.Windows.Forms;

namespace ProgramEpadFW
{
    /// <summary>
    /// Shows the progress of one firmware update, which starts once the window is shown; the
    /// window closes when the update returns.
    /// </summary>
    public partial class MainForm : Form
    {
        public MainForm()
        {
            InitializeComponent();
        }

        private void MainForm_Shown(object sender, EventArgs e)
        {
            new FWUpgrade(this).doDFU();
            Close();
        }
    }
}
