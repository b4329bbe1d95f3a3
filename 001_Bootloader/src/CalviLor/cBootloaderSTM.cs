/*
 * Flashes firmware images into an STM32-family microcontroller through its built-in UART
 * bootloader, over a serial link that cProbitAPI opens in direct mode. The caller sets the
 * firmware and connection parameters, then runs MainThread on a worker thread, while other threads
 * poll IsActive, read m_logdata or call TryAbortDownload. MainThread loads the image into
 * fixed-size pages, connects, triggers the bootloader and checks the protocol version and chip ID.
 * It then erases the whole flash, writes each page and can read each one back, and finally sends
 * the reboot step. Received bytes come in through the UpdateStream callback into a shared list
 * that the WaitFor methods consume under a lock, and SendCommand frames each command with
 * complement and XOR checksum bytes.
 */
using ProbitAPI;
using ProbitAPI.Global.Defines;
using SupportLibrary.MessageBox;
using SupportLibrary.Time;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Text;
using System.Threading;

namespace Bootloader.CalviLor
{
    /// <summary>
    /// One instance drives one download at a time, and m_download_active blocks the setters while
    /// it runs. Further parts of a device are flashed by repeating the whole sequence with the next
    /// multichannel connection and the next lettered firmware file.
    /// </summary>
    public class cBootloaderSTM
    {
        /// <summary>
        /// Pause in milliseconds between protocol steps, and the polling interval of every WaitFor
        /// loop.
        /// </summary>
        const int DEFAULT_THREAD_SLEEP_DURATION = 10;
        /// <summary>
        /// Default wait after connecting and before the first trigger. It is also the pause after
        /// RTS is released, and the final wait at the end of a run.
        /// </summary>
        const int DEFAULT_POWER_UP_DELAY = 1000;
        /// <summary>
        /// Wait after disconnecting before the next pass can reconnect. SendCommand also holds RTS
        /// high this long before it wakes the target.
        /// </summary>
        const int com_close_sleep_duration = 500;

        /// <summary>
        /// Start of flash on the target. Page n is written at this address plus n times
        /// m_page_size, so page 3 of 256-byte pages goes to 0x08000300.
        /// </summary>
        const uint FLASH_MEMORY_BASE_ADDRESS = 0x8000000;

        /// <summary>
        /// Each value is the opcode byte sent to the bootloader. SendCommand follows it with its
        /// bitwise complement, except TRIGGER_BOOTLOADER, which goes out alone as the 0x7F sync
        /// byte.
        /// </summary>
        private enum eSTMCommand : byte
        {
            TRIGGER_BOOTLOADER = 0x7F,
            GET = 0x00,
            GETVERSION = 0x01,
            GETID = 0x02,
            READMEMORY = 0x11,
            GO = 0x21,
            WRITEMEMORY = 0x31,
            ERASE = 0x43,
            EXTENDEDERASE = 0x44,
            SPECIAL = 0x50,
            EXTENDED_SPECIAL = 0x51,
            WRITEPROTECT = 0x63,
            WRITEUNPROTECT = 0x73,
            REBOOT = 0x74,
            READPROTECT = 0x82,
            READUNPROTECT = 0x92,
        }

        /// <summary>
        /// Single-byte replies that the WaitForAck loops look for. Any other byte found while
        /// waiting is dropped.
        /// </summary>
        private enum eSTMAnswer : byte
        {
            ACK = 0x79,
            NACK = 0x1F
        }

        /// <summary>
        /// Chip IDs accepted by the bootloader check. The ID returned by GETID must equal one of
        /// these entries.
        /// </summary>
        ushort[] PID = new ushort[] { 0x413, 0x450 };
        /// <summary>
        /// Paired by index with PID. For the chip at PID[i], one byte is read from this address and
        /// logged as the bootloader ID.
        /// </summary>
        uint[] PID_related_BLID_memory_location = new uint[] { 0x1FFF77DE, 0x1FF1E7FE };

        /// <summary>
        /// Serial layer used to connect, switch the RTS and DTR pins and send raw bytes.
        /// ConnectionLostCallback restarts it after unexpected errors.
        /// </summary>
        private cProbitAPI m_api;

        /// <summary>
        /// Optional overrides from SetConnectionParameters. Null keeps the default baud rate
        /// (115200, or 921600 for MxS) and DEFAULT_POWER_UP_DELAY.
        /// </summary>
        private int? m_overwrite_baudrate;
        private bool m_set_dtr_pin_for_power;
        private int? m_overwrite_power_up_delay;
        private bool m_use_extended_special_command_for_write = false;

        /// <summary>
        /// Resource name or disk path of the image. A "%X" in it is replaced by the channel letter,
        /// or by an empty string on the first pass.
        /// </summary>
        private string m_filename;
        /// <summary>
        /// SetFirmwareParameters allocates m_max_num_pages buffers of m_page_size bytes once. A
        /// download fills only the first m_num_pages of them.
        /// </summary>
        private List<byte[]> m_pages;
        private List<byte[]> m_pages_read;
        /// <summary>
        /// Number of pages the current image fills. BootloaderSTM_LoadFirmwares sets it and resets
        /// it to 0 before each load.
        /// </summary>
        private int m_num_pages;
        private int m_max_num_pages;
        private int m_page_size;

        /// <summary>
        /// Polling threads read this flag and ConnectionLostCallback clears it. Every loop in
        /// MainThread checks it together with m_try_abort, so a lost connection or an abort stops
        /// the run at the next step.
        /// </summary>
        private bool m_download_active = false;
        private bool m_try_abort = false;
        /// <summary>
        /// Outcome of the last pass: 1 for success, -1 for a protocol failure or lost connection,
        /// -2 when the port could not be opened, and 0 when aborted or ended without a result.
        /// </summary>
        public int m_download_result = 0;
        private int m_page_cnt = 0;
        /// <summary>
        /// -1 selects the base connection and the unlettered file. Values from 0 upward index
        /// multichannel_connection_info and pick the letters a to h.
        /// </summary>
        private int m_current_multichannel_id = -1;
        private int m_max_multichannels = 0;
        /// <summary>
        /// Timeout errors reported to ConnectionLostCallback end the download only while this is
        /// true. MainThread clears it at the start and end of each pass.
        /// </summary>
        private bool m_timeout_exception_valid = false;

        /// <summary>
        /// m_use_trigger_with_power_cycle allows a second trigger attempt.
        /// m_trigger_with_power_cycle is true only during that attempt and makes SendCommand ask
        /// the user to power-cycle the device instead of sending the wake-up bytes.
        /// </summary>
        bool m_use_trigger_with_power_cycle = false;
        bool m_trigger_with_power_cycle = false;

        /// <summary>
        /// Receive buffer filled byte by byte by UpdateStream and consumed from the front by the
        /// WaitFor methods. Every access is under lock(m_stream), because the serial callback runs
        /// on another thread.
        /// </summary>
        private List<byte> m_stream = new List<byte>();
        /// <summary>
        /// Copy of every byte received on the current connection. ClearStream does not touch it; it
        /// is cleared only right after connecting.
        /// </summary>
        private List<byte> m_stream_shadow = new List<byte>();
        /// <summary>
        /// Hand-off queue used inside UpdateStream, locked on itself.
        /// </summary>
        private Queue<byte> m_stream_queue = new Queue<byte>();
        private cProbitConnectionInfo m_connection;
        private string m_pw;
        /// <summary>
        /// Full log text, shown to the user through m_update and appended to the log file by
        /// SaveLog. Writes go through m_logdata_lock.
        /// </summary>
        public string m_logdata = "";
        private object m_logdata_lock = new object();


        /// <summary>
        /// Optional callback that receives the whole log text after each AddLog. It is invoked
        /// asynchronously.
        /// </summary>
        public dUpdate m_update;
        /// <summary>
        /// When true and the extended special write is off, each page is read back and compared
        /// after it is written.
        /// </summary>
        bool m_verify_flash_write = true;


        /// <summary>
        /// Assembly searched for the firmware as a manifest resource. When null, the loader uses
        /// the executing assembly and stores it here.
        /// </summary>
        private Assembly m_file_embedded_assembly = null;

        /// <summary>
        /// Uses the given API or creates a new one, then calls Uninit and Init so it starts without
        /// earlier state. It registers the error callback and mutes the stream-lost timeout.
        /// </summary>
        public cBootloaderSTM(cProbitAPI api)
        {
            if (api == null)
            {
                m_api = new cProbitAPI();
            }
            else
            {
                m_api = api;
            }

            m_api.Uninit();
            m_api.Init();
            m_api.AddSpecialReceiveEvent(this.ConnectionLostCallback);
            m_api.MuteStreamLostTimeout(true);
        }

        /// <summary>
        /// Stores the image source and page geometry and allocates m_max_num_pages pairs of page
        /// buffers. With a zero page size or page count no buffers are allocated, and
        /// BootloaderSTM_LoadFirmwares then rejects every non-empty file, because its size check
        /// allows at most 0 bytes. Example: 256 and 512 allow images of up to 131072 bytes. It
        /// returns true in every case and does not check m_download_active.
        /// </summary>
        public bool SetFirmwareParameters(string filename, Assembly file_embedded_assembly, int page_size, int max_num_pages)
        {
            m_filename = filename;
            m_file_embedded_assembly = file_embedded_assembly;

            m_page_size = page_size;
            m_max_num_pages = max_num_pages;
            if (m_page_size != 0 && m_max_num_pages != 0)
            {
                m_pages = new List<byte[]>();
                m_pages_read = new List<byte[]>();
                for (int i = 0; i < m_max_num_pages; i++)
                {
                    m_pages.Add(new byte[m_page_size]);
                    m_pages_read.Add(new byte[m_page_size]);
                }
            }

            return true;
        }

        /// <summary>
        /// Forwards to the API, but returns false while a download runs.
        /// </summary>
        public bool GetProbitList(List<cProbitConnectionInfo> probit_list)
        {
            if (m_download_active == true)
            {
                return false;
            }
            return m_api.GetProbitList(probit_list);
        }

        /// <summary>
        /// Stores the connection and protocol options for the next MainThread run, and returns
        /// false without changing anything while a download is active. verify_flash_write has no
        /// effect when use_extended_special_command_for_write is true, because read-back is skipped
        /// in that mode.
        /// </summary>
        public bool SetConnectionParameters(cProbitConnectionInfo connection, string pw, int? overwrite_baudrate = null, bool set_dtr_pin_for_power = false, int? overwrite_power_up_delay = null, bool verify_flash_write = true, bool use_extended_special_command_for_write = false)
        {
            if (m_download_active == true)
            {
                return false;
            }
            m_connection = connection;
            m_pw = pw;
            m_overwrite_baudrate = overwrite_baudrate;
            m_set_dtr_pin_for_power = set_dtr_pin_for_power;
            m_overwrite_power_up_delay = overwrite_power_up_delay;
            m_verify_flash_write = verify_flash_write;
            m_use_extended_special_command_for_write = use_extended_special_command_for_write;
            return true;
        }

        /// <summary>
        /// Only requests an abort. MainThread checks m_try_abort before each step and each page, so
        /// the command in progress finishes first. Calling it while idle does nothing.
        /// </summary>
        public void TryAbortDownload()
        {
            if (m_download_active == true)
            {
                m_try_abort = true;
                lock (m_logdata_lock)
                {
                    m_logdata += "Try abort.\r\n";
                }
            }
        }

        /// <summary>
        /// Fills the progress values only while a download is active and leaves the refs untouched
        /// otherwise. The cycle count is m_max_multichannels + 1 because the first pass runs with
        /// id -1. With two multichannel entries, the passes report cycles 0, 1 and 2 of 3.
        /// </summary>
        public bool IsActive(ref int step, ref int max_step, ref int current_download_cycle, ref int num_download_cycles)
        {
            if (m_download_active == true)
            {
                step = m_page_cnt;
                max_step = m_num_pages;
                current_download_cycle = m_current_multichannel_id + 1;
                num_download_cycles = (m_max_multichannels + 1);
            }
            return m_download_active;
        }
        public bool IsActive()
        {
            return m_download_active;
        }

        /// <summary>
        /// Maps channel index 0 to 7 onto the letters a to h used for "%X" in the file name. -1 and
        /// any other value give an empty string, so the first pass loads the base file name with
        /// "%X" removed.
        /// </summary>
        string GetChannelIDString(int channel)
        {
            switch (channel)
            {
                case 0: { return "a"; }
                case 1: { return "b"; }
                case 2: { return "c"; }
                case 3: { return "d"; }
                case 4: { return "e"; }
                case 5: { return "f"; }
                case 6: { return "g"; }
                case 7: { return "h"; }
                default:
                    break;
            }
            return "";
        }

        /// <summary>
        /// Runs the whole update synchronously and names the current thread, so it expects to run
        /// on its own thread. SetConnectionParameters must come first, because m_connection is
        /// dereferenced at once. Each pass of the loop loads one image, connects, flashes and
        /// disconnects. A successful pass advances m_current_multichannel_id and repeats while it
        /// is below the entry count. A failure or an abort ends the loop after the current pass.
        /// </summary>
        public void MainThread()
        {
            Thread.CurrentThread.Name = "Bootloader Main Thread";

            bool download_more_channels = false;

            // Pass count example: with 2 multichannel entries, ids -1, 0 and 1 run, three passes
            // in all.
            m_current_multichannel_id = -1;
            m_max_multichannels = 0;
            if (m_connection.multichannel_connection_info != null)
            {
                m_max_multichannels = m_connection.multichannel_connection_info.Count;
            }

            m_download_active = true;
            m_try_abort = false;

            // Each run starts with an empty log, so the saved file gets only this run's text.
            m_logdata = "";
            DateTime time_start = DateTime.Now;
            AddLog("-----------------------------------", true);
            AddLog("Update started: " + time_start.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), true);
            AddLog("-----------------------------------", true);

            do
            {
                download_more_channels = false;
                // Per-pass state is reset so that the result reported for this pass comes only
                // from this pass.
                m_download_result = 0;
                m_page_cnt = 0;
                m_timeout_exception_valid = false;
                // The id is -1 on the first pass, which gives an empty channel letter.
                if (BootloaderSTM_LoadFirmwares(GetChannelIDString(m_current_multichannel_id)) && m_api != null)
                {
                    if (m_try_abort == false && m_download_active == true)
                    {
                        cProbitConnectionInfo connection_info_role_model = null;
                        // The first pass uses the top-level connection. Later passes use the
                        // multichannel entry at the current index.
                        if (m_current_multichannel_id < 0)
                        {
                            connection_info_role_model = m_connection;
                        }
                        else
                        {
                            connection_info_role_model = m_connection.multichannel_connection_info[m_current_multichannel_id];
                        }

                        // The default rate is 115200 and MxS devices use 921600. An override from
                        // SetConnectionParameters wins over both.
                        int baudrate = 115200;
                        if (connection_info_role_model.m_device_type == eHardwareDeviceType.MxS)
                        {
                            baudrate = 921600;
                        }
                        if (m_overwrite_baudrate != null)
                        {
                            baudrate = m_overwrite_baudrate.Value;
                        }
                        // Opens the port with even parity and routes every received byte to
                        // UpdateStream. If this fails, the pass ends with result -2.
                        if (m_api.ConnectToProbitDirectMode(connection_info_role_model, m_pw, baudrate, Parity.Even, null, UpdateStream, true, true) == true)
                        {
                            // Clearing the API queues, m_stream and the shadow copy drops bytes
                            // left over from before the connection. Otherwise they would be taken
                            // as replies.
                            m_api.FlushQueues();
                            bool bResult = true;
                            ClearStream();
                            m_stream_shadow.Clear();

                            List<byte> data = new List<byte>();

                            // Set from the GET reply. Command codes 0x43 and 0x44 in the supported
                            // list enable the plain and the extended global erase.
                            bool support_full_erase = false;
                            bool support_full_erase_0xffff = false;

                            //connected:
                            AddLog("Serial connection established (" + connection_info_role_model.m_device_comport_name + " / " + baudrate.ToString() + " baud).", true);

                            // DTR as power source 
                            if (m_set_dtr_pin_for_power)
                            {
                                m_api.SetDTR(true);
                                AddLog("Using DTR for power.", true);
                            }

                            // The power-up wait applies whether or not DTR powers the board. An
                            // override of 0 or less skips it.
                            int power_up_wait_time_ms = DEFAULT_POWER_UP_DELAY;
                            if (m_overwrite_power_up_delay != null)
                            {
                                power_up_wait_time_ms = m_overwrite_power_up_delay.Value;
                            }
                            if (power_up_wait_time_ms > 0)
                            {
                                AddLog("Wait " + power_up_wait_time_ms.ToString() + " ms for power up.", true);
                                Thread.Sleep(power_up_wait_time_ms);
                            }

                            // trigger 1
                            if (bResult == true && m_download_active == true && m_try_abort == false)
                            {
                                AddLog("Trigger bootloader => ", false);
                                // SendCommand toggles RTS, wakes the target and sends the 0x7F
                                // sync byte. Success means an ACK came back within about 2 s.
                                bResult = SendCommand(eSTMCommand.TRIGGER_BOOTLOADER, ref data);
                                if (bResult == true)
                                {
                                    AddLog("ok", true);
                                }
                                else
                                {
                                    AddLog("failed", true);
                                }
                                Thread.Sleep(DEFAULT_THREAD_SLEEP_DURATION);

                                // trigger 2
                                if (bResult == false && m_use_trigger_with_power_cycle)
                                {
                                    // Runs only when the first attempt failed and the option is
                                    // enabled. The flag makes SendCommand ask the user to switch
                                    // the power off and on instead of sending the wake-up bytes,
                                    // and it is cleared right after.
                                    m_trigger_with_power_cycle = true;
                                    AddLog("Trigger bootloader (via power cycle) => ", false);
                                    bResult = SendCommand(eSTMCommand.TRIGGER_BOOTLOADER, ref data);
                                    if (bResult == true)
                                    {
                                        AddLog("ok", true);
                                    }
                                    else
                                    {
                                        AddLog("failed", true);
                                    }
                                    Thread.Sleep(DEFAULT_THREAD_SLEEP_DURATION);
                                    m_trigger_with_power_cycle = false;
                                }

                            }

                            // Identification runs only when triggering succeeded. bResult stays
                            // true only if every read works and the checks below pass.
                            if (bResult == true && m_download_active == true && m_try_abort == false)
                            {
                                // get bootloader version
                                AddLog("Reading protocol version 1 => ", false);

                                byte? bootloader_1_version = null;
                                // After its count byte, GET returns the bootloader version
                                // followed by the supported command codes. So data[0] is the
                                // version, and data[1..] are scanned for the erase opcodes.
                                bResult = SendCommand(eSTMCommand.GET, ref data);
                                // Reading data[0] of an empty reply throws. The catch then treats
                                // the version and erase support as unknown.
                                try
                                {
                                    if (bResult == true)
                                    {
                                        bootloader_1_version = data[0];
                                    }
                                    for (int i = 1; i < data.Count; i++)
                                    {
                                        if (data[i] == (byte)eSTMCommand.ERASE)
                                        {
                                            support_full_erase = true;
                                        }
                                        if (data[i] == (byte)eSTMCommand.EXTENDEDERASE)
                                        {
                                            support_full_erase_0xffff = true;
                                        }
                                    }
                                }
                                catch
                                {
                                    bootloader_1_version = null;
                                    support_full_erase = false;
                                    support_full_erase_0xffff = false;
                                }

                                if (bootloader_1_version != null)
                                {
                                    AddLog("0x" + ((byte)bootloader_1_version).ToString("X2"), true);
                                }
                                else
                                {
                                    AddLog("failed", true);
                                }

                                // get bootloader version
                                AddLog("Reading protocol version 2 => ", false);

                                byte? bootloader_2_version = null;
                                // &= still calls SendCommand, so GETVERSION is sent even when GET
                                // failed; bResult simply stays false. The 3-byte reply starts with
                                // the version.
                                bResult &= SendCommand(eSTMCommand.GETVERSION, ref data);
                                try
                                {
                                    if (bResult == true)
                                    {
                                        bootloader_2_version = data[0];
                                    }
                                }
                                catch
                                {
                                    bootloader_2_version = null;
                                }

                                if (bootloader_2_version != null)
                                {
                                    AddLog("0x" + ((byte)bootloader_2_version).ToString("X2"), true);
                                }
                                else
                                {
                                    AddLog("failed", true);
                                }

                                // get bootloader chip id
                                AddLog("Reading chip ID => ", false);

                                ushort? chip_id = null;
                                bResult &= SendCommand(eSTMCommand.GETID, ref data);
                                try
                                {
                                    if (bResult == true)
                                    {
                                        // After its count byte, the GETID reply is two bytes, high
                                        // byte first: 0x04 0x13 gives 0x0413.
                                        chip_id = (ushort)((data[0] << 8) | (data[1]));
                                    }
                                }
                                catch
                                {
                                    chip_id = null;
                                }

                                if (chip_id != null)
                                {
                                    AddLog("0x" + ((ushort)chip_id).ToString("X4"), true);
                                }
                                else
                                {
                                    AddLog("failed", true);
                                }

                                // A null chip_id never equals a PID entry, so a failed ID read
                                // leaves chip_in_pid_list false.
                                bool chip_in_pid_list = false;
                                for (int i = 0; i < PID.Length; i++)
                                {
                                    if (PID[i] == chip_id)
                                    {
                                        chip_in_pid_list = true;
                                        if (i < PID_related_BLID_memory_location.Length)
                                        {
                                            AddLog("Reading bootloader ID => ", false);

                                            byte? bootloader_id = null;
                                            // Reads one byte. SetMemoryAddress clears data and
                                            // stores the address plus length-1 = 0, and
                                            // SendCommand replaces data with the byte read.
                                            SetMemoryAddress((int)(PID_related_BLID_memory_location[i]), 1, ref data);
                                            bResult &= SendCommand(eSTMCommand.READMEMORY, ref data);
                                            try
                                            {
                                                if (bResult == true)
                                                {
                                                    bootloader_id = data[0];
                                                }
                                            }
                                            catch
                                            {
                                                bootloader_id = null;
                                            }

                                            if (bootloader_id != null)
                                            {
                                                AddLog("0x" + ((byte)bootloader_id).ToString("X2"), true);
                                            }
                                            else
                                            {
                                                AddLog("failed", true);
                                            }
                                        }
                                    }
                                }

                                //protocol 3.0B
                                AddLog("Check bootloader => ", false);
                                // Accepts only when every earlier read worked, the GET version is
                                // 0x30 or 0x31, GETVERSION reports the same value, and the chip is
                                // listed in PID.
                                if (bResult)
                                {
                                    bResult = (bootloader_1_version == 0x30 || bootloader_1_version == 0x31) && bootloader_1_version == bootloader_2_version && chip_in_pid_list;
                                }
                                if (bResult == true)
                                {
                                    AddLog("ok", true);
                                }
                                else
                                {
                                    AddLog("failed", true);
                                }
                            }

                            // erase memory
                            if (bResult == true)
                            {
                                // The plain erase is preferred when both are listed, and with
                                // neither the run stops here. data is emptied before each erase
                                // call for the reason given in SendCommand's ERASE branch.
                                if (support_full_erase == true)
                                {
                                    AddLog("Full erase by normal erase => please wait", true, false);

                                    data.Clear();
                                    bResult = SendCommand(eSTMCommand.ERASE, ref data);
                                    if (bResult == true)
                                    {
                                        AddLog("Full erase by normal erase => ok", true, true);
                                    }
                                    else
                                    {
                                        AddLog("Full erase by normal erase => failed", true, true);
                                    }
                                }
                                else if (support_full_erase_0xffff == true)
                                {
                                    AddLog("Full erase by extended erase => please wait", true, false);

                                    data.Clear();
                                    bResult = SendCommand(eSTMCommand.EXTENDEDERASE, ref data);
                                    if (bResult == true)
                                    {
                                        AddLog("Full erase by extended erase => ok", true, true);
                                    }
                                    else
                                    {
                                        AddLog("Full erase by extended erase => failed", true, true);
                                    }
                                }
                                else
                                {
                                    AddLog("Erase not suported => abort", true);
                                    bResult = false;
                                }

                                Thread.Sleep(DEFAULT_THREAD_SLEEP_DURATION);
                            }

                            if (bResult == true)
                            {
                                // The label shows the write mode. The extended special label
                                // replaces the verify label because read-back is skipped in that
                                // mode.
                                string write_text = "Write ";
                                if (m_verify_flash_write == true)
                                {
                                    write_text = "Write and check ";
                                }
                                if (m_use_extended_special_command_for_write == true)
                                {
                                    write_text = "Write (extended special) ";
                                }

                                //write firmware
                                AddLog(write_text + "0 of " + m_num_pages.ToString() + " pages => please wait", true, false);
                                // Each iteration writes one page. The stop conditions are checked
                                // first, so a failure, lost connection or abort ends the loop
                                // after the current page.
                                m_page_cnt = 0;
                                while (m_page_cnt < m_num_pages && bResult == true && m_download_active == true && m_try_abort == false)
                                {
                                    if (bResult == true && m_download_active == true && m_try_abort == false)
                                    {
                                        // Page address example: a page size of 256 and page 3 give
                                        // 0x08000000 + 768 = 0x08000300.
                                        int memory_write_start_address = (int)FLASH_MEMORY_BASE_ADDRESS + (m_page_cnt * m_page_size);

                                        // The extended special frame in data is subcommand byte
                                        // 0x31, four address bytes, two big-endian length bytes,
                                        // then the page. SetMemoryAddressExt is called without
                                        // clearing, so it appends after the subcommand.
                                        if (m_use_extended_special_command_for_write == true)
                                        {
                                            data.Clear();
                                            data.Add(Convert.ToByte(eSTMCommand.WRITEMEMORY));
                                            SetMemoryAddressExt(memory_write_start_address, m_page_size, ref data, false);
                                            for (int i = 0; i < m_page_size; i++)
                                            {
                                                data.Add(m_pages[m_page_cnt][i]);
                                            }
                                            bResult = SendCommand(eSTMCommand.EXTENDED_SPECIAL, ref data);
                                        }
                                        else
                                        {
                                            // Plain write frame: four address bytes, the length
                                            // minus one, then the page bytes, as SendCommand's
                                            // WRITEMEMORY branch expects. The page size must be 1
                                            // to 256 here because the length is stored in one
                                            // byte.
                                            SetMemoryAddress(memory_write_start_address, m_page_size, ref data);
                                            for (int i = 0; i < m_page_size; i++)
                                            {
                                                data.Add(m_pages[m_page_cnt][i]);
                                            }
                                            bResult = SendCommand(eSTMCommand.WRITEMEMORY, ref data);
                                        }

                                        Thread.Sleep(DEFAULT_THREAD_SLEEP_DURATION);
                                    }


                                    if (m_verify_flash_write == true && m_use_extended_special_command_for_write == false)
                                    {
                                        if (bResult == true && m_download_active == true && m_try_abort == false)
                                        {
                                            // Reads back the same address range. SendCommand
                                            // replaces data with the bytes read, which are then
                                            // compared one by one with the page buffer.
                                            int memory_read_start_address = (int)FLASH_MEMORY_BASE_ADDRESS + (m_page_cnt * m_page_size);
                                            SetMemoryAddress(memory_read_start_address, m_page_size, ref data);
                                            bResult = SendCommand(eSTMCommand.READMEMORY, ref data);

                                            if (bResult == true)
                                            {
                                                string fault_text = "";
                                                // The loop stops at the first mismatch, so at most
                                                // one error line is logged per page. A short reply
                                                // makes data[i] throw, which counts as a mismatch.
                                                for (int i = 0; (i < m_page_size) && bResult; i++)
                                                {
                                                    try
                                                    {
                                                        bResult &= m_pages[m_page_cnt][i] == data[i];
                                                    }
                                                    catch
                                                    {
                                                        bResult = false;
                                                    }
                                                    if (!bResult)
                                                    {
                                                        fault_text += "Error on byte " + i.ToString() + "\r\n";
                                                    }
                                                }
                                                // When every byte matches, fault_text is empty and
                                                // this call only refreshes the log display.
                                                AddLog(fault_text, false);
                                            }
                                            Thread.Sleep(DEFAULT_THREAD_SLEEP_DURATION);
                                        }
                                    }

                                    // Each progress line replaces the previous one, so the log
                                    // shows a single counter that keeps updating. The last page
                                    // reports ok, and a failure reports failed with its page
                                    // number.
                                    if (bResult == true && (m_page_cnt + 1) == m_num_pages)
                                    {
                                        AddLog(write_text + (m_page_cnt + 1).ToString() + " of " + m_num_pages.ToString() + " pages => ok", true, true);
                                    }
                                    else if (bResult == true)
                                    {
                                        AddLog(write_text + (m_page_cnt + 1).ToString() + " of " + m_num_pages.ToString() + " pages => please wait", true, true);
                                    }
                                    else
                                    {
                                        AddLog(write_text + (m_page_cnt + 1).ToString() + " of " + m_num_pages.ToString() + " pages => failed", true, true);
                                    }

                                    Thread.Sleep(DEFAULT_THREAD_SLEEP_DURATION);
                                    m_page_cnt++;
                                }
                            }

                            // Reboot is sent only when every page was written without an abort.
                            if (bResult == true && m_download_active == true && m_try_abort == false)
                            {
                                // reboot
                                data.Clear();
                                AddLog("Reboot => ", false);
                                bResult = SendCommand(eSTMCommand.REBOOT, ref data);
                                if (bResult == true)
                                {
                                    AddLog("ok", true);
                                }
                                else
                                {
                                    AddLog("failed", true);
                                }
                                Thread.Sleep(DEFAULT_THREAD_SLEEP_DURATION);
                            }

                            // After an abort, m_download_result stays 0. After a lost connection
                            // it stays at the -1 set by ConnectionLostCallback. Success moves on
                            // to the next multichannel entry, if any remain.
                            if (m_download_active == true && m_try_abort == false)
                            {
                                if (bResult == true)
                                {
                                    m_download_result = 1;

                                    m_current_multichannel_id++;
                                    if (m_current_multichannel_id < m_max_multichannels)
                                    {
                                        download_more_channels = true;
                                    }
                                }
                                else
                                {
                                    m_download_result = -1;
                                }
                            }

                            //DTR as power source
                            if (m_set_dtr_pin_for_power)
                            {
                                // DTR power is switched off after every connected pass, failed
                                // ones included.
                                m_api.SetDTR(false);
                            }
                        }
                        else
                        {
                            m_download_result = -2;
                        }
                        // Disconnect and the wait run for every pass that tried to connect,
                        // including a failed connect.
                        m_api.DisconnectFromProbit();
                        Thread.Sleep(com_close_sleep_duration);
                    }
                    m_timeout_exception_valid = false;

                    // The summary reports an abort ahead of any result code.
                    if (m_try_abort)
                    {
                        AddLog("Update aborted.", true);
                    }
                    else if (m_download_result == 1)
                    {
                        AddLog("Update ok.", true);
                    }
                    else if (m_download_result == -1)
                    {
                        AddLog("Update failed.", true);
                    }
                    else if (m_download_result == -2)
                    {
                        AddLog("Update not started because of busy comport.", true);
                    }
                    else
                    {
                        AddLog("Update exited without known reason.", true);
                    }
                }
                else
                {
                    AddLog("Failed to open firmware data.", true);
                }
                if (download_more_channels == true)
                {
                    AddLog("\r\nProceed with update of next component of device.\r\n", true);
                }
            }
            while (download_more_channels == true);

            // The run time covers all passes. The "c" format prints it as hh:mm:ss with fractions,
            // plus days if needed.
            TimeSpan time_diff = DateTime.Now - time_start;

            AddLog("-----------------------------------", true);
            AddLog("Update run time: " + time_diff.ToString("c", CultureInfo.InvariantCulture), true);
            AddLog("-----------------------------------", true);

            // The log is appended to the file once, after all passes.
            SaveLog();

            // IsActive keeps returning true for one more second after the log is written.
            // m_download_active becomes false only at the very end, which is the signal IsActive
            // callers wait for.
            Thread.Sleep(DEFAULT_POWER_UP_DELAY);
            m_download_active = false;
        }
        /// <summary>
        /// The API calls this for each received byte, on a thread other than MainThread. The byte
        /// passes through m_stream_queue and is moved at once into m_stream and m_stream_shadow.
        /// The nested locks take m_stream first and the queue second.
        /// </summary>
        private void UpdateStream(byte new_byte, List<byte> frame_data)
        {
            lock (m_stream_queue)
            {
                m_stream_queue.Enqueue(new_byte);
            }

            lock (m_stream)
            {
                lock (m_stream_queue)
                {
                    byte ret = m_stream_queue.Dequeue();
                    m_stream.Add(ret);
                    m_stream_shadow.Add(ret);
                }
            }
        }

        /// <summary>
        /// Handles errors reported by the API on its own thread. Timeouts count only while
        /// m_timeout_exception_valid is set, and port or stream loss is ignored. Any other result
        /// fails the download and clears m_download_active so MainThread's loops stop. It then
        /// restarts the API, sleeping a second in between, and registers this callback again.
        /// </summary>
        void ConnectionLostCallback(eProbitAnswerResult result, List<object> parameters)
        {
            if (result == eProbitAnswerResult.PROBIT_ANSWER_ERROR_TIMEOUT_EXCEPTION)
            {
                if (m_timeout_exception_valid == true)
                {
                    // important for SEGGER J-Link driver
                    // time difference between to ReadFile functions are much too high
                    // m_port.ReadTimeout will not work if port was inactive a certain amount of time.
                    m_download_result = -1;
                    m_download_active = false;
                }
            }
            else if (result == eProbitAnswerResult.PROBIT_ANSWER_ERROR_MAIN_COM_PORT_LOST || result == eProbitAnswerResult.PROBIT_ANSWER_ERROR_MAIN_COM_STREAM_LOST)
            {
                // ignore 
            }
            else
            {
                m_download_result = -1;
                m_download_active = false;
                m_api.Uninit();
                GC.Collect();
                Thread.Sleep(DEFAULT_POWER_UP_DELAY);
                m_api.Init();
                m_api.AddSpecialReceiveEvent(this.ConnectionLostCallback);
                m_api.MuteStreamLostTimeout(true);
            }
        }

        /// <summary>
        /// XOR of the first num_values bytes, limited to the array length; a null array gives 0.
        /// Example: address bytes 08 00 03 00 give 0x0B.
        /// </summary>
        private byte GetChecksum(byte[] array, int num_values)
        {
            byte ret = 0;
            if (array != null)
            {
                for (int i = 0; i < num_values && i < array.Length; i++)
                {
                    ret ^= array[i];
                }
            }
            return ret;
        }

        /// <summary>
        /// One's complement of a byte, sent after single-byte opcodes and codes as a check. ~ works
        /// on the value promoted to int, and &amp; 0xFF brings the result back into byte range:
        /// 0x31 gives 0xCE and 0x00 gives 0xFF.
        /// </summary>
        private byte GetComplement(byte value)
        {
            return Convert.ToByte(~value & 0xFF);
        }
        /// <summary>
        /// Builds the 5-byte address block used by READMEMORY and WRITEMEMORY: the address
        /// big-endian, then the length minus one. memory_length must be 1 to 256, otherwise
        /// Convert.ToByte throws OverflowException. Example: 0x1FFF77DE with length 1 gives 1F FF
        /// 77 DE 00. A null list is left alone.
        /// </summary>
        private void SetMemoryAddress(int memory_address, int memory_length, ref List<byte> _data, bool clear_before = true)
        {
            if (_data == null)
            {
                return;
            }
            if (clear_before == true)
            {
                _data.Clear();
            }
            _data.Add(Convert.ToByte((memory_address >> 24) & 0xFF));
            _data.Add(Convert.ToByte((memory_address >> 16) & 0xFF));
            _data.Add(Convert.ToByte((memory_address >> 8) & 0xFF));
            _data.Add(Convert.ToByte((memory_address >> 0) & 0xFF));

            _data.Add(Convert.ToByte(memory_length - 1));
        }
        /// <summary>
        /// Variant for the extended special write: the address big-endian, then the full length as
        /// two big-endian bytes, so 256 becomes 01 00. MainThread passes clear_before false so the
        /// block is appended after the subcommand byte.
        /// </summary>
        private void SetMemoryAddressExt(int memory_address, int memory_length, ref List<byte> _data, bool clear_before = true)
        {
            if (_data == null)
            {
                return;
            }
            if (clear_before == true)
            {
                _data.Clear();
            }
            _data.Add(Convert.ToByte((memory_address >> 24) & 0xFF));
            _data.Add(Convert.ToByte((memory_address >> 16) & 0xFF));
            _data.Add(Convert.ToByte((memory_address >> 8) & 0xFF));
            _data.Add(Convert.ToByte((memory_address >> 0) & 0xFF));

            _data.Add(Convert.ToByte((memory_length >> 8) & 0xFF));
            _data.Add(Convert.ToByte((memory_length >> 0) & 0xFF));
        }
        /// <summary>
        /// Drops unread bytes so the next reply is read from a fresh start. SendCommand calls it at
        /// the start of each command.
        /// </summary>
        private void ClearStream()
        {
            lock (m_stream)
            {
                m_stream.Clear();
            }
        }
        /// <summary>
        /// Works like WaitForAck but waits up to 60 s. It is used only after a global erase, whose
        /// ACK comes after the whole flash is erased.
        /// </summary>
        private bool WaitForAckLong()
        {
            bool bResult = false;

            cTime.eDeltaFormat format = cTime.eDeltaFormat.MILLISECOND;
            long delay_value = 60000; // 60s
            long start_offset = cTime.GetNow(format);
            do
            {
                Thread.Sleep(DEFAULT_THREAD_SLEEP_DURATION);

                lock (m_stream)
                {
                    if (m_stream.Count >= 1)
                    {
                        byte value = m_stream[0];
                        m_stream.RemoveRange(0, 1);

                        if (value == (byte)eSTMAnswer.ACK)
                        {
                            bResult = true;
                            break;
                        }
                        else if (value == (byte)eSTMAnswer.NACK)
                        {
                            break;
                        }
                    }
                }
            }
            while (cTime.GetDelta(format, start_offset) <= delay_value);

            return bResult;
        }
        /// <summary>
        /// Polls every 10 ms for about 2 s, taking bytes from the front of m_stream. ACK returns
        /// true and NACK returns false at once; any other byte is discarded and waiting goes on.
        /// The time check comes after the body, so an empty stream is still polled at least once.
        /// </summary>
        private bool WaitForAck()
        {
            bool bResult = false;

            cTime.eDeltaFormat format = cTime.eDeltaFormat.MILLISECOND;
            long delay_value = 2000; // 2s
            long start_offset = cTime.GetNow(format);
            do
            {
                Thread.Sleep(DEFAULT_THREAD_SLEEP_DURATION);

                lock (m_stream)
                {
                    if (m_stream.Count >= 1)
                    {
                        byte value = m_stream[0];
                        m_stream.RemoveRange(0, 1);

                        if (value == (byte)eSTMAnswer.ACK)
                        {
                            bResult = true;
                            break;
                        }
                        else if (value == (byte)eSTMAnswer.NACK)
                        {
                            break;
                        }
                    }
                }
            }
            while (cTime.GetDelta(format, start_offset) <= delay_value);

            return bResult;
        }
        /// <summary>
        /// Reads a length-prefixed reply, where a first byte N means N+1 bytes follow. Example: a
        /// GETID reply of 01 04 13 yields data = 04 13. The count byte and the payload each get
        /// their own 2 s limit, so the whole wait can reach about 4 s.
        /// </summary>
        private bool WaitForData(ref List<byte> data)
        {
            bool bResult = false;

            cTime.eDeltaFormat format = cTime.eDeltaFormat.MILLISECOND;
            long delay_value = 2000; // 2s
            long start_offset = cTime.GetNow(format);
            int number_of_bytes = 0;
            do
            {
                Thread.Sleep(DEFAULT_THREAD_SLEEP_DURATION);

                lock (m_stream)
                {
                    if (m_stream.Count >= 1)
                    {
                        byte value = m_stream[0];
                        m_stream.RemoveRange(0, 1);

                        number_of_bytes = value + 1;
                        bResult = true;
                        break;
                    }
                }
            }
            while (cTime.GetDelta(format, start_offset) <= delay_value);

            if (bResult == true)
            {
                bResult &= WaitForData(ref data, number_of_bytes);
            }

            return bResult;
        }
        /// <summary>
        /// Waits until at least number_of_bytes are buffered, then moves exactly that many into
        /// data, replacing its contents, and removes them from m_stream. Extra bytes, such as a
        /// trailing ACK, stay for the next WaitForAck. With a null data the bytes are still
        /// consumed, and on timeout data is left as it was.
        /// </summary>
        private bool WaitForData(ref List<byte> data, int number_of_bytes)
        {
            bool bResult = false;

            cTime.eDeltaFormat format = cTime.eDeltaFormat.MILLISECOND;
            long delay_value = 2000; // 2s
            long start_offset = cTime.GetNow(format);
            do
            {
                Thread.Sleep(DEFAULT_THREAD_SLEEP_DURATION);

                lock (m_stream)
                {
                    if (m_stream.Count >= number_of_bytes)
                    {
                        if (data != null)
                        {
                            data.Clear();
                            data.AddRange(m_stream.GetRange(0, number_of_bytes));
                        }
                        m_stream.RemoveRange(0, number_of_bytes);
                        bResult = true;
                        break;
                    }

                }
            }
            while (cTime.GetDelta(format, start_offset) <= delay_value);

            return bResult;
        }

        /// <summary>
        /// Sends one bootloader command and waits for its replies; each step runs only if the step
        /// before succeeded. _data carries the parameters in and, for reads, the reply out, with a
        /// layout that depends on the command. A command without a case here returns false. Every
        /// branch clears m_stream first so that stale bytes are not taken as this command's ACK.
        /// </summary>
        private bool SendCommand(eSTMCommand command, ref List<byte> _data)
        {
            bool bResult = false;
            switch (command)
            {
                case eSTMCommand.TRIGGER_BOOTLOADER:
                    {
                        // RTS is held high while the target is woken, then released with a 1 s
                        // pause before the sync byte. The buffer is cleared after that pause,
                        // which drops any bytes received during the reset.
                        m_api.SetRTS(true);
                        Thread.Sleep(com_close_sleep_duration);
                        if (m_trigger_with_power_cycle == true)
                        {
                            cMessageBox.Show("Please power off your device and press then OK and wait.", "Action");
                            Thread.Sleep(5000);
                            cMessageBox.Show("Please power on your device and press then OK.", "Action");
                            Thread.Sleep(DEFAULT_POWER_UP_DELAY);
                        }
                        else
                        {
                            // Four zero bytes are sent to wake the target, followed by a 3 s wait.
                            m_api.SendDataDirectMode(new byte[4]);
                            Thread.Sleep(3000);
                        }
                        m_api.SetRTS(false);
                        Thread.Sleep(DEFAULT_POWER_UP_DELAY);
                        ClearStream();
                        byte[] output = new byte[1];
                        output[0] = (byte)command;
                        // 0x7F is sent alone, without a complement, and a single ACK confirms that
                        // the bootloader answers.
                        bResult = m_api.SendDataDirectMode(output);
                        if (bResult)
                        {
                            bResult = WaitForAck();
                        }
                    }
                    break;
                case eSTMCommand.GET:
                    {
                        ClearStream();
                        byte[] output = new byte[2];
                        output[0] = (byte)command;
                        output[1] = GetComplement(output[0]);
                        bResult = m_api.SendDataDirectMode(output);
                        if (bResult)
                        {
                            bResult = WaitForAck();
                        }
                        if (bResult)
                        {
                            // GET expects an ACK, then a length-prefixed reply, then a closing
                            // ACK.
                            bResult = WaitForData(ref _data);
                        }
                        if (bResult)
                        {
                            bResult = WaitForAck();
                        }
                    }
                    break;
                case eSTMCommand.GETVERSION:
                    {
                        ClearStream();
                        byte[] output = new byte[2];
                        output[0] = (byte)command;
                        output[1] = GetComplement(output[0]);
                        bResult = m_api.SendDataDirectMode(output);
                        if (bResult)
                        {
                            bResult = WaitForAck();
                        }
                        if (bResult)
                        {
                            // The GETVERSION reply is a fixed 3 bytes with no count byte.
                            bResult = WaitForData(ref _data, 3);
                        }
                        if (bResult)
                        {
                            bResult = WaitForAck();
                        }
                    }
                    break;
                case eSTMCommand.GETID:
                    {
                        ClearStream();
                        byte[] output = new byte[2];
                        output[0] = (byte)command;
                        output[1] = GetComplement(output[0]);
                        bResult = m_api.SendDataDirectMode(output);
                        if (bResult)
                        {
                            bResult = WaitForAck();
                        }
                        if (bResult)
                        {
                            bResult = WaitForData(ref _data);
                        }
                        if (bResult)
                        {
                            bResult = WaitForAck();
                        }
                    }
                    break;
                case eSTMCommand.READMEMORY:
                    {
                        // _data must hold the 5-byte block from SetMemoryAddress. The length is
                        // read here, before the reply overwrites _data. The order is opcode, ACK,
                        // address with XOR checksum, ACK, length-1 with its complement, ACK, then
                        // exactly that many bytes with no count prefix.
                        int number_of_bytes_to_read = _data[4] + 1;

                        ClearStream();
                        byte[] output = new byte[2];
                        output[0] = (byte)command;
                        output[1] = GetComplement(output[0]);
                        bResult = m_api.SendDataDirectMode(output);
                        if (bResult)
                        {
                            bResult = WaitForAck();
                        }
                        if (bResult)
                        {
                            output = new byte[5];
                            output[0] = _data[0];
                            output[1] = _data[1];
                            output[2] = _data[2];
                            output[3] = _data[3];
                            // XOR of the four address bytes, so 0x08000300 gets a checksum of
                            // 0x0B.
                            output[4] = GetChecksum(output, 4);
                            bResult = m_api.SendDataDirectMode(output);
                        }
                        if (bResult)
                        {
                            bResult = WaitForAck();
                        }
                        if (bResult)
                        {
                            output = new byte[2];
                            output[0] = _data[4];
                            output[1] = GetComplement(output[0]);
                            bResult = m_api.SendDataDirectMode(output);
                        }
                        if (bResult)
                        {
                            bResult = WaitForAck();
                        }
                        if (bResult)
                        {
                            bResult = WaitForData(ref _data, number_of_bytes_to_read);
                        }
                    }
                    break;
                // Sends the target address with its checksum, then waits for two ACKs in a row.
                case eSTMCommand.GO:
                    {
                        ClearStream();
                        byte[] output = new byte[2];
                        output[0] = (byte)command;
                        output[1] = GetComplement(output[0]);
                        bResult = m_api.SendDataDirectMode(output);
                        if (bResult)
                        {
                            bResult = WaitForAck();
                        }
                        if (bResult)
                        {
                            output = new byte[5];
                            output[0] = _data[0];
                            output[1] = _data[1];
                            output[2] = _data[2];
                            output[3] = _data[3];
                            output[4] = GetChecksum(output, 4);
                            bResult = m_api.SendDataDirectMode(output);
                        }
                        if (bResult)
                        {
                            bResult = WaitForAck();
                        }
                        if (bResult)
                        {
                            bResult = WaitForAck();
                        }
                    }
                    break;
                case eSTMCommand.WRITEMEMORY:
                    {
                        // _data holds four address bytes, length-1 at index 4, then the payload
                        // from index 5. The data frame is length-1, the payload and an XOR over
                        // both, so 256 bytes give a 258-byte frame that starts with 0xFF.
                        int number_of_bytes_to_write = _data[4] + 1;

                        ClearStream();
                        byte[] output = new byte[2];
                        output[0] = (byte)command;
                        output[1] = GetComplement(output[0]);
                        bResult = m_api.SendDataDirectMode(output);
                        if (bResult)
                        {
                            bResult = WaitForAck();
                        }
                        if (bResult)
                        {
                            output = new byte[5];
                            output[0] = _data[0];
                            output[1] = _data[1];
                            output[2] = _data[2];
                            output[3] = _data[3];
                            output[4] = GetChecksum(output, 4);
                            bResult = m_api.SendDataDirectMode(output);
                        }
                        if (bResult)
                        {
                            bResult = WaitForAck();
                        }
                        if (bResult)
                        {
                            output = new byte[2 + number_of_bytes_to_write];
                            output[0] = (_data[4]);
                            for (int i = 0; i < number_of_bytes_to_write; i++)
                            {
                                output[1 + i] = _data[5 + i];
                            }
                            // The checksum covers the length byte and every payload byte, but not
                            // the address.
                            output[1 + number_of_bytes_to_write] = GetChecksum(output, 1 + number_of_bytes_to_write);
                            bResult = m_api.SendDataDirectMode(output);
                        }
                        if (bResult)
                        {
                            bResult = WaitForAck();
                        }
                    }
                    break;
                // Sends the opcode, then waits for two ACKs.
                case eSTMCommand.WRITEUNPROTECT:
                    {
                        ClearStream();
                        byte[] output = new byte[2];
                        output[0] = (byte)command;
                        output[1] = GetComplement(output[0]);
                        bResult = m_api.SendDataDirectMode(output);
                        if (bResult)
                        {
                            bResult = WaitForAck();
                        }
                        if (bResult)
                        {
                            bResult = WaitForAck();
                        }
                    }
                    break;
                case eSTMCommand.REBOOT:
                    {
                        ClearStream();
                        byte[] output = new byte[2];
                        // The reboot step sends the write-unprotect opcode, expects its two ACKs
                        // and then drops RTS. The REBOOT value 0x74 itself is never sent.
                        output[0] = (byte)eSTMCommand.WRITEUNPROTECT;
                        output[1] = GetComplement(output[0]);
                        bResult = m_api.SendDataDirectMode(output);
                        if (bResult)
                        {
                            bResult = WaitForAck();
                        }
                        if (bResult)
                        {
                            bResult = WaitForAck();
                        }
                        m_api.SetRTS(false);
                    }
                    break;
                case eSTMCommand.ERASE:
                    {
                        ClearStream();
                        byte[] output = new byte[2];
                        output[0] = (byte)command;
                        output[1] = GetComplement(output[0]);
                        bResult = m_api.SendDataDirectMode(output);
                        if (bResult)
                        {
                            bResult = WaitForAck();
                        }
                        // The global-erase code is sent only when the opcode was acknowledged
                        // and the caller passes an empty _data, so callers must clear it first.
                        // With data present, only the opcode is sent and any erase list is left
                        // to the device.
                        if (bResult && _data.Count == 0)
                        {
                            // Global erase code 0xFF with its complement 0x00. Its ACK is awaited
                            // for up to 60 s.
                            output = new byte[2];
                            output[0] = 0xFF;
                            output[1] = GetComplement(output[0]);
                            bResult = m_api.SendDataDirectMode(output);

                            if (bResult)
                            {
                                bResult = WaitForAckLong();
                            }
                        }
                    }
                    break;
                case eSTMCommand.EXTENDEDERASE:
                    {
                        ClearStream();
                        byte[] output = new byte[2];
                        output[0] = (byte)command;
                        output[1] = GetComplement(output[0]);
                        bResult = m_api.SendDataDirectMode(output);
                        if (bResult)
                        {
                            bResult = WaitForAck();
                        }
                        if (bResult && _data.Count == 0)
                        {
                            // Extended global erase code 0xFFFF, followed by the complement of the
                            // second byte, 0x00, which also equals the XOR of FF FF.
                            output = new byte[3];
                            output[0] = 0xFF;
                            output[1] = 0xFF;
                            output[2] = GetComplement(output[1]);
                            bResult = m_api.SendDataDirectMode(output);

                            if (bResult)
                            {
                                bResult = WaitForAckLong();
                            }
                        }
                    }
                    break;
                case eSTMCommand.EXTENDED_SPECIAL:
                    {
                        // _data holds the subcommand at 0, the address at 1..4, the big-endian
                        // length at 5..6 and the payload from 7. For 256 bytes the length reads
                        // 0x0100.
                        int number_of_bytes_to_write = (_data[5] << 8) | (_data[6] << 0);

                        ClearStream();
                        byte[] output = new byte[2];
                        output[0] = (byte)command;
                        output[1] = GetComplement(output[0]);
                        bResult = m_api.SendDataDirectMode(output);
                        if (bResult)
                        {
                            bResult = WaitForAck();
                        }
                        if (bResult)
                        {
                            // The subcommand is sent as one byte plus its complement.
                            output = new byte[2];
                            output[0] = _data[0];
                            output[1] = GetComplement(output[0]);
                            bResult = m_api.SendDataDirectMode(output);
                        }
                        if (bResult)
                        {
                            bResult = WaitForAck();
                        }
                        if (bResult)
                        {
                            // Parameter block: the 2-byte length 0x0004, then the four address
                            // bytes. output[6] is still 0 when the checksum is taken, so the
                            // result equals the XOR of the first six bytes.
                            output = new byte[7];
                            output[0] = 0x00;
                            output[1] = 0x04;
                            output[2] = _data[1];
                            output[3] = _data[2];
                            output[4] = _data[3];
                            output[5] = _data[4];
                            output[6] = GetChecksum(output, 7);
                            bResult = m_api.SendDataDirectMode(output);
                        }
                        if (bResult)
                        {
                            bResult = WaitForAck();
                        }
                        if (bResult)
                        {
                            // Data block: the two length bytes, the payload, then the XOR of all
                            // of them. Two ACKs are expected after it.
                            output = new byte[3 + number_of_bytes_to_write];
                            output[0] = (_data[5]);
                            output[1] = (_data[6]);
                            for (int i = 0; i < number_of_bytes_to_write; i++)
                            {
                                output[2 + i] = _data[7 + i];
                            }
                            output[2 + number_of_bytes_to_write] = GetChecksum(output, 2 + number_of_bytes_to_write);
                            bResult = m_api.SendDataDirectMode(output);
                        }
                        if (bResult)
                        {
                            bResult = WaitForAck();
                        }
                        if (bResult)
                        {
                            bResult = WaitForAck();
                        }
                    }
                    break;
            }

            return bResult;
        }

        /// <summary>
        /// Appends text without replacing the previous line.
        /// </summary>
        private void AddLog(string str, bool newline)
        {
            AddLog(str, newline, false);
        }
        /// <summary>
        /// Strips NUL characters, appends the text to m_logdata under the lock (first removing the
        /// last line if asked) and passes the full log text to m_update. Each character must be at
        /// most 0xFF, because Convert.ToByte throws OverflowException for larger char values.
        /// </summary>
        private void AddLog(string str, bool newline, bool replace_last_line)
        {
            //remove null characters from string
            string clean_str = "";
            for (int i = 0; i < str.Length; i++)
            {
                char current_char = Convert.ToChar(str.Substring(i, 1));
                if (Convert.ToByte(current_char) != 0x00)
                {
                    clean_str += current_char.ToString();
                }
            }

            // The abort request from another thread appends to the log as well, so the log is
            // changed under a lock.
            lock (m_logdata_lock)
            {
                //if line should be deleted, search position to delete from existing log data
                if (replace_last_line == true)
                {
                    //remove last newline if available
                    if (m_logdata.EndsWith("\r\n") == true)
                    {
                        // Replacing works on lines ending in CRLF: "A\r\nB\r\n" becomes "A\r\nB"
                        // and is then cut after the remaining CRLF to "A\r\n", so the new text
                        // takes B's place. A log with a single line is emptied.
                        m_logdata = m_logdata.Remove(m_logdata.Length - 2);
                    }

                    //search last newline
                    int last_newline_pos = m_logdata.LastIndexOf("\r\n");
                    if (last_newline_pos < 0)
                    {
                        //search failed -> delete hole log data
                        m_logdata = "";
                    }
                    else
                    {
                        //serach seemed to be successful -> cut string on posision of newline
                        if ((last_newline_pos + 2) < m_logdata.Length)
                        {
                            // If the log ended with an empty line, only that empty line is
                            // replaced and nothing more is cut.
                            m_logdata = m_logdata.Remove(last_newline_pos + 2);
                        }
                    }
                }

                //add string to log data
                m_logdata += clean_str;
                if (newline == true)
                {
                    m_logdata += "\r\n";
                }
            }

            if (m_update != null)
            {
                // BeginInvoke runs the handler asynchronously with the current log string, so
                // AddLog does not wait for the display.
                m_update.BeginInvoke(m_logdata, null, null);
            }
        }
        /// <summary>
        /// Appends the log to "Probit Updater.log" in the current working directory, after first
        /// adding three blank lines to m_logdata as well. OpenOrCreate with a seek to the end keeps
        /// the entries of earlier runs. Any failure to open or write is swallowed.
        /// </summary>
        private void SaveLog()
        {
            FileStream m_logfile = null;
            try
            {
                m_logfile = new FileStream("Probit Updater.log", FileMode.OpenOrCreate);
            }
            catch
            {
                m_logfile = null;
            }

            if (m_logfile != null)
            {
                try
                {
                    m_logfile.Seek(0, SeekOrigin.End);
                    lock (m_logdata_lock)
                    {
                        m_logdata += "\r\n\r\n\r\n";
                    }
                    // The whole encoded text is written; with a multi-byte encoding it is longer
                    // than the character count.
                    byte[] log_bytes = Encoding.Default.GetBytes(m_logdata);
                    m_logfile.Write(log_bytes, 0, log_bytes.Length);
                }
                catch
                {
                }
                m_logfile.Close();
            }
        }

        /// <summary>
        /// Fills m_pages from the image and sets m_num_pages. It returns false, with m_num_pages 0,
        /// when the file name is unset, no source opens, or the file is empty or larger than the
        /// page buffers. A manifest resource is tried before a file on disk with the same name.
        /// </summary>
        private bool BootloaderSTM_LoadFirmwares(string channel_id)
        {
            m_num_pages = 0;
            if (m_filename != null)
            {

                string file_to_open = m_filename;
                if (channel_id != null && file_to_open.Contains("%X"))
                {
                    file_to_open = file_to_open.Replace("%X", channel_id);
                }
                bool bResult = false;

                Stream f = null;
                try
                {
                    if (m_file_embedded_assembly == null)
                    {
                        // The executing assembly chosen here is stored and reused on later calls.
                        m_file_embedded_assembly = Assembly.GetExecutingAssembly();
                    }

                    f = m_file_embedded_assembly.GetManifestResourceStream(file_to_open);
                    bResult = f != null;
                }
                catch
                {
                    bResult = false;
                }

                if (bResult == false)
                {
                    // try file on disk
                    try
                    {
                        f = new FileStream(file_to_open, FileMode.Open, FileAccess.Read);
                        bResult = f != null;
                    }
                    catch
                    {
                        bResult = false;
                    }
                }

                if (bResult == true)
                {
                    f.Seek(0, SeekOrigin.Begin);
                    int filelength = Convert.ToInt32(f.Length);

                    // Size limit example: 512 pages of 256 bytes accept up to 131072 bytes.
                    if (filelength > 0 && filelength <= (m_max_num_pages * m_page_size))
                    {
                        int i = 0;
                        int j = 0;
                        while (i < filelength)
                        {
                            // Each page is first set to 0xFF, so the unused end of a short last
                            // page stays 0xFF. A 600-byte file with 256-byte pages gives 3 pages,
                            // the last holding 88 file bytes and 168 bytes of 0xFF.
                            for (int j2 = 0; j2 < m_pages[j].Length; j2++)
                            {
                                m_pages[j][j2] = 0xFF;
                                m_pages_read[j][j2] = 0xFF;
                            }

                            if ((i + m_page_size) <= filelength)
                            {
                                f.Seek(i, SeekOrigin.Begin);
                                f.Read(m_pages[j], 0, m_page_size);
                            }
                            else
                            {
                                f.Seek(i, SeekOrigin.Begin);
                                f.Read(m_pages[j], 0, filelength - i);
                            }
                            i += m_page_size;
                            j++;
                        }
                        f.Close();

                        // The size check above keeps j at or below m_max_num_pages here.
                        if (j <= m_max_num_pages)
                        {
                            m_num_pages = j;
                            return true;
                        }
                    }
                    f.Close();
                }
            }
            return false;
        }

        /// <summary>
        /// Sets bit port in the register at power_reg_addr. It then writes mode 01 into pin io's
        /// two-bit field in that port's mode register. Both are read-modify-write through the
        /// bootloader memory commands. Example: port 2 gives a mode register at 0x58020C00, and io
        /// 5 uses bits 10 and 11. It returns false at the first failed read or write.
        /// </summary>
        private bool EnableGPIOOutput(int port, int io)
        {
            int power_reg_addr = 0x58024540;
            int power_reg = 0;
            if (ReadRegister(power_reg_addr, ref power_reg))
            {
                power_reg |= 0x00000001 << port;
                if (WriteRegister(power_reg_addr, power_reg))
                {
                    int mode_reg_addr = 0x58020400 + (port * 0x400);
                    int mode_reg = 0;
                    if (ReadRegister(mode_reg_addr, ref mode_reg))
                    {
                        mode_reg &= ~(0x00000003 << (io * 2));
                        // Mode 01 makes the pin a general-purpose output.
                        mode_reg |= (0x00000001 << (io * 2));
                        return WriteRegister(mode_reg_addr, mode_reg);
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Writes a single bit to the register 0x18 above the port's mode register: bit io to set
        /// the pin, or bit io+16 to clear it. Example for io 3: 0x00000008 to set and 0x00080000 to
        /// clear. Nothing is read first; the value holds only that one bit.
        /// </summary>
        private bool SetGPIOOutput(int port, int io, bool set)
        {
            int outreg_addr = 0x58020400 + (port * 0x400) + 0x18;
            int outreg = 0;
            if (set == true)
            {
                outreg = 0x00000001 << io;
            }
            else
            {
                outreg = 0x00000001 << (io + 16);
            }
            return WriteRegister(outreg_addr, outreg);
        }

        /// <summary>
        /// Writes a 32-bit value with WRITEMEMORY: the address big-endian, the length byte 3 for
        /// four bytes, then the value least significant byte first. Example: 0x00000005 is sent as
        /// 05 00 00 00.
        /// </summary>
        private bool WriteRegister(int reg_addr, int reg_value)
        {
            List<byte> data = new List<byte>();
            data.Clear();
            data.Add(Convert.ToByte((reg_addr >> 24) & 0xFF));
            data.Add(Convert.ToByte((reg_addr >> 16) & 0xFF));
            data.Add(Convert.ToByte((reg_addr >> 8) & 0xFF));
            data.Add(Convert.ToByte((reg_addr >> 0) & 0xFF));

            data.Add(Convert.ToByte(3));

            data.Add(Convert.ToByte((reg_value >> 0) & 0xFF));
            data.Add(Convert.ToByte((reg_value >> 8) & 0xFF));
            data.Add(Convert.ToByte((reg_value >> 16) & 0xFF));
            data.Add(Convert.ToByte((reg_value >> 24) & 0xFF));

            return SendCommand(eSTMCommand.WRITEMEMORY, ref data);
        }

        /// <summary>
        /// Reads four bytes at reg_addr and builds the value least significant byte first, matching
        /// WriteRegister's byte order, so bytes 05 00 00 00 give 5. reg_value changes only when the
        /// read succeeds and returns exactly four bytes.
        /// </summary>
        private bool ReadRegister(int reg_addr, ref int reg_value)
        {
            List<byte> data = new List<byte>();
            data.Clear();
            data.Add(Convert.ToByte((reg_addr >> 24) & 0xFF));
            data.Add(Convert.ToByte((reg_addr >> 16) & 0xFF));
            data.Add(Convert.ToByte((reg_addr >> 8) & 0xFF));
            data.Add(Convert.ToByte((reg_addr >> 0) & 0xFF));

            data.Add(Convert.ToByte(3));

            if (SendCommand(eSTMCommand.READMEMORY, ref data))
            {
                if (data.Count == 4)
                {
                    reg_value = (data[3] << 24) | (data[2] << 16) | (data[1] << 8) | (data[0] << 0);
                    return true;
                }
            }

            return false;
        }

    }
}
