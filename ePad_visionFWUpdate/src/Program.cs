/*
 * Runs a firmware update by unpacking the embedded tools and driver files into a fixed folder
 * under the user's roaming application data, then launching DFUApp.exe from there with this
 * program's own command-line arguments. Before the launch it installs a Java runtime if none is
 * registered and adds an App Paths entry for flip.exe pointing at the folder. After DFUApp exits,
 * it undoes only what this run did: the flags flipKeyAdded and bInstJRE decide whether the
 * registry key is deleted and the runtime uninstalled. It then deletes the folder and restores
 * PATH.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using Microsoft.Win32;
using System.Threading;
using System.Linq;

namespace ePad_visionFWUpdate
{
    static class Program
    {
            
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            //have we already started?
            bool result;
            // result is true only when this call created the named mutex, so a second concurrent
            // instance gets false, skips the whole body and exits without any message.
            System.Threading.Mutex mutex = new System.Threading.Mutex(false, @"F08B6907-D128-4a56-A405-F4BB50154E7E", out result);
                
            bool flipKeyAdded = false;        
            if (result) {

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                bool bInstJRE = false;
                // No message loop runs yet, so Update forces the window to paint now; the window
                // is closed on the early return and again just before DFUApp starts.
                StatusMsg msg = new StatusMsg("Initializing firmware update.\n\nThis will take a few minutes...");                                 
                msg.Show();
                msg.Update();
             
                //check pointer to determine bitness of operating system
                bool bitness64 = false;                
                // IntPtr.Size is 8 only in a 64-bit process, so a 32-bit build on 64-bit Windows
                // takes the 32-bit branches below.
                if (IntPtr.Size == 8) {
                    bitness64 = true;
                }

                string appPath = GetWorkingFolder();
                if (appPath == null) {
                    msg.Close();
                    return;
                }


                // The subfolder name is fixed, so a folder left from an earlier run is found and
                // deleted before extraction starts.
                string wrkDir = appPath + @"\8AF76FC1-6849-4346-BF08-1ECEEA98CF1F";
                string binPath = wrkDir + @"\bin";
                string partPath = binPath + @"\PartDescriptionFiles";
                string protoPath = binPath + @"\ProtocolDescriptionFiles";
                string amd64Path = binPath + @"\amd64";
                string x86Path = binPath + @"\x86";
                        
                if (Directory.Exists(wrkDir)) {                                        
                    Directory.Delete(wrkDir, true);
                }

                //write everything we need to a temporary folder                
                Directory.CreateDirectory(wrkDir);
                Directory.CreateDirectory(binPath);
                Directory.CreateDirectory(partPath);
                Directory.CreateDirectory(protoPath);
                Directory.CreateDirectory(amd64Path);
                Directory.CreateDirectory(x86Path);

                // PATH is changed only for this process and the processes it starts, and gets
                // wrkDir rather than binPath; the old value in sPath is put back at the end.
                string sPath = Environment.GetEnvironmentVariable("PATH");
                string newPath = sPath + ";" + wrkDir;
                Environment.SetEnvironmentVariable("PATH", newPath);
                
                // The return values are not checked, so a failed write is only printed to the
                // console and extraction carries on with the next file.
                writeResourceToFile(Properties.Resources.AtJniIsp, binPath + @"\AtJniIsp.dll");
                writeResourceToFile(Properties.Resources.AtLibUsbDfu, binPath + @"\AtLibUsbDfu.dll");        
                writeResourceToFile(Properties.Resources.ePad_visionDFU, binPath + @"\atmel_usb_dfu.inf");
                writeResourceToFile(Properties.Resources.ePad_visionDFUcat, binPath + @"\atmel_usb_dfu.cat");
                writeResourceToFile(Properties.Resources.ePad_visionFW, binPath + @"\ePad-visionFW.elf");
                writeResourceToFile(Properties.Resources.atmel_driver, binPath + @"\atmel_driver.cer");
                
                writeResourceToFile(Properties.Resources.libusb0, x86Path + @"\libusb0_x86.dll");
                writeResourceToFile(Properties.Resources.libusb01, x86Path + @"\libusb0.sys");
                
                writeResourceToFile(Properties.Resources.libusb0_x64, amd64Path + @"\libusb0.dll");
                writeResourceToFile(Properties.Resources.libusb0_x641, amd64Path + @"\libusb0.sys");
                             
                writeResourceToFile(Properties.Resources.msvcr71, binPath + @"\msvcr71.dll");

                // Only the 64-bit branch also writes ProgramEpadFW.exe; both branches produce
                // DIFxAPI.dll and DFUApp.exe under the same names.
                if (bitness64 == true) {
                    writeResourceToFile(Properties.Resources.DIFxAPIx64, binPath + @"\DIFxAPI.dll");                                                     
                    writeResourceToFile(Properties.Resources.DFUApp_x64, binPath + @"\DFUApp.exe");
                    writeResourceToFile(Properties.Resources.PEpadFW, binPath + @"\ProgramEpadFW.exe");
                } else {
                    writeResourceToFile(Properties.Resources.DIFxAPIx86, binPath + @"\DIFxAPI.dll");
                    writeResourceToFile(Properties.Resources.DFUApp_x86, binPath + @"\DFUApp.exe");
                }
                 
                
                writeResourceToFile(Properties.Resources.flip, binPath + @"\flip.exe");  
                writeResourceToFile(Properties.Resources.util, binPath + @"\util.jar");
                writeResourceToFile(Properties.Resources.jre_6u11_windows_i586_p_s, binPath + @"\jre_6u11_windows_i586_p_s.exe");
                writeResourceToFile(Properties.Resources.AT32UC3A0512, partPath + @"\AT32UC3A0512.xml");
                writeResourceToFile(Properties.Resources.part, partPath + @"\part.dtd");
                writeResourceToFile(Properties.Resources.USB_DFU_00, protoPath + @"\USB_DFU_00.xml");
                writeResourceToFile(Properties.Resources.USB_DFU_01, protoPath + @"\USB_DFU_01.xml");
                writeResourceToFile(Properties.Resources.USB_DFU_02, protoPath + @"\USB_DFU_02.xml");
                writeResourceToFile(Properties.Resources.protocol, protoPath + @"\protocol.dtd");

                //is the Java runtime installed? because we need it to run flip.exe                
                //a 32-bit process sees the 32-bit runtime's key without Wow6432Node, which 32-bit Windows lacks
                string jreKey = bitness64 ? @"SOFTWARE\Wow6432Node\JavaSoft\Java Runtime Environment" : @"SOFTWARE\JavaSoft\Java Runtime Environment";
                RegistryKey rkMachine = Registry.LocalMachine.OpenSubKey(jreKey);
                RegistryKey rkUser = Registry.CurrentUser.OpenSubKey(jreKey);
                // The silent installer runs only when neither the machine nor the user hive has
                // the runtime key, and WaitForExit keeps the update from starting before it
                // finishes; bInstJRE marks the runtime for removal afterwards.
                if (rkMachine == null && rkUser == null) {
                    ProcessStartInfo jreInst = new ProcessStartInfo("jre_6u11_windows_i586_p_s.exe", "/s /v\"/qn ADDLOCAL=jrecore\"");
                    jreInst.CreateNoWindow = true;
                    jreInst.WorkingDirectory = binPath;
                    Process p = Process.Start(jreInst);
                    p.WaitForExit();
                    bInstJRE = true;
                }
                if (rkMachine != null) rkMachine.Close();
                if (rkUser != null) rkUser.Close();

                //is the key to auto launch flip.exe already set?
                String subKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\flip.exe";
                RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey);                
                // An existing key is left untouched and flipKeyAdded stays false, so a key this
                // program did not create is never deleted below.
                if (key == null) {
                    
                    key = Registry.LocalMachine.CreateSubKey(subKey);
                    if (key != null) {
                        key.Close();
                        key = Registry.LocalMachine.OpenSubKey(subKey, true);
                        key.SetValue("Path", wrkDir);
                        flipKeyAdded = true;
                    }
                }                
                if (key != null) key.Close();
                
                // Arguments after the executable name are joined with single spaces, e.g. "-a" and
                // "b" build " -a b", which Trim turns into "-a b".
                string args = "";
                foreach (string s in Environment.GetCommandLineArgs().Skip(1)) {
                    args = args + " " + s;
                }
                args = args.Trim();


                ProcessStartInfo dfuApp = new ProcessStartInfo("DFUApp.exe", args);
                
                dfuApp.CreateNoWindow = true;
                dfuApp.WorkingDirectory = binPath;
                // Without the shell, the executable name is not looked up in WorkingDirectory,
                // which is why the current directory is switched to binPath before Process.Start.
                dfuApp.UseShellExecute = false;

                msg.Close();
                string currentDirectory = Environment.CurrentDirectory;
                // The finally block restores the current directory whether DFUApp started or
                // threw; the message box shows any start error.
                try {
                    Environment.CurrentDirectory = dfuApp.WorkingDirectory;

                    Process dfu = Process.Start(dfuApp);

                    dfu.WaitForExit();
                    
                } catch (Exception e) {
                    MessageBox.Show(e.Message, "ePad-visionFWUpdate", MessageBoxButtons.OK);
                    Application.Exit();
                } finally {
                    Environment.CurrentDirectory = currentDirectory;
                }

                // Runs after DFUApp has exited, since WaitForExit above blocks until then.
                if (flipKeyAdded) {
                    Registry.LocalMachine.DeleteSubKey(subKey);                    
                }


                if (bInstJRE == true) {
                    // Runs only when this program installed the runtime itself, so a runtime that
                    // was already present stays installed.
                    ProcessStartInfo jreUnInst = new ProcessStartInfo("msiexec.exe", "/qn /x {26A24AE4-039D-4CA4-87B4-2F83216011F0}");
                    jreUnInst.CreateNoWindow = true;
                    Process p = Process.Start(jreUnInst);
                    p.WaitForExit();
                }

                // The one-second pause comes before the recursive delete of the folder that holds
                // all extracted files, including DFUApp.exe.
                Thread.Sleep(1000);
                Directory.Delete(wrkDir, true);

                Environment.SetEnvironmentVariable("PATH", sPath);                         
            }
            //keeps the single-instance mutex alive until the end
            GC.KeepAlive(mutex);

        }

        
        /// <summary>
        /// Returns the per-user roaming application data folder; Main builds every working path
        /// under it.
        /// </summary>
        static string GetWorkingFolder()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        }

        /// <summary>
        /// FileMode.Create truncates or creates the file, so a rerun overwrites the earlier copy;
        /// returns true only when the write and close finish without an exception.
        /// </summary>
        public static bool writeResourceToFile(byte[] buff, string fileName)
        {
            bool result = false;

            try
            {
                using (FileStream wrFile = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite))
                {
                    BinaryWriter writer = new BinaryWriter(wrFile);
                    writer.Write(buff);
                    writer.Close();
                }
                result = true;
            }

            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }

            return result;
        }

        /// <summary>
        /// Text variant for resources typed as strings; StreamWriter with only a path writes UTF-8
        /// and replaces any existing file, and errors are handled as in the byte overload.
        /// </summary>
        public static bool writeResourceToFile(string buff, string fileName)
        {
            bool result = false;
            // Write out the strings
            try
            {
                using (System.IO.StreamWriter file = new System.IO.StreamWriter(fileName))
                {
                    file.Write(buff);                    
                }
                result = true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }

            return result;
        }
    
    }
}
