// Stand-in for the pad's SDK: only the members that DFUApp's FWUpgrade calls. The pads are the
// normal-mode lines (USB\VID_04DF&PID_0038\<serial>) of the bus file named by EPAD_USB.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Interlink.ePad.ePadCore
{
    public class ePadException : Exception
    {
        public ePadException(string message) : base(message)
        {
        }
    }
}

namespace Interlink.ePad.ePadVision
{
    using Interlink.ePad.ePadCore;

    public class ePadVision
    {
        const string NormalId = @"USB\VID_04DF&PID_0038\";
        const string BootId = @"USB\VID_03EB&PID_2FD0\";

        string m_serial;
        bool m_upgrade;

        static string[] Bus()
        {
            string name = Environment.GetEnvironmentVariable("EPAD_USB");
            return name != null && File.Exists(name) ? File.ReadAllLines(name) : new string[0];
        }

        static List<string> Pads()
        {
            return Bus().Where(l => l.StartsWith(NormalId)).Select(l => l.Substring(NormalId.Length)).ToList();
        }

        public int DeviceCount
        {
            get { return Pads().Count; }
        }

        public void Open(int index)
        {
            List<string> pads = Pads();
            if (index < 0 || index >= pads.Count)
                throw new ePadException("No ePad-vision device at index " + index);
            m_serial = pads[index];
            m_upgrade = false;
        }

        public string SerialNumber
        {
            get { return Opened(); }
        }

        public void SetFWUpgrade(bool enable, string id)
        {
            Opened();
            m_upgrade = enable;
        }

        /// <summary>
        /// With the upgrade flag set the pad comes back in its bootloader; either way the handle
        /// is no longer usable.
        /// </summary>
        public void RebootDevice()
        {
            string serial = Opened();
            if (m_upgrade)
            {
                string name = Environment.GetEnvironmentVariable("EPAD_USB");
                File.WriteAllLines(name, Bus().Select(l => l == NormalId + serial ? BootId + serial : l));
            }
            m_serial = null;
        }

        public void Close()
        {
            m_serial = null;
        }

        string Opened()
        {
            if (m_serial == null || !Pads().Contains(m_serial))
                throw new ePadException("The ePad-vision device is not open");
            return m_serial;
        }
    }
}
