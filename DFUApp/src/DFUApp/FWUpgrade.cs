/*
 * Upgrades a connected ePad-vision pad's firmware over USB DFU, reporting each step in the form's
 * label and progress bar. Upgrade finds a pad in normal mode, sets its upgrade flag and reboots
 * it, then waits for the monitor thread to signal that the bootloader has enumerated. If no pad is
 * found, it looks for one already in DFU mode. A 64-bit process hands programming to an external
 * helper; otherwise doDFU drives the native ISP library through init, device and port selection,
 * ELF parsing, erase, program, verify and application start. Programming and verification each run
 * on a worker thread, which publishes its result in gResult and sets ThrdStop while the caller
 * polls completion percent.
 */
using System;
using System.IO;
using System.Drawing;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Globalization;
using System.Threading;
using Interlink.ePad.ePadVision;
using epadvisionDFU;

namespace DFUApp {
  /// <summary>
  /// Holds one upgrade session for the given DFUApp form, whose label2 and progressBar1 are updated
  /// directly, with a DoEvents call after each change so the text paints before the following
  /// sleep.
  /// </summary>
  internal class FWUpgrade {
    /// <summary>
    /// Native entry points of the ISP library; the int results are treated as success only when
    /// they equal 1, and strings are marshalled as ANSI.
    /// </summary>
    [DllImport("AtJniIsp.dll")]
    public static extern int ispInit();

    [DllImport("AtJniIsp.dll")]
    public static extern int ispOpenUsbPort();

    /// <summary>
    /// The ordinal position of each member is the value sent to ispSelectCommHardware, so USB_PORT
    /// goes out as 2, and reordering members changes the hardware selected.
    /// </summary>
    enum COMMHW {
      NO_HW_SELECTED,
      RS232,
      USB_PORT,
      ATMEL_RS232_CAN,
      JANZ,
      VECTOR,
      IXXAT,
      PEAK,
      SYSTEC_USB_CAN,
      USB_LPC,
      USB_UART,
      USB_SPI
		}

    [DllImport("AtJniIsp.dll")]
    public static extern int ispSelectCommHardware (int hw);

    [DllImport("AtJniIsp.dll")]
    public static extern int ispSelectDevice([In, MarshalAs(UnmanagedType.LPStr)] string deviceName);

    [DllImport("AtJniIsp.dll")]
    public static extern int ispReadSpecialByte (int spclByte);

    /// <summary>
    /// Returns a pointer to an ANSI string holding the result of the previous query, which doDFU
    /// reads with Marshal.PtrToStringAnsi.
    /// </summary>
    [DllImport("AtJniIsp.dll")] 
    public static extern IntPtr ispGetLastResult ();

    [DllImport("AtJniIsp.dll")]
    public static extern int ispGetTaskCompletionPercent ();

    [DllImport("AtJniIsp.dll")]
    public static extern int ispBlankCheckMemory();

    [DllImport("AtJniIsp.dll")]
    public static extern int ispEnterAppliMode (int rstPulse, uint addr);

    [DllImport("AtJniIsp.dll")]
    public static extern int ispEraseDevice ();

    [DllImport("AtJniIsp.dll")]
    public static extern void ispExit ();

    [DllImport("AtJniIsp.dll")]
    public static extern int ispFillBufferAddrRange(uint addrLo, uint addrHi, IntPtr data);

    [DllImport("AtJniIsp.dll")]
    public static extern int ispGetBufferAddrHi();

    [DllImport("AtJniIsp.dll")]
    public static extern int ispGetBufferAddrLo();

    [DllImport("AtJniIsp.dll")]
    public static extern int ispGetLastError();

    [DllImport("AtJniIsp.dll")]
    public static extern IntPtr ispGetLastErrorMssg();

    [DllImport("AtJniIsp.dll")]
    public static extern int ispGetMemorySize();

    [DllImport("AtJniIsp.dll")]
    public static extern int ispParseHexFile([In, MarshalAs(UnmanagedType.LPStr)] string filePathName);

    [DllImport("AtJniIsp.dll")]
    public static extern int ispParseElfFile([In, MarshalAs(UnmanagedType.LPStr)] string filePathName);

    [DllImport("AtJniIsp.dll")]
    public static extern int ispProgramDevice ();

    [DllImport("AtJniIsp.dll")]
    public static extern int ispProgramAddrRange(uint addrLo, uint addrHi, int forceAddRange);

    [DllImport("AtJniIsp.dll")]
    public static extern int ispSelectMemory(int memory);

    [DllImport("AtJniIsp.dll")]
    public static extern int ispVerifyDevice(uint addrLo, uint addrHi);

    [DllImport("AtJniIsp.dll")]
    public static extern int ispWriteHexFile(uint addrLo, uint addrHi,
               [In, MarshalAs (UnmanagedType.LPStr)] string filePathName, int format);

    /// <summary>
    /// Used by doDFU to load the ISP library by its full path beside the executable before any of
    /// the imports above is called.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
    public static extern IntPtr LoadLibrary(String lpFileName);

    /// <summary>
    /// Shared between the polling loop on the calling thread and the worker thread: reset to false
    /// before each worker starts and set to true by the worker when its native call returns.
    /// </summary>
    private static volatile Boolean ThrdStop = false;
    private DFUApp m_dfu;
    /// <summary>
    /// Native result of the last programming or verification call; 1 means success.
    /// </summary>
    private volatile int gResult;
    /// <summary>
    /// Lowest and highest buffer addresses of the parsed firmware image, filled by doDFU and passed
    /// to ispVerifyDevice.
    /// </summary>
    private uint prgmAddrLo;
    private uint prgmAddrHi;
    /// <summary>
    /// Null when the ePadVision component could not be created, which makes Upgrade stop at once.
    /// </summary>
    Interlink.ePad.ePadVision.ePadVision vis = null; 
    /// <summary>
    /// True in a 64-bit process; Upgrade then runs the external helper instead of calling doDFU.
    /// </summary>
    bool m_b64bit = false;

    /// <summary>
    /// Any exception from creating the ePadVision component is swallowed, so construction never
    /// fails.
    /// </summary>
    public FWUpgrade(DFUApp dfu) {
      m_dfu = dfu;
      try {
        vis = new Interlink.ePad.ePadVision.ePadVision();
      } catch (Exception) {
        // vis stays null, and Upgrade says that the component needs to be installed.
      }
      if (IntPtr.Size == 8) {
        m_b64bit = true;
      }
    }
 
    public void Upgrade () {
      // Without the ePadVision component no pad can be opened or rebooted, so the message stays up
      // for three seconds before returning.
      if (vis == null) {
        m_dfu.label2.Text = "ePad-vision component needs to be installed to run\nthis utility, program terminated.";
        Application.DoEvents();

        Thread.Sleep(3000);
        return;
      }

      // Starts the monitor thread before the pad is rebooted, so arrival detection is already
      // running when the bootloader enumerates.
      ePadManage epadManage = new ePadManage(0x2FD0, 0x03EB);

      // Start the monitoring thread that looks for USB Device Arrivals we are interested in
      // monitor for the Atmel PID
      Thread monitor = new Thread (epadManage.monitor);

      if (!monitor.IsAlive) {
        monitor.Start();
      }


      // Built from the serial number and passed to SetFWUpgrade.
      string idString = null; 

      // Path one: a pad in normal mode is opened, flagged for upgrade and rebooted, and any
      // ePadException at those steps ends the upgrade after a three-second message.
      if (vis.DeviceCount > 0) 
      {
        try 
        {
          vis.Open (0);
          string serialNumber = vis.SerialNumber;
          m_dfu.label2.Text = "Device found: SN#" + serialNumber;
          Application.DoEvents();

          // Drops the first 12 characters of the serial number, so "ABCDEFGHIJKL1234" becomes
          // "1234".
          idString = serialNumber.Remove (0,12);

          Thread.Sleep (1000);
        }
        catch (Interlink.ePad.ePadCore.ePadException)
        {
          m_dfu.label2.Text = "Device open failed, make sure the device is plugged in.";
          Application.DoEvents();

          Thread.Sleep (3000);
          return;
        }

        try 
        {
          vis.SetFWUpgrade (true, idString);
          m_dfu.label2.Text = "Firmware Upgrade Flag Set.";
          Application.DoEvents();

          Thread.Sleep (500);
        }
        catch (Interlink.ePad.ePadCore.ePadException)
        {
          m_dfu.label2.Text = "Failed to set Firmware Upgrade Flag.";
          Application.DoEvents();

          Thread.Sleep (3000);
          return;
        }

        try 
        {
          vis.RebootDevice();
          m_dfu.label2.Text = "Rebooting the device...";
          Application.DoEvents();

          Thread.Sleep (500);
        }
        catch (Interlink.ePad.ePadCore.ePadException)
        {
          m_dfu.label2.Text = "Failed to reboot the device.";
          Application.DoEvents();

          Thread.Sleep (3000);
          return;
        }
 
        // Closing the handle before waiting leaves the pad free to re-enumerate in DFU mode.
        vis.Close ();
          m_dfu.label2.Text = "Waiting for the device to enumerate...";
          Application.DoEvents();

        // Blocks for up to 180 seconds until ePadManage.atmelEvent is signalled; on timeout the
        // upgrade ends without programming.
        if (ePadManage.atmelEvent.WaitOne(new TimeSpan(0, 0, 180), false)) {
            m_dfu.label2.Text = "Waiting for the device to enumerate...ready";
          Application.DoEvents();
        }
        else {
          m_dfu.label2.Text = "Enumeration time out! Program terminated.";
          Application.DoEvents();

          Thread.Sleep (3000);
          return;
        }

        //Use an external program to get around the issue of 64 bit Verification failure in the DFU DLL
        if (m_b64bit == true) {
          m_dfu.label2.Text = "Device firmware updating in processing.....";
          Application.DoEvents();

          // The helper sits beside this program, whatever the working folder, which is switched to
          // SysWoW64 below.
          string arg1 = "/C \"" + Application.StartupPath + "\\ProgramEpadFW.exe\"";
          // Runs the helper through cmd /C, whose exit code is that of the helper, with no console
          // window.
          ProcessStartInfo startInfo = new ProcessStartInfo("Cmd.exe", arg1);
          startInfo.CreateNoWindow = true;
          startInfo.WorkingDirectory = null;
          startInfo.UseShellExecute = false; 

          // The helper exits with 0 only when it programmed and verified the pad.
          bool programmed = false;
          // Saves the current directory so the finally block can restore it whether or not the
          // helper starts.
          String saveDir = Environment.CurrentDirectory;
          try {
            //Need to set the library directory for the external programmer to point to a 32bit directory 
            Environment.CurrentDirectory = @"C:\Windows\SysWoW64"; 


            Process DfuProgram = Process.Start(startInfo);
            DfuProgram.WaitForExit();
            // WaitForExit must return before ExitCode is read; a start failure leaves programmed
            // false.
            programmed = (DfuProgram.ExitCode == 0);

          } catch (Exception ex) {
            System.Windows.Forms.MessageBox.Show (ex.Message, "ePad-visionFWUpdate", System.Windows.Forms.MessageBoxButtons.OK);
            Application.Exit();
          } finally {
            Environment.CurrentDirectory = saveDir;
          }

          m_dfu.label2.Text = programmed ? "Device firmware upgrade completed successfully!" : "Device firmware upgrade failed!";
          Application.DoEvents();

          Thread.Sleep (3000);
          return;
        } else {
          // In a 32-bit process the native library is driven in-process by doDFU, and its boolean
          // picks the final message.
          if (doDFU () == true) {
            m_dfu.label2.Text = "Device firmware upgrade completed successfully!";
            Application.DoEvents();

            Thread.Sleep (3000);
            return;
          } else {
            m_dfu.label2.Text = "Device firmware upgrade failed!";
            Application.DoEvents();

            Thread.Sleep (3000);
            return;
          }
        }
      }
      else { // No device in normal mode; check for a device already in DFU mode, installing the Atmel DFU driver if needed
        // Path two: no pad answers in normal mode, so the code looks for a device already in DFU
        // mode.
        Boolean retVal = false;
        int failCount = 5;
        // When no DFU device is seen, the driver install is tried once and then retried up to five
        // times, 500 ms apart.
        if (epadManage.QueryUSBHub () == false)
        {
            retVal = ePadManage.AtmelDFUDriverinst ();

            while ((retVal == false) && (failCount-- > 0))
            {
                Thread.Sleep (500);
                retVal = ePadManage.AtmelDFUDriverinst ();
            }
            // If every attempt fails, failCount finishes at -1: the check at 0 fails and still
            // decrements.
            Debug.WriteLine ("Attempting Install:" + retVal + " failcount" + failCount);
        }
        // The hub is queried again, because the install may have brought the device up.
        if (epadManage.QueryUSBHub ())
        {
            Trace.WriteLine ("found the atmel device");
          // Same split as in path one: the external helper for 64-bit, doDFU otherwise; one
          // message, DoEvents and sleep serve both branches.
          if (m_b64bit == true)
          {
            m_dfu.label2.Text = "Device firmware updating in processing.....";
            Application.DoEvents ();

            string arg1 = "/C \"" + Application.StartupPath + "\\ProgramEpadFW.exe\"";
            ProcessStartInfo startInfo = new ProcessStartInfo ("Cmd.exe", arg1);
            startInfo.CreateNoWindow = true;
            startInfo.WorkingDirectory = null;
            startInfo.UseShellExecute = false;

            bool programmed = false;
            String saveDir = Environment.CurrentDirectory;
            try
            {
              //Need to set the library directory for the external programmer to point to a 32bit directory 
              Environment.CurrentDirectory = @"C:\Windows\SysWoW64";

              Process DfuProgram = Process.Start (startInfo);
              DfuProgram.WaitForExit ();
              programmed = (DfuProgram.ExitCode == 0);

            }
            catch (Exception ex)
            {
              System.Windows.Forms.MessageBox.Show (ex.Message, "ePad-visionFWUpdate", System.Windows.Forms.MessageBoxButtons.OK);
              Application.Exit ();
            }
            finally
            {
              Environment.CurrentDirectory = saveDir;
            }

            m_dfu.label2.Text = programmed ? "Device firmware upgrade completed successfully!" : "Device firmware upgrade failed!";
          }
          else
          {
            if (doDFU () == true)
            {
              m_dfu.label2.Text = "Device firmware upgrade completed successfully!";
            }
            else 
            {
              m_dfu.label2.Text = "Device firmware upgrade failed!";
            }
          }
          Application.DoEvents ();

          Thread.Sleep (3000);
          return;

        }
        else 
        {
          m_dfu.label2.Text = "No devices found, utility program terminating.";
          Application.DoEvents();

          Thread.Sleep (3000);
          return;
        }
      }
    }

    /// <summary>
    /// Runs the full in-process DFU sequence and returns true only when programming, verification
    /// and the switch to application mode all succeed. Once ispInit has succeeded, each failure
    /// calls ispExit and shows a message before returning false.
    /// </summary>
    public Boolean doDFU() {
      string curDir = Application.StartupPath;
      string atmelLib = curDir + "\\AtJniIsp.dll";
      
      Trace.WriteLine ("doDFU: AtmelDLL path = " + atmelLib);

        // The library must exist beside the executable; this check and LoadLibrary come before
        // ispInit, so their failures need no ispExit.
        if (! File.Exists(atmelLib)) {
           m_dfu.label2.Text = "Could not find the\n " + atmelLib + "\n, Program quit";
           Application.DoEvents();

           Thread.Sleep (5000);
           return false;
        }
        // Loading by full path makes the later AtJniIsp.dll imports bind to this already-loaded
        // copy; a zero handle reports the Win32 error code.
        if (IntPtr.Zero == LoadLibrary(atmelLib)) {
          m_dfu.label2.Text = "Loading Atmel library failed." +
               Marshal.GetLastWin32Error().ToString();
          Application.DoEvents();

          Thread.Sleep (5000);
          return false;
       }

      if (ispInit() != 1) {
        ispExit();
        m_dfu.label2.Text = "ISP initialization failed.";
        Application.DoEvents();

        Thread.Sleep (5000);
        return false;
      }

      // The ISP library is told which target chip to expect before the communication hardware is
      // chosen.
      if (ispSelectDevice("AT32UC3A0512") != 1) {
        ispExit();
        m_dfu.label2.Text = "Chip selection failed.";
        Application.DoEvents();

        return false;
      }


      if (ispSelectCommHardware((int)COMMHW.USB_PORT) != 1) {
        ispExit();
        m_dfu.label2.Text = "USB HW selection failed.";
        Application.DoEvents();

        Thread.Sleep (5000);
        return false;
      }

      // ispGetLastError is read before ispExit, so the message keeps the library's error from the
      // failed open.
      if (ispOpenUsbPort() != 1) {
        m_dfu.label2.Text = "USB port open failed. Error = " +
                             ispGetLastError();
        ispExit();
        Application.DoEvents();

        Thread.Sleep (5000);
        return false;
      }

      // Selects memory 0, which the messages call flash, as the target for the parse, erase and
      // program steps.
      if (ispSelectMemory(0) != 1) {
        m_dfu.label2.Text = "Selecting flash failed. err = " +
                            ispGetLastError();
        ispExit();
        Application.DoEvents();

        Thread.Sleep (5000);
        return false;
      }

      // Parse the firmware.
      
      string strFileName = Application.StartupPath + "\\ePad-visionFW.elf";

      // The firmware image is expected as ePad-visionFW.elf in the startup folder.
      if (File.Exists (strFileName)) {
         m_dfu.label2.Text = "Parsing the firmware...";
         Application.DoEvents();
      }
      else {
        m_dfu.label2.Text = "Could not find the Firmware Image, utility program terminating.";
        Application.DoEvents();
        ispExit();
        
        Thread.Sleep (5000);
        return false;
      }
      
      if (ispParseElfFile(strFileName) != 1) {
        ispExit();
        m_dfu.label2.Text = "Parsing the firmware...failed.";
        Application.DoEvents();

        Thread.Sleep (5000);
        return false;
      }

      m_dfu.label2.Text = "Parsing the firmware...done.";
      Application.DoEvents();

      // get starting address from firmware.
      ispGetBufferAddrLo();
      // ispGetBufferAddrLo's return value is ignored; the address comes back as a hex string
      // through ispGetLastResult, so "2000" parses to 8192.
      IntPtr ptr = ispGetLastResult();
      string s = Marshal.PtrToStringAnsi(ptr);
      prgmAddrLo = uint.Parse(s, NumberStyles.HexNumber);

      // Get ending address from firmware.
      ispGetBufferAddrHi();
      ptr = ispGetLastResult();
      s = Marshal.PtrToStringAnsi(ptr);
      prgmAddrHi = uint.Parse(s, NumberStyles.HexNumber);

      // Erase Device.
      m_dfu.label2.Text = "Erasing the flash...";
      Application.DoEvents();

      // Erase comes after the address range has been read and before programming, and flash is
      // then selected again before the programming thread starts.
      if (ispEraseDevice() != 1) {
        ispExit();
        m_dfu.label2.Text = "Erasing the flash...failed.";
        Application.DoEvents();

        Thread.Sleep (3000);
        return false;
      }

      m_dfu.label2.Text = "Erasing the flash...done.";
      Application.DoEvents();

      if (ispSelectMemory(0) != 1) {
        ispExit();
        m_dfu.label2.Text = "Re-selecting the flash failed.";
        Application.DoEvents();

        Thread.Sleep (3000);
        return false;
      }

      // Programming uses a 0 to 99 scale, so only percentages 0 through 99 are accepted into
      // Value.
      m_dfu.progressBar1.Minimum = 0;
      m_dfu.progressBar1.Maximum = 99;
      m_dfu.progressBar1.Value = 0;
      m_dfu.progressBar1.Visible = true;

      // ispProgramDevice blocks, so it runs on a worker while this thread polls
      // ispGetTaskCompletionPercent every 200 ms.
      Thread threadProg = new Thread(doProgramming);

      // Must be cleared before Start, or the polling loop would end at once on a stale true.
      ThrdStop = false;  // let thread run now

      // start programming thread.
      threadProg.Start();

      m_dfu.label2.Text = "Programming the flash...";
      Application.DoEvents();
      Thread.Sleep (10);

      // progress loop
      int nProg;
      int nTaskPercent;
      while (!ThrdStop) {
         nProg = ispGetTaskCompletionPercent();
         // Negative or out-of-scale readings are skipped and leave the bar unchanged.
         if ((nProg >= 0) && (nProg < 100)) {
            m_dfu.progressBar1.Value = nProg;
            // Rescales Value to a percentage of the bar's range: with Maximum 99, a reading of 49
            // gives 49/99*100 = 49.49, truncated to 49, and 99 gives 100.
            nTaskPercent = (int)(((float)(m_dfu.progressBar1.Value - m_dfu.progressBar1.Minimum) / 
                       (float)(m_dfu.progressBar1.Maximum - m_dfu.progressBar1.Minimum)) * 100);
            // Draws the percentage text centred on the bar, measuring the string to offset it by
            // half its width and height.
            using (Graphics gr = m_dfu.progressBar1.CreateGraphics()) {
               gr.DrawString(nTaskPercent.ToString() + "%", SystemFonts.DefaultFont,
                             Brushes.Black, new PointF(
                             m_dfu.progressBar1.Width / 2 - (gr.MeasureString(nTaskPercent.ToString() + "%",
                             SystemFonts.DefaultFont).Width / 2.0F),
                             m_dfu.progressBar1.Height / 2 - (gr.MeasureString(nTaskPercent.ToString() + "%",
                             SystemFonts.DefaultFont).Height / 2.0F)));
            }
         }
         Thread.Sleep (200);
      }

      // The worker writes gResult before setting ThrdStop, so once the loop ends gResult holds the
      // final programming result.
      if(gResult == 1) {
        // operation succeeded
        m_dfu.label2.Text = "Programming the flash...done.";
        Application.DoEvents();
        threadProg.Join();
      }
      else {
        m_dfu.label2.Text = "Programming the flash...failed.";
        Application.DoEvents();
        threadProg.Abort();

        ispExit();
        Thread.Sleep (3000);
        return false;
      }

      // verification
      m_dfu.progressBar1.Minimum = 0;
      // Verification uses a 0 to 100 scale, so the drawn percentage equals the reading, and 100 is
      // accepted here.
      m_dfu.progressBar1.Maximum = 100;
      m_dfu.progressBar1.Value = 0;

      // Verifies the range prgmAddrLo to prgmAddrHi read from the parsed firmware, using the same
      // worker and polling pattern as programming.
      Thread threadVerify = new Thread(doVerifying);

      ThrdStop = false; // let thread run now

      // start verification thread
      threadVerify.Start();

      m_dfu.label2.Text = "Verifying the flash...";
      Application.DoEvents();
      Thread.Sleep(10);

      int nVerify;
      int nTaskPercentVerify;
      while (!ThrdStop) {
         nVerify = ispGetTaskCompletionPercent();
         if ((nVerify >= 0) && (nVerify <= 100)) {
            m_dfu.progressBar1.Value = nVerify;
            nTaskPercentVerify = (int)(((float)(m_dfu.progressBar1.Value - m_dfu.progressBar1.Minimum) / 
                       (float)(m_dfu.progressBar1.Maximum - m_dfu.progressBar1.Minimum)) * 100);
            using (Graphics gr = m_dfu.progressBar1.CreateGraphics()) {
               gr.DrawString(nTaskPercentVerify.ToString() + "%", SystemFonts.DefaultFont,
                             Brushes.Black, new PointF(
                             m_dfu.progressBar1.Width / 2 - (gr.MeasureString(nTaskPercentVerify.ToString() + "%",
                              SystemFonts.DefaultFont).Width / 2.0F),
                             m_dfu.progressBar1.Height / 2 - (gr.MeasureString(nTaskPercentVerify.ToString() + "%",
                             SystemFonts.DefaultFont).Height / 2.0F)));
            }
         }
         Thread.Sleep (200);
      }

      // As with programming, gResult is final once ThrdStop is seen; 1 means the flash matched the
      // image.
      if(gResult == 1) {
        // operation succeeded
        m_dfu.label2.Text = "Verifying the Flash...passed.";
        Application.DoEvents();
        threadVerify.Join();
      }
      else {
        m_dfu.label2.Text = "Verifying the flash...failed.";
        Application.DoEvents();
        ispExit();
        Thread.Sleep (3000);
        return false;
      }


      m_dfu.progressBar1.Visible = false;

      // Starts the programmed application only after verification passed; ispExit is called on
      // this path whether or not it succeeds.
      if (ispEnterAppliMode(1, 0) != 1) {
        m_dfu.label2.Text = "Failed to start the device application.";
        Application.DoEvents();

        ispExit();
        Thread.Sleep (3000);
        return false;
      }
      ispExit();

     return true;
    }

    // doProgress
    public void doProgress() {
      // Polls the completion percentage every 200 ms until ThrdStop is set, discarding each
      // reading.
      while (!ThrdStop) {
         ispGetTaskCompletionPercent();
         Thread.Sleep(200);
      }
    }
    // doProgramming
    public void doProgramming() {
       // Worker body for programming: stores the blocking call's result first, then sets ThrdStop,
       // which ends the caller's polling loop.
       gResult = ispProgramDevice();
       ThrdStop = true;
    }
    //doVerifying
    public void doVerifying() {
      // Worker body for verification over the parsed address range; the same order of writes lets
      // the caller read gResult as soon as ThrdStop is true.
      gResult = ispVerifyDevice(prgmAddrLo, prgmAddrHi);
      ThrdStop = true;
   }

  }
}
