using System;
using System.Windows.Forms;

namespace ProgramEpadFW
{
    /// <summary>
    /// Shows the progress of one firmware update, which starts once the window is shown; the
    /// window closes when the update returns, and the program exits with 1 if it failed.
    /// </summary>
    public partial class MainForm : Form
    {
        public MainForm()
        {
            InitializeComponent();
        }

        private void MainForm_Shown(object sender, EventArgs e)
        {
            if (!new FWUpgrade(this).doDFU())
                Environment.ExitCode = 1;
            Close();
        }
    }
}
