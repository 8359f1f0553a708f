/*
 * Tests of DFUApp's FWUpgrade and of ePadManage, run against the stubbed bus. Each test writes the
 * bus file with Bus.Plug, then either runs Upgrade or doDFU on a new form and checks label2's last
 * text and the bus lines, or drives ePadManage's watchers by rewriting the file and waits on its
 * static atmelEvent. xUnit calls Dispose after each test, and that clears the static watchers
 * between tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DFUApp;
using epadvisionDFU;
using Xunit;

namespace Tests
{
    public class DFUAppTests : IDisposable
    {
        /// <summary>
        /// A watcher left running would still see the next test's bus changes.
        /// </summary>
        public void Dispose()
        {
            foreach (string name in new[] { "w", "wAdd" })
            {
                // The watcher fields are private statics, so they are reached by reflection. If
                // either name is missing, GetField gives null and the next line throws.
                FieldInfo watcher = typeof(ePadManage).GetField(name, BindingFlags.NonPublic | BindingFlags.Static);
                IDisposable w = (IDisposable)watcher.GetValue(null);
                if (w != null)
                    w.Dispose();
                // The field is nulled as well as disposed, so the next test finds no watcher in
                // either field.
                watcher.SetValue(null, null);
            }
        }

        [Fact]
        public void WithNothingPluggedInNoDeviceIsFound()
        {
            // An empty bus file means there is no device at all.
            Bus.Plug();
            global::DFUApp.DFUApp form = new global::DFUApp.DFUApp();

            new FWUpgrade(form).Upgrade();

            Assert.Equal("No devices found, utility program terminating.", form.label2.Text);
        }

        [Fact]
        public void UpgradesAPadInNormalMode()
        {
            Bus.Plug(Bus.Other, Bus.Normal);
            global::DFUApp.DFUApp form = new global::DFUApp.DFUApp();

            new FWUpgrade(form).Upgrade();

            Assert.Equal("Device firmware upgrade completed successfully!", form.label2.Text);
            // The Other line is untouched, and the pad is back in normal mode after programming.
            Assert.Equal(new[] { Bus.Other, Bus.Normal }, Bus.Devices());
        }

        [Fact]
        public void UpgradesFromAnotherWorkingFolder()
        {
            // As from a shortcut that starts elsewhere; there too the Windows system folder is a link,
            // as stubs/run makes beside the program.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // On Unix the backslashes are not separators, so the link is one entry in the folder
            // named literally C:\Windows\SysWoW64, pointing at stubs/bin.
            Process.Start("ln", "-s \"" + Path.Combine(Application.StartupPath, "..", "..", "stubs", "bin") + "\" \"" + Path.Combine(folder, @"C:\Windows\SysWoW64") + "\"").WaitForExit();
            string saved = Environment.CurrentDirectory;
            try
            {
                // Only the working folder moves. The firmware and the other files stay beside the
                // program in Application.StartupPath.
                Environment.CurrentDirectory = folder;
                Bus.Plug(Bus.Normal);
                global::DFUApp.DFUApp form = new global::DFUApp.DFUApp();

                new FWUpgrade(form).Upgrade();

                Assert.Equal("Device firmware upgrade completed successfully!", form.label2.Text);
                Assert.Equal(new[] { Bus.Normal }, Bus.Devices());
            }
            finally
            {
                Environment.CurrentDirectory = saved;
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void AFailedHelperIsAFailedUpgrade()
        {
            string firmware = Path.Combine(Application.StartupPath, "ePad-visionFW.elf");
            // The real firmware is moved aside here and restored in finally, so the later tests
            // still find it.
            File.Move(firmware, firmware + ".saved");
            try
            {
                // The file holds text that is not an ELF image, so programming it fails.
                File.WriteAllText(firmware, ":020000040000FA\n");
                Bus.Plug(Bus.Normal);
                global::DFUApp.DFUApp form = new global::DFUApp.DFUApp();
                new FWUpgrade(form).Upgrade();
                Assert.Equal("Device firmware upgrade failed!", form.label2.Text);
                Assert.Equal(new[] { Bus.Boot }, Bus.Devices());

                // The first failure leaves the pad in its bootloader (the Boot line asserted
                // above). A second run from that state must fail the same way.
                form = new global::DFUApp.DFUApp();
                new FWUpgrade(form).Upgrade();
                Assert.Equal("Device firmware upgrade failed!", form.label2.Text);
            }
            finally
            {
                File.Delete(firmware);
                File.Move(firmware + ".saved", firmware);
            }
        }

        [Fact]
        public void UpgradesAPadAlreadyInItsBootloader()
        {
            // The pad starts in its bootloader. It must still be programmed and end in normal
            // mode.
            Bus.Plug(Bus.Boot);
            global::DFUApp.DFUApp form = new global::DFUApp.DFUApp();

            new FWUpgrade(form).Upgrade();

            Assert.Equal("Device firmware upgrade completed successfully!", form.label2.Text);
            Assert.Equal(new[] { Bus.Normal }, Bus.Devices());
        }

        [Fact]
        public void ProgramsInProcess()
        {
            Bus.Plug(Bus.Boot);
            global::DFUApp.DFUApp form = new global::DFUApp.DFUApp();

            // doDFU is called without Upgrade, so label2 holds the last step's message rather than
            // the final summary.
            Assert.True(new FWUpgrade(form).doDFU());
            Assert.Equal("Verifying the Flash...passed.", form.label2.Text);
            Assert.Equal(new[] { Bus.Normal }, Bus.Devices());
        }

        [Fact]
        public void AnAddedBootloaderSignalsAndAnotherDeviceDoesNot()
        {
            Bus.Plug();
            // 0x2FD0 and 0x03EB are the PID and VID found in Bus.Boot's line.
            ePadManage manage = new ePadManage(0x2FD0, 0x03EB);
            manage.AddInsertUSBHandler();

            Bus.Plug(Bus.Other);
            // The stub watcher raises an event for the Other line too. This waits 4 seconds and
            // expects no signal, so only the bootloader's arrival may set atmelEvent.
            Assert.False(ePadManage.atmelEvent.WaitOne(TimeSpan.FromSeconds(4)));
            Bus.Plug(Bus.Other, Bus.Boot);
            Assert.True(ePadManage.atmelEvent.WaitOne(TimeSpan.FromSeconds(8)));
        }

        [Fact]
        public void TheRemovalWatcherStopsItselfAndLeavesTheAddWatcher()
        {
            Bus.Plug(Bus.Normal);
            ePadManage manage = new ePadManage(0x2FD0, 0x03EB);
            manage.monitor();
            manage.AddInsertUSBHandler();
            // Normal is replaced by Boot in a single write, so one poll sees the pad leave and the
            // bootloader come.
            Bus.Plug(Bus.Boot);
            Assert.True(ePadManage.atmelEvent.WaitOne(TimeSpan.FromSeconds(8)));
            // Lets the watchers poll this state before the bus changes again.
            Thread.Sleep(4000);

            // The pad leaves again: only the add watcher is left, and it sees the bootloader come.
            ePadManage.atmelEvent.Reset();
            Bus.Plug(Bus.Normal);
            Thread.Sleep(4000);
            Bus.Plug(Bus.Boot);
            Assert.True(ePadManage.atmelEvent.WaitOne(TimeSpan.FromSeconds(8)));
            // Stopflag is static in ePadManage, and it must still read false after the second
            // arrival.
            Assert.False(ePadManage.Stopflag);
        }

        [Fact]
        public void QueryUSBHubFindsOnlyThePadInItsBootloader()
        {
            ePadManage manage = new ePadManage(0x2FD0, 0x03EB);

            Bus.Plug(Bus.Other, Bus.Boot);
            // Only the Boot line counts. With the pad in normal mode beside the same Other device,
            // the result is false.
            Assert.True(manage.QueryUSBHub());
            Bus.Plug(Bus.Other, Bus.Normal);
            Assert.False(manage.QueryUSBHub());
        }

        [Fact]
        public void ScanAtmelDeviceLooksForTheOtherBootloaderId()
        {
            ePadManage manage = new ePadManage(0x2FD0, 0x03EB);

            // The bootloader id searched for here is PID_2FF8, not the 0x2FD0 given to the
            // constructor, so the Boot line gives false.
            Bus.Plug(Bus.Other, @"USB\VID_03EB&PID_2FF8\0123456789ABCDEF");
            Assert.True(manage.ScanAtmelDevice());
            Bus.Plug(Bus.Other, Bus.Boot);
            Assert.False(manage.ScanAtmelDevice());
        }

        [Fact]
        public void TheCertificateIsAddedFromTheWorkingFolder()
        {
            ePadManage manage = new ePadManage(0x2FD0, 0x03EB);
            string saved = Environment.CurrentDirectory;
            try
            {
                // The result depends on the working folder: true from the program's folder, false
                // from the temp folder.
                Environment.CurrentDirectory = Application.StartupPath;
                Assert.True(manage.AddCertToTrustedPublisher());
                Environment.CurrentDirectory = Path.GetTempPath();
                Assert.False(manage.AddCertToTrustedPublisher());
            }
            finally
            {
                Environment.CurrentDirectory = saved;
            }
        }

        [Fact]
        public void TheDriverInstallsFromTheInfBesideTheProgram()
        {
            // With the .inf moved aside, both calls must return false. They must return true once
            // it is back, which happens before the last two asserts.
            string inf = Path.Combine(Application.StartupPath, "atmel_usb_dfu.inf");
            File.Move(inf, inf + ".saved");
            try
            {
                Assert.False(ePadManage.AtmelDFUDriverinst());
                Assert.False(ePadManage.AtmelDFUDriverinstQuery());
            }
            finally
            {
                File.Move(inf + ".saved", inf);
            }
            Assert.True(ePadManage.AtmelDFUDriverinst());
            Assert.True(ePadManage.AtmelDFUDriverinstQuery());
        }
    }
}
