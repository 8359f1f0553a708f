using System;
using System.Windows.Forms;

namespace ePad_visionFWUpdate
{
    /// <summary>
    /// The small window that shows a message while the bootstrapper unpacks its payload.
    /// </summary>
    public partial class StatusMsg : Form
    {
        public StatusMsg(string message)
        {
            InitializeComponent();
            labelMsg.Text = message;
        }
    }
}
