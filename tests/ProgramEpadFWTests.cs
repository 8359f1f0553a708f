/*
 * Tests of ProgramEpadFW's FWUpgrade.doDFU against the stubbed bus, each checking label1's last
 * message and the bus lines afterwards. The assembly attribute turns off parallel runs for every
 * test class, since all of them share the one bus file and the programs' statics.
 */
using System.IO;
using System.Windows.Forms;
using ProgramEpadFW;
using Xunit;

// The programs keep static state (FWUpgrade.ThrdStop, ePadManage's watcher and event).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class ProgramEpadFWTests
    {
        [Fact]
        public void ProgramsThePadInItsBootloaderAndRestartsIt()
        {
            Bus.Plug(Bus.Boot);
            MainForm form = new MainForm();

            Assert.True(new FWUpgrade(form).doDFU());
            Assert.Equal("Verifying the Flash...passed.", form.label1.Text);
            Assert.Equal(new[] { Bus.Normal }, Bus.Devices());
        }

        [Fact]
        public void WithoutAPadInItsBootloaderThePortDoesNotOpen()
        {
            Bus.Plug(Bus.Normal);
            MainForm form = new MainForm();

            Assert.False(new FWUpgrade(form).doDFU());
            // The error number is not fixed, so the pattern only requires a positive integer with
            // no leading zero.
            Assert.Matches(@"^USB port open failed\. Error = [1-9][0-9]*$", form.label1.Text);
            Assert.Equal(new[] { Bus.Normal }, Bus.Devices());
        }

        [Fact]
        public void StopsOnAFirmwareFileThatIsNotElfOrIsMissing()
        {
            string firmware = Path.Combine(Application.StartupPath, "ePad-visionFW.elf");
            string saved = firmware + ".saved";
            File.Move(firmware, saved);
            try
            {
                Bus.Plug(Bus.Boot);
                // Text that is not ELF stops the run at parsing. The file is then deleted to reach
                // the missing-image message, and through both failures the pad stays in its
                // bootloader.
                File.WriteAllText(firmware, ":020000040000FA\n");
                MainForm form = new MainForm();
                Assert.False(new FWUpgrade(form).doDFU());
                Assert.Equal("Parsing the firmware...failed.", form.label1.Text);

                File.Delete(firmware);
                form = new MainForm();
                Assert.False(new FWUpgrade(form).doDFU());
                Assert.Equal("Could not find the Firmware Image, utility program terminating.", form.label1.Text);
                Assert.Equal(new[] { Bus.Boot }, Bus.Devices());
            }
            finally
            {
                // File.Delete does nothing when the file is already gone, as it is after the
                // delete above, so the restore still runs.
                File.Delete(firmware);
                File.Move(saved, firmware);
            }
        }
    }
}
