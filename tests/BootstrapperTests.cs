/*
 * Two tests of the bootstrapper. One runs the built executable through the stubs/run script under
 * sh. While it runs, the test checks that the payload is unpacked into the bin folder. After it
 * exits, the test checks that the folder, the App Paths key and any change to the bus are gone.
 * The other test calls writeResourceToFile directly, with both its byte and text overloads.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class BootstrapperTests
    {
        [Fact]
        public void UnpacksRunsDFUAppAndCleansUp()
        {
            // The pad starts in normal mode beside another device, and the last assert requires
            // the bus to read exactly the same after the whole run.
            Bus.Plug(Bus.Other, Bus.Normal);
            string bin = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "8AF76FC1-6849-4346-BF08-1ECEEA98CF1F", "bin");
            string appPaths = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\flip.exe";
            string run = Path.Combine(Application.StartupPath, "..", "..", "stubs", "run");
            ProcessStartInfo start = new ProcessStartInfo("sh", "\"" + run + "\" \"" + Path.Combine(Application.StartupPath, "ePad-visionFWUpdate.exe") + "\"");
            start.UseShellExecute = false;

            using (Process bootstrapper = Process.Start(start))
            {
                DateTime end = DateTime.Now.AddSeconds(20);
                // Waits at most 20 seconds for DFUApp.exe. On timeout the loop ends quietly, and
                // the folder asserts below fail instead.
                while (!File.Exists(Path.Combine(bin, "DFUApp.exe")) && DateTime.Now < end)
                    Thread.Sleep(100);
                // These checks run while the bootstrapper is still alive, before it deletes what
                // it unpacked.
                foreach (string part in new[] { "PartDescriptionFiles", "ProtocolDescriptionFiles", "amd64", "x86" })
                    Assert.True(Directory.Exists(Path.Combine(bin, part)), part);
                Assert.True(File.Exists(Path.Combine(bin, "ePad-visionFW.elf")));
                Assert.True(bootstrapper.WaitForExit(60000));
            }

            // The GUID folder that holds bin must be gone as well, not just bin.
            Assert.False(Directory.Exists(Path.GetDirectoryName(bin)));
            Assert.Null(Registry.LocalMachine.OpenSubKey(appPaths));
            Assert.Equal(new[] { Bus.Other, Bus.Normal }, Bus.Devices());
        }

        [Fact]
        public void WritesResourcesToFilesItCanCreate()
        {
            string file = Path.GetTempFileName();
            // The random folder is never created, so a write there has to fail, and each overload
            // must report that by returning false.
            string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "file");
            try
            {
                Assert.True(ePad_visionFWUpdate.Program.writeResourceToFile(new byte[] { 0x7F, 0x45, 0x4C, 0x46 }, file));
                Assert.Equal(new byte[] { 0x7F, 0x45, 0x4C, 0x46 }, File.ReadAllBytes(file));
                // The text overload overwrites the same file, which now held four bytes, and the
                // file must then hold exactly the string.
                Assert.True(ePad_visionFWUpdate.Program.writeResourceToFile("<!ELEMENT part ANY>", file));
                Assert.Equal("<!ELEMENT part ANY>", File.ReadAllText(file));

                Assert.False(ePad_visionFWUpdate.Program.writeResourceToFile(new byte[] { 1 }, missing));
                Assert.False(ePad_visionFWUpdate.Program.writeResourceToFile("text", missing));
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
