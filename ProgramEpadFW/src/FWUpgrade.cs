using System;
using System.IO;
using System.Threading;
using System.Drawing;
using System.Runtime.InteropServices;

namespace ProgramEpadFW
{
    /// <summary>
    /// Drives one firmware update through the vendor ISP library, from the UI thread except for the
    /// long program and verify calls.
    /// </summary>
    internal class FWUpgrade
    {
        [DllImport("AtJniIsp.dll")]
        public static extern int ispInit();

        [DllImport("AtJniIsp.dll")]
        public static extern int ispOpenUsbPort();

        [DllImport("AtJniIsp.dll")]
        public static extern int ispSelectCommHardware(int hw);

        [DllImport("AtJniIsp.dll")]
        public static extern int ispSelectDevice([In, MarshalAs(UnmanagedType.LPStr)]string deviceName);

        [DllImport("AtJniIsp.dll")]
        public static extern int ispReadSpecialByte(int spclByte);

        [DllImport("AtJniIsp.dll")]
        public static extern IntPtr ispGetLastResult();

        [DllImport("AtJniIsp.dll")]
        public static extern int ispGetTaskCompletionPercent();

        [DllImport("AtJniIsp.dll")]
        public static extern int ispBlankCheckMemory();

        [DllImport("AtJniIsp.dll")]
        public static extern int ispEnterAppliMode(int rstPulse, UInt32 addr);

        [DllImport("AtJniIsp.dll")]
        public static extern int ispEraseDevice();

        [DllImport("AtJniIsp.dll")]
        public static extern void ispExit();

        [DllImport("AtJniIsp.dll")]
        public static extern int ispFillBufferAddrRange(UInt32 addrLo, UInt32 addrHi, IntPtr data);
        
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
        public static extern int ispParseHexFile([In, MarshalAs(UnmanagedType.LPStr)]string filePathName);

        [DllImport("AtJniIsp.dll")]
        public static extern int ispParseElfFile([In, MarshalAs(UnmanagedType.LPStr)]string filePathName);

        [DllImport("AtJniIsp.dll")]
        public static extern int ispProgramDevice();

        [DllImport("AtJniIsp.dll")]
        public static extern int ispProgramAddrRange(UInt32 addrLo, UInt32 addrHi, int forceAddRange);
        
        [DllImport("AtJniIsp.dll")]
        public static extern int ispSelectMemory(int memory);

        [DllImport("AtJniIsp.dll")]
        public static extern int ispVerifyDevice(UInt32 addrLo, UInt32 addrHi);

        [DllImport("AtJniIsp.dll")]
        public static extern int ispWriteHexFile(UInt32 addrLo, UInt32 addrHi, [In, MarshalAs(UnmanagedType.LPStr)]string filePathName, int format);

        /// <summary>
        /// Values go to ispSelectCommHardware as raw ints, so each number must stay exactly as it
        /// is.
        /// </summary>
        enum COMMHW
        {
            NO_HW_SELECTED = 0,
            RS232 = 1,
            USB_PORT = 2,
            ATMEL_RS232_CAN = 3,
            JANZ = 4,
            VECTOR = 5,
            IXXAT = 6,
            PEAK = 7,
            SYSTEC_USB_CAN = 8,
            USB_LPC = 9,
            USB_UART = 10,
            USB_SPI = 11
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr LoadLibrary(string lpFileName);

        MainForm m_mainform;
        /// <summary>
        /// Static and volatile so the polling loop on the UI thread sees the worker's write; it is
        /// reset to false before each worker starts.
        /// </summary>
        static volatile bool ThrdStop = false;
        /// <summary>
        /// Written by the worker before it sets ThrdStop, so once the poll loop ends this holds
        /// that worker's result.
        /// </summary>
        volatile int gResult;
        UInt32 prgmAddrLo = 0;
        UInt32 prgmAddrHi = 0;

        public FWUpgrade(MainForm mainform)
        {
            m_mainform = mainform;
        }

        /// <summary>
        /// Returns true only when every step succeeds, through restarting the device application.
        /// Each failure after ispInit calls ispExit before returning. Every library call counts a
        /// return of 1 as success.
        /// </summary>
        public bool doDFU()
        {
            string appPath = System.Windows.Forms.Application.StartupPath;
            string libName = appPath + "\\AtJniIsp.dll";
            if (!File.Exists(libName))
            {
                m_mainform.label1.Text = "Could not find the\n " + libName + "\n, Program quit";
                // This runs on the UI thread, so the label only repaints when messages are pumped.
                // The sleep keeps the message on screen before the form closes.
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(5000);
                return false;
            }
            // Loading the DLL by full path first makes the later DllImport calls bind to this
            // already loaded module.
            if (LoadLibrary(libName) == IntPtr.Zero)
            {
                m_mainform.label1.Text = "Loading Atmel library failed." + Marshal.GetLastWin32Error();
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(5000);
                return false;
            }
            if (ispInit() != 1)
            {
                ispExit();
                m_mainform.label1.Text = "ISP initialization failed.";
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(5000);
                return false;
            }
            if (ispSelectDevice("AT32UC3A0512") != 1)
            {
                ispExit();
                m_mainform.label1.Text = "Chip selection failed.";
                System.Windows.Forms.Application.DoEvents();
                return false;
            }
            if (ispSelectCommHardware((int)COMMHW.USB_PORT) != 1)
            {
                ispExit();
                m_mainform.label1.Text = "USB HW selection failed.";
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(5000);
                return false;
            }
            if (ispOpenUsbPort() != 1)
            {
                // The error code is read before ispExit, while the library still holds it.
                m_mainform.label1.Text = "USB port open failed. Error = " + ispGetLastError();
                ispExit();
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(5000);

                return false;
            }
            if (ispSelectMemory(0) != 1)
            {
                m_mainform.label1.Text = "Selecting flash failed. err = " + ispGetLastError();
                ispExit();
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(5000);
                return false;
            }

            string firmwareFile = System.Windows.Forms.Application.StartupPath + "\\ePad-visionFW.elf";
            if (File.Exists(firmwareFile))
            {
                m_mainform.label1.Text = "Parsing the firmware...";
                System.Windows.Forms.Application.DoEvents();
            }
            else
            {
                m_mainform.label1.Text = "Could not find the Firmware Image, utility program terminating.";
                System.Windows.Forms.Application.DoEvents();
                ispExit();
                System.Threading.Thread.Sleep(5000);
                return false;
            }
            if (ispParseElfFile(firmwareFile) != 1)
            {
                ispExit();
                m_mainform.label1.Text = "Parsing the firmware...failed.";
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(5000);
                return false;
            }
            m_mainform.label1.Text = "Parsing the firmware...done.";
            System.Windows.Forms.Application.DoEvents();
            // The bound comes back as a hex string through ispGetLastResult, not as the return
            // value. For example, "2000" parses to 0x2000 = 8192.
            ispGetBufferAddrLo();
            IntPtr pStr = ispGetLastResult();
            String val = Marshal.PtrToStringAnsi(pStr);
            prgmAddrLo = UInt32.Parse(val, System.Globalization.NumberStyles.HexNumber);
            ispGetBufferAddrHi();
            pStr = ispGetLastResult();
            val = Marshal.PtrToStringAnsi(pStr);
            prgmAddrHi = UInt32.Parse(val, System.Globalization.NumberStyles.HexNumber);

            m_mainform.label1.Text = "Erasing the flash...";
            System.Windows.Forms.Application.DoEvents();
            if (ispEraseDevice() != 1)
            {
                ispExit();
                m_mainform.label1.Text = "Erasing the flash...failed.";
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(3000);
                return false;
            }
            m_mainform.label1.Text = "Erasing the flash...done.";
            System.Windows.Forms.Application.DoEvents();
            // Flash is selected again after the erase so that programming writes memory 0.
            if (ispSelectMemory(0) != 1) ///re-select flash
            {
                ispExit();
                m_mainform.label1.Text = "Re-selecting the flash failed.";
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(3000);
                return false;
            }

            m_mainform.progressBar1.Minimum = 0;
            // Maximum is 99 and only readings below 100 are applied, because Value outside
            // Minimum..Maximum throws. The percent is rescaled to that range. For example, 49
            // gives 49/99*100 = 49.49, shown as 49, and 99 gives 100.
            m_mainform.progressBar1.Maximum = 99;
            m_mainform.progressBar1.Value = 0;
            m_mainform.progressBar1.Visible = true;
            // ispProgramDevice blocks, so it runs on a worker while this thread polls progress
            // every 200 ms.
            Thread threadProg = new Thread(doProgramming);
            // Must be cleared before Start, or a flag left set by an earlier worker would end the
            // loop at once.
            ThrdStop = false;
            threadProg.Start();
            m_mainform.label1.Text = "Programming the flash...";
            System.Windows.Forms.Application.DoEvents();
            Thread.Sleep(10);
            int n;
            while (!ThrdStop)
            {
                n = ispGetTaskCompletionPercent();
                if (n >= 0 && n < 100)
                {
                    m_mainform.progressBar1.Value = n;
                    int percent = (int)(((double)(m_mainform.progressBar1.Value - m_mainform.progressBar1.Minimum) / (double)(m_mainform.progressBar1.Maximum - m_mainform.progressBar1.Minimum)) * 100);
                    // Text drawn with CreateGraphics is not kept. The next paint of the bar erases
                    // it, so it is drawn again on each poll.
                    using (Graphics gr = m_mainform.progressBar1.CreateGraphics())
                    {
                        gr.DrawString(percent.ToString() + "%",
                            SystemFonts.DefaultFont, Brushes.Black,
                            new PointF(m_mainform.progressBar1.Width / 2 - (gr.MeasureString(percent.ToString() + "%", SystemFonts.DefaultFont).Width / 2.0F),
                            m_mainform.progressBar1.Height / 2 - (gr.MeasureString(percent.ToString() + "%", SystemFonts.DefaultFont).Height / 2.0F)));
                    }
                }
                Thread.Sleep(200);
            }
            if (gResult == 1)
            {
                m_mainform.label1.Text = "Programming the flash...done.";
                System.Windows.Forms.Application.DoEvents();
                // The worker has already stored gResult and set the flag, so this only waits for
                // it to exit.
                threadProg.Join();
            }
            else
            {
                m_mainform.label1.Text = "Programming the flash...failed.";
                System.Windows.Forms.Application.DoEvents();
                threadProg.Abort();
                ispExit();
                System.Threading.Thread.Sleep(3000);
                return false;
            }

            m_mainform.progressBar1.Minimum = 0;
            // Verify readings may reach 100, so the range is 0..100 here and the percent equals
            // the reading.
            m_mainform.progressBar1.Maximum = 100;
            m_mainform.progressBar1.Value = 0;
            Thread threadVerify = new Thread(doVerifying);
            ThrdStop = false;
            threadVerify.Start();
            m_mainform.label1.Text = "Verifying the flash...";
            System.Windows.Forms.Application.DoEvents();
            Thread.Sleep(10);
            int k;
            while (!ThrdStop)
            {
                k = ispGetTaskCompletionPercent();
                if (k >= 0 && k <= 100)
                {
                    m_mainform.progressBar1.Value = k;
                    int percent = (int)(((double)(m_mainform.progressBar1.Value - m_mainform.progressBar1.Minimum) / (double)(m_mainform.progressBar1.Maximum - m_mainform.progressBar1.Minimum)) * 100);
                    using (Graphics gr = m_mainform.progressBar1.CreateGraphics())
                    {
                        gr.DrawString(percent.ToString() + "%",
                            SystemFonts.DefaultFont, Brushes.Black,
                            new PointF(m_mainform.progressBar1.Width / 2 - (gr.MeasureString(percent.ToString() + "%", SystemFonts.DefaultFont).Width / 2.0F),
                            m_mainform.progressBar1.Height / 2 - (gr.MeasureString(percent.ToString() + "%", SystemFonts.DefaultFont).Height / 2.0F)));
                    }
                }
                Thread.Sleep(200);
            }
            if (gResult == 1)
            {
                m_mainform.label1.Text = "Verifying the Flash...passed.";
                System.Windows.Forms.Application.DoEvents();
                threadVerify.Join();
            }
            else
            {
                m_mainform.label1.Text = "Verifying the flash...failed.";
                System.Windows.Forms.Application.DoEvents();
                ispExit();
                System.Threading.Thread.Sleep(3000);
                return false;
            }

            m_mainform.progressBar1.Visible = false;

            // Passes 1 for rstPulse and start address 0. The library session is still closed
            // afterwards.
            if (ispEnterAppliMode(1, 0x00000000) != 1)
            {
                m_mainform.label1.Text = "Failed to start the device application.";
                System.Windows.Forms.Application.DoEvents();
                ispExit();
                System.Threading.Thread.Sleep(3000);
                return false;
            }

            ispExit();



            return true;
        }

        public void doProgress()
        {
            while (!ThrdStop)
            {
                ispGetTaskCompletionPercent();
                Thread.Sleep(200);
            }
        }
        /// <summary>
        /// Runs on the worker thread. The result must be stored before ThrdStop is set, because the
        /// poll loop reads gResult as soon as it sees the flag.
        /// </summary>
        public void doProgramming()
        {
            gResult = ispProgramDevice();
            ThrdStop = true;
        }
        public void doVerifying()
        {
            // Verifies only the address range taken from the parsed image, so flash outside that
            // range is not compared.
            gResult = ispVerifyDevice(prgmAddrLo, prgmAddrHi);
            ThrdStop = true;
        }
    }
}
