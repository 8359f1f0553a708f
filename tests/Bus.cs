using System;
using System.IO;

namespace Tests
{
    /// <summary>
    /// The USB bus of the stand-ins: the file named by EPAD_USB, one plugged-in device a line.
    /// </summary>
    static class Bus
    {
        public const string Normal = @"USB\VID_04DF&PID_0038\0123456789ABCDEF";
        public const string Boot = @"USB\VID_03EB&PID_2FD0\0123456789ABCDEF";
        public const string Other = @"USB\VID_046D&PID_C077\5&1A2B3C4D&0&1";

        static readonly string file = Path.Combine(Path.GetTempPath(), "epad-usb-" + Guid.NewGuid().ToString("N") + ".txt");

        static Bus()
        {
            Environment.SetEnvironmentVariable("EPAD_USB", file);
        }

        public static void Plug(params string[] devices)
        {
            File.WriteAllLines(file, devices);
        }

        public static string[] Devices()
        {
            return File.ReadAllLines(file);
        }
    }
}
