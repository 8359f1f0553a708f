using System;
using System.Windows.Forms;

namespace DFUApp {
  /// <summary>
  /// Shows the progress of the upgrade, which starts once the window is shown; the window closes
  /// when the upgrade returns.
  /// </summary>
  public partial class DFUApp : Form {
    public DFUApp() {
      InitializeComponent();
    }

    private void DFUApp_Shown(object sender, EventArgs e) {
      new FWUpgrade(this).Upgrade();
      if (IsDisposed) {
        // Upgrade ended the application with Application.Exit after an error box; under Mono the
        // DoEvents that follows it drops the quit message, so the message loop would wait forever.
        Environment.Exit(0);
      }
      Close();
    }
  }
}
