/*
 * Runs the STM and AT91 bootloader classes against device objects attached to port names, each
 * update running as MainThread on its own thread. Each test checks the download result, the log
 * text and what the device received. The results seen are 1 for success, 0 for an abort or a
 * firmware file that cannot be opened, -1 for a refused chip or a silent bootloader, and -2 for a
 * port with no device. Progress is watched by polling IsActive while the thread runs. Each test
 * records the devices and files it creates, and Dispose, which xUnit calls after each test,
 * detaches and deletes them.
 */
using Bootloader.CalviLor;
using Bootloader.QuavaRia;
using ProbitAPI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

namespace Tests
{
    // The device stand-ins are attached by port name for the whole process, so these run one
    // after the other.
    [Collection("Probit devices")]
    public class BootloaderTests : IDisposable
    {
        // An AT91 that calls twice and then stays silent, so the link reports a read timeout.
        class cSilentAT91 : cDeviceStandIn
        {
            /// <summary>
            /// Held in a field so the one-shot timer stays referenced until it fires.
            /// </summary>
            Timer m_call;

            protected override void OnConnect()
            {
                // Fires once after 100 ms, since the period is Timeout.Infinite, and sends the
                // waiting line twice; OnReceive ignores every reply, so the update then waits in
                // vain.
                m_call = new Timer(state => Answer("Bootloader is waiting\r\nBootloader is waiting\r\n"), null, 100, Timeout.Infinite);
            }

            protected override void OnReceive(byte[] data)
            {
            }
        }

        /// <summary>
        /// These give a flash of 256 × 16 = 4096 bytes. A firmware of 4097 bytes is refused as too
        /// large, and page counts in the logs are file lengths divided by 256, rounded up.
        /// </summary>
        const int PAGE_SIZE = 256;
        const int MAX_NUM_PAGES = 16;

        /// <summary>
        /// Filled by Attach and WriteFirmware so Dispose can undo each test's ports and files.
        /// </summary>
        List<cDeviceStandIn> m_devices = new List<cDeviceStandIn>();
        List<string> m_files = new List<string>();

        public void Dispose()
        {
            m_devices.ForEach(device => device.Detach());
            m_files.ForEach(File.Delete);
        }

        /// <summary>
        /// Returns the device typed as given, so a test can attach it and keep it in one line.
        /// </summary>
        T Attach<T>(T device, string port_name) where T : cDeviceStandIn
        {
            device.Attach(port_name);
            m_devices.Add(device);
            return device;
        }

        byte[] WriteFirmware(string filename, int length)
        {
            byte[] data = new byte[length];
            // Seeding with the length makes the content repeatable; the bytes are returned so the
            // test can compare them with what the device holds.
            new Random(length).NextBytes(data);
            File.WriteAllBytes(filename, data);
            m_files.Add(filename);
            return data;
        }

        // MainThread names its thread, as the thread a caller starts for it; poll runs while it
        // works.
        static void Run(ThreadStart main_thread, Action poll = null)
        {
            Thread thread = new Thread(main_thread);
            thread.Start();
            // The do-while polls at least once, even if the thread ends at once, and sleeps 5 ms
            // between polls. The loop returns only after the thread has ended, so results can be
            // read straight after.
            do
            {
                poll?.Invoke();
                Thread.Sleep(5);
            }
            while (thread.IsAlive);
        }

        static cProbitConnectionInfo Connection(string port_name)
        {
            // Only the port name is set; the multichannel test adds further connections by hand.
            cProbitConnectionInfo connection = new cProbitConnectionInfo();
            connection.m_device_comport_name = port_name;
            return connection;
        }

        static cBootloaderSTM Stm(string filename, cProbitConnectionInfo connection, Assembly file_embedded_assembly = null, int? overwrite_baudrate = null, bool set_dtr_pin_for_power = false, int overwrite_power_up_delay = 0, bool verify_flash_write = true, bool use_extended_special_command_for_write = false)
        {
            cBootloaderSTM bootloader = new cBootloaderSTM(null);
            // A null assembly means the firmware is a file on disk; with an assembly, the filename
            // names an embedded resource, as the embedded test shows.
            bootloader.SetFirmwareParameters(filename, file_embedded_assembly, PAGE_SIZE, MAX_NUM_PAGES);
            bootloader.SetConnectionParameters(connection, "", overwrite_baudrate, set_dtr_pin_for_power, overwrite_power_up_delay, verify_flash_write, use_extended_special_command_for_write);
            return bootloader;
        }

        static cBootloaderAT91 At91(List<string> filenames, List<int> download_levels, string port_name)
        {
            // File i is downloaded to level download_levels[i], as the two-file test checks.
            cBootloaderAT91 bootloader = new cBootloaderAT91(filenames, null, download_levels, PAGE_SIZE, MAX_NUM_PAGES, null);
            bootloader.SetConnectionParameters(Connection(port_name), "");
            return bootloader;
        }

        static void AssertFlashHolds(byte[] firmware, cSTM32BootloaderStandIn device)
        {
            byte[] flash = device.GetFlash();
            // The firmware must lie at the start of the flash, and every byte after it must still
            // read 0xFF, the value of untouched flash, which shows nothing was written beyond the
            // file.
            Assert.Equal(firmware, flash.Take(firmware.Length).ToArray());
            Assert.All(flash.Skip(firmware.Length), value => Assert.Equal(0xFF, value));
        }

        [Fact]
        public void GetProbitListNamesEachAttachedDevice()
        {
            Attach(new cSTM32BootloaderStandIn(0x0413, PAGE_SIZE * MAX_NUM_PAGES, false), "COM11");
            Attach(new cAT91BootloaderStandIn(), "COM12");

            List<cProbitConnectionInfo> stm_list = new List<cProbitConnectionInfo>();
            // Each bootloader class lists every attached device, STM and AT91 alike, and the names
            // are sorted so the check does not depend on the list's order.
            Assert.True(new cBootloaderSTM(null).GetProbitList(stm_list));
            List<cProbitConnectionInfo> at91_list = new List<cProbitConnectionInfo>();
            Assert.True(new cBootloaderAT91(new List<string>(), null, new List<int>(), PAGE_SIZE, MAX_NUM_PAGES, null).GetProbitList(at91_list));

            Assert.Equal(new[] { "COM11", "COM12" }, stm_list.Select(info => info.m_device_comport_name).OrderBy(name => name));
            Assert.Equal(new[] { "COM11", "COM12" }, at91_list.Select(info => info.m_device_comport_name).OrderBy(name => name));
        }

        [Fact]
        public void StmUpdateWritesAndChecksTheFlashAndLogsProgress()
        {
            cSTM32BootloaderStandIn device = Attach(new cSTM32BootloaderStandIn(0x0450, PAGE_SIZE * MAX_NUM_PAGES, false), "COM21");
            // 3000 bytes / 256 = 11.7, so 12 pages, which is both the largest max_step that
            // IsActive reports and the page count in the log.
            byte[] firmware = WriteFirmware("stm_one.bin", 3000);
            cBootloaderSTM bootloader = Stm("stm_one.bin", Connection("COM21"));
            string last_update = "";
            // m_update receives each status text; only the last one is kept.
            bootloader.m_update = text => last_update = text;
            int max_step_seen = 0;

            // A firmware file another program holds open for reading is still read.
            using (new FileStream("stm_one.bin", FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                Run(bootloader.MainThread, () =>
                {
                    int step = 0, max_step = 0, cycle = 0, cycles = 0;
                    bootloader.IsActive(ref step, ref max_step, ref cycle, ref cycles);
                    max_step_seen = Math.Max(max_step_seen, max_step);
                });
            }

            Assert.Equal(1, bootloader.m_download_result);
            Assert.Equal(12, max_step_seen);
            AssertFlashHolds(firmware, device);
            Assert.Contains("Full erase by normal erase => ok", bootloader.m_logdata);
            Assert.Contains("Write and check 12 of 12 pages => ok", bootloader.m_logdata);
            Assert.Contains("Update ok.", bootloader.m_logdata);
            // The log kept in m_logdata is also the tail of the log file in the working directory.
            Assert.EndsWith(bootloader.m_logdata, File.ReadAllText("Probit Updater.log"));
            Assert.Contains("Update ok.", last_update);
        }

        [Fact]
        public void StmUpdateTakesAnEmbeddedFirmware()
        {
            cSTM32BootloaderStandIn device = Attach(new cSTM32BootloaderStandIn(0x0413, PAGE_SIZE * MAX_NUM_PAGES, false), "COM22");
            cBootloaderSTM bootloader = Stm("firmware.txt", Connection("COM22"), typeof(BootloaderTests).Assembly);
            Run(bootloader.MainThread);

            byte[] firmware;
            using (MemoryStream stream = new MemoryStream())
            {
                // The expected bytes are read from the same resource the update used.
                typeof(BootloaderTests).Assembly.GetManifestResourceStream("firmware.txt").CopyTo(stream);
                firmware = stream.ToArray();
            }
            Assert.Equal(1, bootloader.m_download_result);
            AssertFlashHolds(firmware, device);
        }

        [Fact]
        public void StmOptionsExtendedEraseWithoutCheckOnDtrPowerAndOwnBaudrate()
        {
            // The true argument makes the device take the extended erase, as the log shows,
            // whereas the tests passing false get the normal erase.
            cSTM32BootloaderStandIn device = Attach(new cSTM32BootloaderStandIn(0x0413, PAGE_SIZE * MAX_NUM_PAGES, true), "COM23");
            byte[] firmware = WriteFirmware("stm_options.bin", 1000);
            // 1000 bytes make 4 pages; with verify_flash_write false, the log says "Write" rather
            // than "Write and check".
            cBootloaderSTM bootloader = Stm("stm_options.bin", Connection("COM23"), overwrite_baudrate: 57600, set_dtr_pin_for_power: true, overwrite_power_up_delay: 20, verify_flash_write: false);
            Run(bootloader.MainThread);

            Assert.Equal(1, bootloader.m_download_result);
            AssertFlashHolds(firmware, device);
            Assert.Equal(57600, device.m_baudrate);
            Assert.Contains("Using DTR for power.", bootloader.m_logdata);
            Assert.Contains("Wait 20 ms for power up.", bootloader.m_logdata);
            Assert.Contains("Full erase by extended erase => ok", bootloader.m_logdata);
            Assert.Contains("Write 4 of 4 pages => ok", bootloader.m_logdata);
        }

        [Fact]
        public void StmExtendedSpecialWrite()
        {
            cSTM32BootloaderStandIn device = Attach(new cSTM32BootloaderStandIn(0x0413, PAGE_SIZE * MAX_NUM_PAGES, false), "COM24");
            // 700 bytes make 3 pages.
            byte[] firmware = WriteFirmware("stm_special.bin", 700);
            cBootloaderSTM bootloader = Stm("stm_special.bin", Connection("COM24"), use_extended_special_command_for_write: true);
            Run(bootloader.MainThread);

            Assert.Equal(1, bootloader.m_download_result);
            AssertFlashHolds(firmware, device);
            Assert.Contains("Write (extended special) 3 of 3 pages => ok", bootloader.m_logdata);
        }

        [Fact]
        public void StmUpdatesEachPartOfADeviceThroughPercentX()
        {
            cSTM32BootloaderStandIn main_part = Attach(new cSTM32BootloaderStandIn(0x0413, PAGE_SIZE * MAX_NUM_PAGES, false), "COM31");
            cSTM32BootloaderStandIn part_a = Attach(new cSTM32BootloaderStandIn(0x0413, PAGE_SIZE * MAX_NUM_PAGES, false), "COM32");
            byte[] main_firmware = WriteFirmware("stm_part.bin", 600);
            byte[] firmware_a = WriteFirmware("stm_parta.bin", 900);
            cProbitConnectionInfo connection = Connection("COM31");
            connection.multichannel_connection_info = new List<cProbitConnectionInfo> { Connection("COM32") };
            // %X in the filename is replaced per part: the main connection on COM31 gets
            // stm_part.bin and the first entry of multichannel_connection_info gets stm_parta.bin.
            cBootloaderSTM bootloader = Stm("stm_part%X.bin", connection);
            HashSet<int> cycles_seen = new HashSet<int>();
            int num_cycles_seen = 0;

            Run(bootloader.MainThread, () =>
            {
                int step = 0, max_step = 0, cycle = 0, cycles = 0;
                // cycle and cycles are taken only while IsActive returns true; two cycles mean the
                // main part and its one further part.
                if (bootloader.IsActive(ref step, ref max_step, ref cycle, ref cycles))
                {
                    cycles_seen.Add(cycle);
                    num_cycles_seen = cycles;
                }
            });

            Assert.Equal(1, bootloader.m_download_result);
            AssertFlashHolds(main_firmware, main_part);
            AssertFlashHolds(firmware_a, part_a);
            Assert.Contains(1, cycles_seen);
            Assert.Equal(2, num_cycles_seen);
            Assert.Contains("Proceed with update of next component of device.", bootloader.m_logdata);
        }

        [Fact]
        public void StmFirmwareMissingOrTooLargeIsNotOpened()
        {
            WriteFirmware("stm_large.bin", PAGE_SIZE * MAX_NUM_PAGES + 1);
            foreach (string filename in new[] { "stm_missing.bin", "stm_large.bin" })
            {
                // COM41 has no device, yet both files fail before the port matters, with result 0
                // rather than -2.
                cBootloaderSTM bootloader = Stm(filename, Connection("COM41"));
                Run(bootloader.MainThread);

                Assert.Equal(0, bootloader.m_download_result);
                Assert.Contains("Failed to open firmware data.", bootloader.m_logdata);
            }
            // The refused file is closed again.
            new FileStream("stm_large.bin", FileMode.Open, FileAccess.Read, FileShare.None).Close();
        }

        [Fact]
        public void StmPortAbsentGivesMinusTwo()
        {
            WriteFirmware("stm_port.bin", 100);
            // No device is attached at COM49, which yields -2 and the busy-comport message.
            cBootloaderSTM bootloader = Stm("stm_port.bin", Connection("COM49"));
            Run(bootloader.MainThread);

            Assert.Equal(-2, bootloader.m_download_result);
            Assert.Contains("Update not started because of busy comport.", bootloader.m_logdata);
        }

        [Fact]
        public void StmRefusesAChipNotInItsList()
        {
            // Chip ID 0x0411 is refused where 0x0413 and 0x0450 are accepted, so nothing is
            // written and the flash stays all 0xFF.
            cSTM32BootloaderStandIn device = Attach(new cSTM32BootloaderStandIn(0x0411, PAGE_SIZE * MAX_NUM_PAGES, false), "COM43");
            WriteFirmware("stm_chip.bin", 100);
            cBootloaderSTM bootloader = Stm("stm_chip.bin", Connection("COM43"));
            Run(bootloader.MainThread);

            Assert.Equal(-1, bootloader.m_download_result);
            Assert.Contains("Reading chip ID => 0x0411", bootloader.m_logdata);
            Assert.Contains("Check bootloader => failed", bootloader.m_logdata);
            Assert.Contains("Update failed.", bootloader.m_logdata);
            Assert.All(device.GetFlash(), value => Assert.Equal(0xFF, value));
        }

        [Fact]
        public void StmAbortStopsTheUpdate()
        {
            cSTM32BootloaderStandIn device = Attach(new cSTM32BootloaderStandIn(0x0413, PAGE_SIZE * MAX_NUM_PAGES, false), "COM44");
            WriteFirmware("stm_abort.bin", 100);
            cBootloaderSTM bootloader = Stm("stm_abort.bin", Connection("COM44"));
            Thread thread = new Thread(bootloader.MainThread);
            thread.Start();
            // Waits until the log shows the trigger step so the abort lands after the update has
            // started; the absent protocol-version line shows it stopped before reading the
            // protocol version.
            while (bootloader.m_logdata.Contains("Trigger bootloader") == false)
            {
                Thread.Sleep(1);
            }
            bootloader.TryAbortDownload();
            thread.Join();

            Assert.Equal(0, bootloader.m_download_result);
            Assert.Contains("Update aborted.", bootloader.m_logdata);
            Assert.DoesNotContain("Reading protocol version", bootloader.m_logdata);
        }

        [Fact]
        public void At91DownloadsEachFileToItsLevelAndCountsProgressOverAll()
        {
            cAT91BootloaderStandIn device = Attach(new cAT91BootloaderStandIn(), "COM51");
            byte[] first = WriteFirmware("at91_first.bin", 1000);
            byte[] second = WriteFirmware("at91_second.bin", 300);
            // Levels 3 and 5 pair with the files in order.
            cBootloaderAT91 bootloader = At91(new List<string> { "at91_first.bin", "at91_second.bin" }, new List<int> { 3, 5 }, "COM51");
            int max_step_seen = 0, last_step = 0;

            // A file another program holds open for reading is still read.
            using (new FileStream("at91_second.bin", FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                Run(bootloader.MainThread, () =>
                {
                    int step = 0, max_step = 0;
                    if (bootloader.IsActive(ref step, ref max_step))
                    {
                        max_step_seen = max_step;
                        last_step = step;
                    }
                });
            }

            Assert.Equal(1, bootloader.m_download_result);
            Assert.Contains("Update finished.", bootloader.m_logdata);
            // 1000 bytes take 4 pages and 300 bytes take 2, so the steps count 6 over both files.
            // A last step of at least 4 shows the count runs on past the first file instead of
            // restarting.
            Assert.Equal(6, max_step_seen);
            Assert.True(last_step >= 4, "progress past the first file: " + last_step);
            Assert.Equal(first, device.GetDownload(3).Take(first.Length));
            Assert.Equal(second, device.GetDownload(5).Take(second.Length));
        }

        [Fact]
        public void At91MissingOrTooLargeFileIsNotOpened()
        {
            cAT91BootloaderStandIn device = Attach(new cAT91BootloaderStandIn(), "COM52");
            WriteFirmware("at91_present.bin", 300);
            WriteFirmware("at91_large.bin", PAGE_SIZE * MAX_NUM_PAGES + 1);
            foreach (string filename in new[] { "at91_missing.bin", "at91_large.bin" })
            {
                // The first file is fine and the second is missing or too large; level 0 getting
                // nothing shows that all files are checked before any download starts.
                cBootloaderAT91 bootloader = At91(new List<string> { "at91_present.bin", filename }, new List<int> { 0, 1 }, "COM52");
                Run(bootloader.MainThread);

                Assert.Equal(0, bootloader.m_download_result);
                Assert.Contains("Failed to open firmware data.", bootloader.m_logdata);
                Assert.Null(device.GetDownload(0));
            }
            // The refused file is closed again.
            new FileStream("at91_large.bin", FileMode.Open, FileAccess.Read, FileShare.None).Close();
        }

        [Fact]
        public void At91AbortStopsTheDownload()
        {
            cAT91BootloaderStandIn device = Attach(new cAT91BootloaderStandIn(), "COM53");
            WriteFirmware("at91_abort.bin", 300);
            cBootloaderAT91 bootloader = At91(new List<string> { "at91_abort.bin" }, new List<int> { 0 }, "COM53");
            Thread thread = new Thread(bootloader.MainThread);
            thread.Start();
            // Spins with Thread.Yield until the download is active, so the abort comes after it
            // has started; the device then holds nothing at level 0.
            while (bootloader.IsActive() == false)
            {
                Thread.Yield();
            }
            bootloader.TryAbortDownload();
            thread.Join();

            Assert.Equal(0, bootloader.m_download_result);
            Assert.Contains("Update aborted.", bootloader.m_logdata);
            Assert.Null(device.GetDownload(0));
        }

        [Fact]
        public void At91FailsWhenTheBootloaderFallsSilent()
        {
            // The silence ends in -1 and "Update failed.", not the 0 of an abort.
            Attach(new cSilentAT91(), "COM54");
            WriteFirmware("at91_silent.bin", 300);
            cBootloaderAT91 bootloader = At91(new List<string> { "at91_silent.bin" }, new List<int> { 0 }, "COM54");
            Run(bootloader.MainThread);

            Assert.Equal(-1, bootloader.m_download_result);
            Assert.Contains("Update failed.", bootloader.m_logdata);
        }
    }
}
