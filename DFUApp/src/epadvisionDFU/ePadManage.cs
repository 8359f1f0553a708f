using System;
using System.Management;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Threading ;
using System.Runtime.InteropServices ;
using System.Windows.Forms; 
namespace epadvisionDFU
{
    /// <summary>
    /// Watches WMI USB plug and unplug events for one VID/PID pair and installs the DFU driver when
    /// the pad leaves. Several fields are static, so every instance shares them.
    /// </summary>
    public class ePadManage
    {
        #region members
        private const int WM_EPAD_ADDED = 0x0490;
        private const int WM_EPAD_REMOVED = 0x04A0;
        private const int ERROR_SUCCESS = 0;
        /// <summary>
        /// The removal watcher, which USBRemoved stops and disposes; wAdd is the addition watcher.
        /// </summary>
        private static ManagementEventWatcher w = null;
        private static ManagementEventWatcher wAdd = null;
        private int m_pid, m_vid;
        static string targetStr;
        /// <summary>
        /// Manual reset, and nothing here resets it, so once set it stays signalled until the next
        /// constructor replaces it. Waiters holding the old instance are not signalled by the new
        /// one.
        /// </summary>
        static public  ManualResetEvent atmelEvent ;
        public static bool stopflag = false;
        #endregion
        [DllImport(@"DIFxAPI.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int DriverPackageInstall([MarshalAs(UnmanagedType.LPTStr)] string DriverPackageInfPath,
          int Flags, // DRIVER_PACKAGE_FORCE	= 0x00000001
          IntPtr pInstallerInfo, // NULL
          ref bool pNeedReboot);
        [DllImport(@"DIFxAPI.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int DriverPackageUninstall([MarshalAs(UnmanagedType.LPTStr)] string DriverPackageInfPath,
            int Flags, // DRIVER_PACKAGE_FORCE	= 0x00000001
            IntPtr pInstallerInfo, // NULL
            ref bool pNeedReboot);


        [DllImport(@"DIFxAPI.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int DriverPackageGetPath(
            [MarshalAs(UnmanagedType.LPTStr)] string DriverPackageInfPath,
            [MarshalAs(UnmanagedType.LPTStr)] StringBuilder pDestInfPath, //can NOT be null!!! must have enough buffer size allocated.
            ref int pNumOfChars);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr LoadLibrary(string lpFileName);
  
        /// <summary>
        /// Set to true on a matching removal and to false on a matching addition.
        /// </summary>
        public static bool Stopflag
        {


            set { stopflag = value; }
            get { return stopflag; }
        }
        public ePadManage(int pid, int vid)
        {
            m_pid = pid;
            m_vid = vid;
            // Static, so the last constructed instance decides the match for all. The extra "0"
            // fits three-digit VIDs: vid 0x3EB, pid 0x2FF8 gives "VID_03EB&PID_2FF8". A four-digit
            // VID yields five digits and never matches.
            targetStr = "VID_0" + m_vid.ToString("X") + "&PID_" + m_pid.ToString("X");
            atmelEvent = new ManualResetEvent(false);

        }

        /// <summary>
        /// Expects the inf beside the executable. Returns false without calling DIFxAPI if it is
        /// missing, and true only on ERROR_SUCCESS.
        /// </summary>
        public static bool AtmelDFUDriverinst()
        {
            string strInfFilePath ;
            strInfFilePath = Application.StartupPath + "\\atmel_usb_dfu.inf";
            if (!File.Exists(strInfFilePath))
            {
                Trace.Write("inf does not exist!");
                return false;
            }

            // The sum passed is 0x14.
            int Flags = 0x00000010 + 0x00000004; //DRIVER_PACKAGE_FORCE (0x00000001);  PNP_INSTALL (0x00000002);  INSTALL_IN_USE (0x00000010);
            bool bNeedReboot = false;
            Trace.Write("AtmelDFUDriverinst infFile = " + strInfFilePath);
            var result = DriverPackageInstall(strInfFilePath, Flags, IntPtr.Zero, ref bNeedReboot);
            string resultstr = string.Format("DriverPackageInstall return = {0:x8}", result);
            Trace.WriteLine(resultstr);
            bool returnvalue = false;
            if (result == ERROR_SUCCESS) returnvalue = true;
            Trace.Write( "DriverPackageInstall return = "+returnvalue);
            return returnvalue;
               
        }
        /// <summary>
        /// True only when DriverPackageGetPath returns ERROR_SUCCESS, possibly after one retry with
        /// the size it reported.
        /// </summary>
        public static bool AtmelDFUDriverinstQuery()
        {

            /*
            Parameters
            DriverPackageInfPath
            [in] The fully qualified path to a driver package .inf file. The INF does not have to be in a persistent location because the driver store copies the INF file and all associated files, including its catalog file. This copied INF file is now referred to as the published driver package. If the driver package is already present in the driver store then reinstalling the driver package results in any configured devices using the new INF file.
            pDestInfPath
            [out, optional] A pointer to a location to receive the driver package .inf file name. This file name is the file name of the .inf file copied into the driver store by DriverPackageInstall() and is the file name a device installer uses to install the device. This path can be used if cleanup needs to happen on the driver package installed.
            If this operation fails, the function does not store anything at the address given by this parameter.
            pNumOfChars
            [in, out] A pointer to a location to receive the number of characters stored to the pDestInfPath parameter. This parameter returns the required buffer size if pDestInfPath is insufficient to store resulting value. If the function fails with GetLastError returning ERROR_INSUFFICIENT_BUFFER, the required size, in characters, of the pDestInfPath buffer is returned in the variable pointed to by this parameter.
*/
            Trace.Write("AtmelDFUDriverinstQuery... = ");
            string strInfFilePath;
            strInfFilePath = Application.StartupPath + "\\atmel_usb_dfu.inf";
            if (!File.Exists(strInfFilePath))
            {
                Trace.Write("inf does not exist!");
                return false;
            }
            int NumOfChars = 256;
            // A 256-character buffer, matching NumOfChars.
            StringBuilder retDestValue = new StringBuilder(NumOfChars);
            var GetInstResult = DriverPackageGetPath (strInfFilePath,retDestValue ,ref NumOfChars );
            Trace.Write("GetPath 1 GetInstResult = " + GetInstResult);

            //If the function fails with GetLastError returning ERROR_INSUFFICIENT_BUFFER, the required size, in characters, of the pDestInfPath buffer is returned in the variable pointed to by this parameter.
            if (GetInstResult == 122)
            {
                // Grows the buffer to the required size.
                retDestValue.EnsureCapacity(NumOfChars);
                Trace.Write("infFile =" + strInfFilePath);
                Trace.Write("DriverInstalledPath = " + retDestValue );
                GetInstResult = DriverPackageGetPath(strInfFilePath, retDestValue, ref NumOfChars);
                Trace.Write("GetPath GetInstResult = " + GetInstResult);
            }
            bool returnvalue = false;
            if (GetInstResult == ERROR_SUCCESS) returnvalue = true;
            Trace.Write(" AtmelDFUDriverinstQuery return "+returnvalue);
            return returnvalue;

        }
        public void monitor()
        {
            string  DLLPath= Application .StartupPath +"\\DIFxAPI.dll";
            // Loading the copy beside the executable first makes the DllImport calls bind to that
            // module. The handle is never freed, so it stays loaded.
            IntPtr pDll = LoadLibrary(DLLPath);
            if (pDll == IntPtr.Zero)
                Trace.WriteLine("Failed to load DIFxAPI.dll");
            USBRemoveHandler ();
        }
        private void USBRemoveHandler()
        {
            // set the scope of this overall contract to the CIMV2 root. you can 
            // change this to point listening to a remote computer.
            ManagementScope theScope = new ManagementScope(@"root\CIMV2");
            theScope.Options.EnablePrivileges = true;

            try
            {

                // set up the new query that specifies the InstanceDeletionEvent
                WqlEventQuery query_removeusb = new WqlEventQuery();
                query_removeusb.EventClassName = "__InstanceDeletionEvent";
                // WMI polls at this interval, so events can arrive up to three seconds late.
                query_removeusb.WithinInterval = new TimeSpan(0, 0, 3);
                query_removeusb.Condition = @"TargetInstance ISA 'Win32_USBControllerdevice'";

                w = new ManagementEventWatcher(theScope, query_removeusb);

                // register a callback function for when the event fires
                w.EventArrived += new EventArrivedEventHandler(USBRemoved);

                // begin listening for events
                w.Start();
            }
            // if there is a problem, close down the watcher
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);
                if (w != null)
                {

                    w.Stop();
                    w.Dispose();
                }

            }

        }


        /// <summary>
        /// Starts situation that will monitor when ePadx500 have been added.
        /// </summary>
        public void AddInsertUSBHandler()
        {
            // set the scope of this overall contract to the CIMV2 root. you can 
            // change this to point listening to a remote computer.
            ManagementScope theScope = new ManagementScope(@"root\CIMV2");
            theScope.Options.EnablePrivileges = true;

            try
            {
                // set up the new query that specifies the InstanceCreationEvent
                WqlEventQuery query = new WqlEventQuery();
                query.EventClassName = "__InstanceCreationEvent";
                query.WithinInterval = new TimeSpan(0, 0, 3);
                query.Condition = @"TargetInstance ISA 'Win32_USBControllerdevice'";

                wAdd = new ManagementEventWatcher(theScope, query);

                // register a callback function for when the event fires
                wAdd.EventArrived += new EventArrivedEventHandler(USBAdded);

                // begin listening for events
                wAdd.Start();
            }
            // if there is a problem, close down the watcher
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);
                if (wAdd != null)
                {
                    wAdd.Stop();
                    wAdd.Dispose();
                }
            }
        }


        public int ProcessEvent(EventArrivedEventArgs e)
        {
            int ret = 0;
            bool Found = false;

            try
            {
                PropertyData pd = e.NewEvent.Properties["TargetInstance"];

                // the Value property will contain the WMI object of the pluged in device
                if (pd != null)
                {
                    ManagementBaseObject deviceWmi = pd.Value as ManagementBaseObject;

                    if (deviceWmi != null)
                    {
                        // A null Dependent makes ToString throw. The catch below then returns 0.
                        Object o = deviceWmi.Properties["Dependent"].Value;
                        
                        // if this object is a USB device then get the various details.
                        // USB WMI device don't always have a family or manufacturer.
                        string inputstr = o.ToString();
                        System.Diagnostics.Trace.WriteLine("dependent = " + inputstr);
                        int index;
                        string deviceId = null;
                        index = inputstr .IndexOf ("USB");
                        // Anything before "USB" is dropped, so deviceId always starts with "USB".
                        if (index>0 )
                        {
                           deviceId = inputstr.Substring (index);
                            Found = true;
                        }

                        System.Diagnostics.Trace.WriteLine ("before deviceId "+ deviceId );
                        if (deviceId != null && deviceId.Length>0)
                            {
                                
                                // The key in the reference path has escaped backslashes. Each pass
                                // halves a run of them: four become two, then one.
                                deviceId = deviceId.Replace("\\\\", "\\");
                                deviceId = deviceId.Replace("\\\\", "\\");
                                // Strips the closing quote and any trailing backslashes of the
                                // path.
                                deviceId = deviceId.TrimEnd("\\\"".ToCharArray());
                                index = deviceId.IndexOf(targetStr);
                                // deviceId starts with "USB", so a real match is never at position
                                // 0.
                                if (index > 0)
                                {
                                    if (Found)
                                    {
                                        ret = 1;
                                        Found = false;
                                    }
                                }
                                System.Diagnostics.Trace.WriteLine("after deviceId " + deviceId);
                                // Checked after the target test, so this ID gives 2 even if 1 was
                                // set. USBAdded acts only on 1 and USBRemoved only on 2.
                                index = deviceId.IndexOf(@"VID_04DF&PID_0038");
                                if (index > -1)
                                {
                                    ret = 2;
                                }
                            }
                    }
                }
            }
            catch (Exception ex)
            {
                
                System.Diagnostics.Trace.WriteLine("ePadManage:"+ ex.Message);
            }
            Trace .WriteLine ("return "+ ret );
            return ret;
        }
        public void USBAdded(object sender, EventArrivedEventArgs e)
        {
            int ret =ProcessEvent(e);
            if (ret == 1)
            {
                System.Diagnostics.Trace.WriteLine("Got a device added, Stopflag was " + Stopflag.ToString());
                 Stopflag = false;

                atmelEvent.Set();
            }
        }
        /// <summary>
        /// Runs on the WMI callback thread.
        /// </summary>
        public void USBRemoved(object sender, EventArrivedEventArgs e)
        {
            int ret = ProcessEvent(e);
            if ( ret == 2)
            {
                
                   System.Diagnostics.Trace.WriteLine("Got a device removed, Stopflag was " + Stopflag.ToString());
                    Stopflag = true;
                    // Gives the pad time to come back in bootloader mode before Win32_PnPEntity is
                    // searched for targetStr.
                    System.Threading.Thread.Sleep(1000);
                    System.Diagnostics.Trace.WriteLine ("calling QueryUSBHub ");
                    bool driverFound = QueryUSBHub();
                    if(driverFound)
                    {
                        driverFound = AtmelDFUDriverinstQuery();
                        System.Diagnostics.Trace.WriteLine("Atmel DriverInstQuery return  " + driverFound);
                    }

                    // Reached when the device was not found or the driver query failed. The
                    // certificate result does not gate the install; the event is set only if the
                    // install succeeds.
                    if (!driverFound)
                    {
                        System.Diagnostics.Trace.WriteLine("calling Add Cert to TrustedPublisher");
                        AddCertToTrustedPublisher();
                        bool installed = AtmelDFUDriverinst();
                        System.Diagnostics.Trace.WriteLine("install DFUDriver return " + installed);
                        if (installed)
                        {
                            atmelEvent.Set();
                        }
                        
                    }
                    else
                    {
                        atmelEvent.Set();
                        Trace.WriteLine("Driver Installed.");
                    }
                    // The watcher ends after the first matching removal, so later removals are not
                    // handled.
                    w.Stop();
                    w.Dispose();

            }
        }




        public bool QueryUSBHub()
        {
            bool returnvalue = false;
            ManagementScope scope = new ManagementScope(@"root\CIMV2");
            ObjectQuery objQuery = new ObjectQuery("select * from Win32_PnPEntity");
            ManagementObjectSearcher MOS = new ManagementObjectSearcher(scope, objQuery);
            ManagementObjectCollection MOC = MOS.Get();
            Trace.WriteLine("looking for targetStr=" + targetStr);
            foreach (ManagementObject MO in MOC)
            {
                string refMO = MO.ToString();
                MO.Dispose();

                // ManagementObject.ToString returns the object's WMI path, which carries the
                // DeviceID key. Contains is case-sensitive.
                if (refMO.Contains(targetStr))
                {
                    Trace.WriteLine("QueryUSBHub got it, set to true!!!");
                    returnvalue = true;
                    break;
                }

            }
            MOC.Dispose();
            MOS.Dispose();

            return returnvalue;

        }

        public bool ScanAtmelDevice()
        {
            // devcon must be found on the PATH or in the working directory.
            string cmd =@"devcon find USB\*03EB*2FF8*";
            ProcessStartInfo info = new ProcessStartInfo("cmd", "/c " + cmd);
            info.RedirectStandardOutput = true;
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            Process p = new Process();
            p.StartInfo = info;
            p.Start();
            // Blocks until the child process closes its output.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            p.Dispose();
            bool ret = false;
            if (output.Contains (@"USB\VID_03EB&PID_2FF8"))
                ret = true;
               return ret;

        }

        public bool AddCertToTrustedPublisher()
        {
            // The .cer path is relative, so it resolves against the current working directory, not
            // Application.StartupPath.
            string cmd = "certutil -addstore \"TrustedPublisher\" atmel_driver.cer";
            ProcessStartInfo info = new ProcessStartInfo("cmd", "/c " + cmd);
            info.RedirectStandardOutput = true;
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            Process p = new Process();
            p.StartInfo = info;
            p.Start();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            p.Dispose();
            bool ret = false ;
            // Success is read only from the output text; the exit code is not checked.
            if (output.Contains("successfully"))
                     ret = true;
            return ret;
        }
    }


}
