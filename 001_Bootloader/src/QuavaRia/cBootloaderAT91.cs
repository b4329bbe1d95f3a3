// diese Dll dient dem Download von Software in einen Probit Logikkontroller.

using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using System.IO.Ports;
using System.IO;
using System.Windows.Forms;
using System.Threading;

using ProbitAPI;

namespace Bootloader.QuavaRia
{
    /// <summary>
    /// Downloads one or more firmware images to a controller's bootloader over a direct-mode
    /// connection of the Probit API. MainThread runs the whole job and blocks. Received bytes
    /// arrive through UpdateStream, which drives the state machine in Update, and
    /// ConnectionLostCallback can end the job from the API side. Other threads can poll IsActive,
    /// read m_logdata and m_download_result, or call TryAbortDownload.
    /// </summary>
    public class cBootloaderAT91
    {
        #region constructor

        /// <summary>
        /// filenames and download_levels are parallel lists indexed by file, so download_levels
        /// needs at least one entry per file. An API instance passed in is also Uninit'ed and
        /// Init'ed again, and this object's callback is registered on it.
        /// </summary>
        public cBootloaderAT91(List<string> filenames, Assembly file_embedded_assembly, List<int> download_levels, int page_size, int max_num_pages, cProbitAPI api)
        {
            m_filenames               = filenames;
            m_file_embedded_assembly  = file_embedded_assembly;
            m_download_levels         = download_levels;
            m_page_size               = page_size;
            m_max_num_pages           = max_num_pages;

            // create page buffers
            if ((m_page_size != 0) && (m_max_num_pages != 0))
            {
                // One list per file, each holding m_max_num_pages buffers of m_page_size bytes,
                // all allocated up front. For example, 2 files with 512 pages of 256 bytes take 2
                // × 128 KiB.
                m_pages = new List<List<byte[]>>();
                for (int i = 0; i < filenames.Count; i++)
                {
                    m_pages.Add(new List<byte[]>());
                    for (int j = 0; j < m_max_num_pages; j++)
                    {
                        m_pages[i].Add(new byte[m_page_size]);
                    }
                }
            }

            // Filled by BootloaderAT91_LoadFirmwares with one page count per file. IsActive,
            // Update and SendData index it by file.
            m_num_pages = new List<int>();

            if (api == null)
            {
                m_api = new cProbitAPI();
            }
            else
            {
                m_api = api;
            }

            // Same reset and registration sequence as the default branch of
            // ConnectionLostCallback, so the two should stay in step.
            m_api.Uninit();
            m_api.Init();
            m_api.AddSpecialReceiveEvent(ConnectionLostCallback);
            m_api.MuteStreamLostTimeout(true);
        }

        #endregion

        #region control functions

        /// <summary>
        /// Returns false without scanning while a download runs.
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
        /// The stored values are used by the next connect in MainThread. Changes are rejected with
        /// false while a download runs, so the running session keeps its target.
        /// </summary>
        public bool SetConnectionParameters(cProbitConnectionInfo connection, string pw)
        {
            if (m_download_active == true)
            {
                return false;
            }

            m_connection = connection;
            m_pw = pw;

            return true;
        }

        /// <summary>
        /// Only raises a flag, which MainThread checks in its wait and connect loops before it
        /// disconnects. Update does not read the flag, so the state machine stays where it was.
        /// Nothing happens when no download is active.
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
        /// Progress in pages across all files: the pages of files before the current index plus
        /// m_page_cnt of the current file, out of the sum over all files. For example, files of 10
        /// and 20 pages with the second active and m_page_cnt 5 give step 15 and max_step 30. The
        /// refs are left unchanged when no download runs.
        /// </summary>
        public bool IsActive(ref int step, ref int max_step)
        {
            if (m_download_active == true)
            {
                step = 0;
                max_step = 0;

                // run trough all downlaod stages
                for (int i = 0; i < m_num_pages.Count; i++)
                {
                    if (i < m_current_download_file_index)
                    {
                        // download stage already complete
                        step += m_num_pages[i];
                    }
                    max_step += m_num_pages[i];
                }
                step += m_page_cnt;
            }

            return m_download_active;
        }

        public bool IsActive()
        {
            return m_download_active;
        }
        #endregion

        #region thread

        /// <summary>
        /// Blocking run of the whole job. It returns only after m_download_active turns false or an
        /// abort is requested, and after the log is saved. Resetting the state here lets the same
        /// object run again.
        /// </summary>
        public void MainThread()
        {
            // clear all
            m_download_active = true;
            m_try_abort = false;
            m_download_result = 0;
            m_page_cnt = 0;
            m_timeout_exception_valid = false;
            m_log_split = "";
            m_logdata = "";

            m_logdata += "-----------------------------------\r\n";
            m_logdata += DateTime.Now.ToString(@"yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + "\r\n";
            m_logdata += "-----------------------------------\r\n";

            // start with first download
            m_current_download_file_index = 0;

            // load firmwares
            if (this.BootloaderAT91_LoadFirmwares() && (m_api != null))
            {
                // A successful session keeps one connection open across all files and leaves this
                // loop only when m_download_active is false or an abort is set. When the connect
                // fails, m_download_active stays true, so the loop retries after the close pause
                // until aborted.
                while ((m_current_download_file_index < m_filenames.Count) && (m_try_abort == false) && (m_download_active == true))
                {
                    m_counter = 0;
                    this.m_stream = "";
                    // Each connection attempt starts waiting for the bootloader banner with an
                    // empty buffer and counter.
                    this.m_download_state = WAIT_FOR_BOOTLOADER;

                    if (m_try_abort == false)
                    {
                        // Direct mode at 115200 baud with UpdateStream as the byte handler. From
                        // here on, Update runs for each received byte while this thread waits.
                        if (m_api.ConnectToProbitDirectMode(m_connection, m_pw, 115200, null, null, UpdateStream, true, false) == true)
                        {
                            m_api.FlushQueues();
                       
                            // wait for end of download
                            while ((m_download_active == true) && (m_try_abort == false))
                            {
                                // Polling only: Update or ConnectionLostCallback ends the wait by
                                // clearing m_download_active.
                                Thread.Sleep(1);
                            }
                            m_download_state = IDLE;
                        }
                    }
                    m_api.DisconnectFromProbit();

                    // Waits com_close_sleep_duration (500 ms) after each disconnect, before a new
                    // connect attempt or the final log.
                    Thread.Sleep(com_close_sleep_duration);

                }

                // download finished
                m_timeout_exception_valid = false;

                // write log
                lock (m_logdata_lock)
                {
                    // The four checks cover result 0 with and without abort, 1, and -1. Any other
                    // value writes no result line.
                    if ((m_try_abort == true) && (m_download_result == 0))
                    {
                        m_logdata += "Update aborted.\r\n";
                    }
                    if ((m_try_abort == false) && (m_download_result == 0))
                    {
                        m_logdata += "Update exited without known reason.\r\n";
                    }
                    if (m_download_result == 1)
                    {
                        m_logdata += "Update finished.\r\n";
                    }
                    if (m_download_result == -1)
                    {
                        m_logdata += "Update failed.\r\n";
                    }
                }
            }
            else
            {
                lock (m_logdata_lock)
                {
                    m_logdata += "Failed to open firmware data.\r\n";
                }
            }

            // Also runs after a load failure, so every run appends an entry to the log file.
            SaveLog();

            m_download_active = false;
        }

        #endregion

        #region private callbacks

        /// <summary>
        /// Called by the API for each received byte. Each byte becomes one char with the same code
        /// (0 to 255), so the string works as a byte buffer that ParseStream reads back byte by
        /// byte. Update runs after every byte, so matches are tested at the end of the growing
        /// buffer.
        /// </summary>
        private void UpdateStream(byte new_byte, List<byte> frame_data)
        {
            m_stream += Convert.ToChar(new_byte).ToString();
            Update();
        }

        /// <summary>
        /// TIMEOUT fails the job only after the second bootloader banner has set
        /// m_timeout_exception_valid. Canceled commands and internal interrupts never fail it. Any
        /// other result fails the download and rebuilds the API registration as in the constructor.
        /// </summary>
        private void ConnectionLostCallback(ProbitAPI.Global.Defines.eProbitAnswerResult result, List<object> parameters)
        {
            switch (result)
            {
                case ProbitAPI.Global.Defines.eProbitAnswerResult.TIMEOUT:
                    {
                        if (m_timeout_exception_valid == true)
                        {
                            m_download_result = -1;
                            m_download_active = false;
                            m_download_state = IDLE;
                        }
                        break;
                    }
                case ProbitAPI.Global.Defines.eProbitAnswerResult.COMMAND_CANCELED: { break; }
                case ProbitAPI.Global.Defines.eProbitAnswerResult.INTERNAL_INTERRUPT: { break; }
                default:
                    {
                        m_download_result = -1;
                        m_download_active = false;
                        m_download_state = IDLE;

                        // Reinitialisation with a 1000 ms pause between Uninit and Init. The
                        // callback is added again after Init.
                        m_api.Uninit();
                        GC.Collect();
                        Thread.Sleep(startup_sleep_duration);
                        m_api.Init();
                        m_api.AddSpecialReceiveEvent(ConnectionLostCallback);
                        m_api.MuteStreamLostTimeout(true);
                        break;
                    }
            }
        }

        #endregion

        #region private

        /// <summary>
        /// State machine step for one received byte. In the waiting states for controller info,
        /// confirmation or page requests, the first switch jumps to DOWNLOAD_FINISHED when the
        /// buffer ends with the shutdown or start text, and the second switch handles that state in
        /// the same call. Every other state waits for its text or frame at the end of m_stream,
        /// logs what came before it, clears the buffer and sends the next command.
        /// </summary>
        private void Update()
        {
            int page = 0;

            // terminal task independent commands
            switch (this.m_download_state)
            {
                case WAIT_FOR_CONTROLLER_INFO:
                case WAIT_FOR_PAGE_REQUEST:
                case WAIT_FOR_CONFIRMATION:
                    {
                        if ((ParseStream(STR_SHUTDOWN_BOOTLOADER) == true) || (ParseStream(STR_STARTING_APPLICATION) == true))
                        {
                            this.m_download_state = DOWNLOAD_FINISHED;
                        }
                        break;
                    }
            }

            // action depending on task
            switch (this.m_download_state)
            {
                case IDLE:
                    {
                        // Bytes received while idle are discarded.
                        this.m_stream = "";
                        m_counter = 0;
                        break;
                    }
                case WAIT_FOR_BOOTLOADER:
                    {
                        // wait until counter = 2 - wait for first occurance of the STR_BOOTLOADER_WAITING,
                        // because after this occurance, the AT91 speed can be determined by the host
                        if (ParseStream(STR_BOOTLOADER_WAITING) == true)
                        {
                            m_counter++;
                            // Keeps the buffer from the first waiting text onward, so anything
                            // received before it is not logged.
                            m_stream = m_stream.Substring(m_stream.IndexOf(STR_BOOTLOADER_WAITING), m_stream.Length - m_stream.IndexOf(STR_BOOTLOADER_WAITING));
                            AddLog(m_stream, false);
                            m_stream = "";
                            // On the second banner (m_counter 2), the first command goes out with
                            // the file's download level, and timeouts start to count.
                            if (m_counter > 1)
                            {
                                m_timeout_exception_valid = true;
                                SendData(AT91_FIRST_COMMAND, m_download_levels[m_current_download_file_index]);
                                this.m_download_state = WAIT_FOR_CONTROLLER_INFO;
                            }
                        }
                        break;
                    }
                case WAIT_FOR_CONTROLLER_INFO:
                    {
                        // wait until STR_CONTROLLER_INFO_END is seen in the stream
                        if (ParseStream(STR_CONTROLLER_INFO_END) == true)
                        {
                            AddLog(m_stream, false);
                            m_stream = "";
                            // The second command carries the page count of the current file.
                            SendData(AT91_SECOND_COMMAND, m_num_pages[m_current_download_file_index]);
                            this.m_download_state = WAIT_FOR_CONFIRMATION;
                        }
                        break;
                    }
                case WAIT_FOR_CONFIRMATION:
                    {
                        // wait until STR_DOWNLOAD_CONFIRMED is seen in the stream
                        if (ParseStream(STR_DOWNLOAD_CONFIRMED) == true)
                        {
                            AddLog(m_stream, false);
                            m_stream = "";
                            this.m_download_state = WAIT_FOR_PAGE_REQUEST;
                        }
                        break;
                    }
                case WAIT_FOR_PAGE_REQUEST:
                    {
                        // wait until page number is seen in the stream
                        if (ParseStream(ref page) == true)
                        {
                            // Progress comes from the requested page number, whose buffer index is
                            // page - 64. For example, with 10 pages a request for page 73 gives
                            // m_page_cnt 0, and a request for page 64 gives 9.
                            m_page_cnt = m_num_pages[m_current_download_file_index] - (page - 64) - 1;
                            AddLog(m_stream + "Page " + Convert.ToString(page) + " requested => page send \r\n", true);
                            m_stream = "";
                            // The state stays the same, so the controller can request any page,
                            // again or in any order, until the finish text arrives.
                            SendData(AT91_PAGE_SEND, page);
                            this.m_download_state = WAIT_FOR_PAGE_REQUEST;
                        }
                        break;
                    }
                // Reached only through the first switch. The buffer is logged first, so
                // m_log_split holds all of this file's bootloader text before the checks below.
                case DOWNLOAD_FINISHED:
                    {
                        AddLog(m_stream, false);
                        m_stream = "";
                        m_counter = 0;

                        m_current_download_file_index++;
                        m_page_cnt = 0;
                        // Fails when the failure text appears anywhere in the whole run log, or
                        // when this file's text since the last finish lacks the success text.
                        if ((m_logdata.Contains("Download failed") == true) || (m_log_split.Contains("Download successful") == false))
                        {
                            m_download_result = -1;
                        }

                        if (m_download_result == 0)
                        {
                            if (m_current_download_file_index < m_filenames.Count)
                            {
                                // The controller restarts for the next file, so timeouts are
                                // ignored again until its second waiting message.
                                m_timeout_exception_valid = false;
                                this.m_download_state = WAIT_FOR_BOOTLOADER;
                            }
                            else
                            {
                                // download finished
                                m_timeout_exception_valid = false;
                                m_download_result = 1;
                                m_download_active = false;
                                m_download_state = IDLE;
                            }
                        }
                        else
                        {
                            m_timeout_exception_valid = false;
                            m_download_active = false;
                            m_download_state = IDLE;
                        }

                        // Resets the per-file text so the next file's success check sees only its
                        // own output.
                        m_log_split = "";
                        break;
                    }
                default:
                    {
                        // Unknown state: drop the data and return to idle.
                        this.m_stream = "";
                        m_counter = 0;
                        this.m_download_state = IDLE;
                        break;
                    }
            }
        }

        /// <summary>
        /// True only when the buffer ends with str, including its CR LF, so text earlier in the
        /// buffer is not matched. Because it runs after every byte, the match comes on the byte
        /// that completes str.
        /// </summary>
        private bool ParseStream(string str)
        {
            if (this.m_stream.Length >= str.Length)
            {
                if (this.m_stream.Substring(m_stream.Length - str.Length, str.Length).Contains(str) == true)
                    return true;
                else
                    return false;
            }
            else
                return false;
        }

        /// <summary>
        /// Matches a 14-byte page-request frame at the end of the buffer: two fixed leading bytes,
        /// bytes 4–5 equal to 0x08 0x00, and a little-endian 32-bit page number at 6–9 repeated at
        /// 10–13. Bytes 2–3 are not compared. For example, 45 00 00 00 at both places gives page
        /// 69. On a match the frame is cut off the buffer.
        /// </summary>
        private bool ParseStream(ref int page)
        {
            if (this.m_stream.Length >= 14)
            {
                char[] c = m_stream.Substring(m_stream.Length - 14, 14).ToCharArray();
                // Convert.ToByte(char) accepts these chars because UpdateStream only stores codes
                // 0 to 255.
                if ((Convert.ToByte(c[0]) == 0xdf) && (Convert.ToByte(c[1]) == 0xbe) && (Convert.ToByte(c[4]) == 0x08) && (Convert.ToByte(c[5]) == 0x00) && (Convert.ToByte(c[6]) == Convert.ToByte(c[10])) && (Convert.ToByte(c[7]) == Convert.ToByte(c[11])) && (Convert.ToByte(c[8]) == Convert.ToByte(c[12])) && (Convert.ToByte(c[9]) == Convert.ToByte(c[13])))
                {
                    page = Convert.ToInt32(c[9]) << 24 | Convert.ToInt32(c[8]) << 16
                        | Convert.ToInt32(c[7]) << 8 | Convert.ToInt32(c[6]);
                    this.m_stream = this.m_stream.Substring(0, this.m_stream.Length - 14);
                    return true;
                }
                else
                    return false;
            }
            else
                return false;
        }

        /// <summary>
        /// Builds and sends one of three frames chosen by task. Both multi-byte frames have two
        /// fixed bytes, a little-endian 16-bit checksum at bytes 2–3, a 16-bit length at 4–5, then
        /// the payload. The checksum is the sum of all bytes except 2 and 3.
        /// </summary>
        private void SendData(int task, int value)
        {
            switch (task)
            {
                case AT91_FIRST_COMMAND:
                    {
                        byte[] b = new byte[1];

                        // A single byte of 170 plus the level, so level 2 sends 172.
                        // Convert.ToByte throws OverflowException for a sum above 255.
                        b[0] = Convert.ToByte(170 + value);
                        m_api.SendDataDirectMode(b);

                        break;
                    }
                case AT91_SECOND_COMMAND:
                    {
                        byte[] b = new byte[14];
                        int sum = 0;

                        b[0] = 0xca;
                        b[1] = 0xef;
                        b[4] = 0x08;
                        b[5] = 0x00;
                        // The payload is the value as a little-endian 32-bit number, written
                        // twice.
                        b[6] = Convert.ToByte((value >> (0 * 8)) & 0xff);
                        b[7] = Convert.ToByte((value >> (1 * 8)) & 0xff);
                        b[8] = Convert.ToByte((value >> (2 * 8)) & 0xff);
                        b[9] = Convert.ToByte((value >> (3 * 8)) & 0xff);

                        b[10] = Convert.ToByte((value >> (0 * 8)) & 0xff);
                        b[11] = Convert.ToByte((value >> (1 * 8)) & 0xff);
                        b[12] = Convert.ToByte((value >> (2 * 8)) & 0xff);
                        b[13] = Convert.ToByte((value >> (3 * 8)) & 0xff);

                        // Example with value 10: 0xCA + 0xEF + 0x08 + 0x0A + 0x0A = 469 = 0x01D5,
                        // so b[2] = 0xD5 and b[3] = 0x01.
                        sum = b[0] + b[1];
                        for (int i = 4; i < 14; i++)
                        {
                            sum += b[i];
                        }

                        b[2] = Convert.ToByte(sum & 0xff);
                        b[3] = Convert.ToByte((sum >> 8) & 0xff);

                        m_api.SendDataDirectMode(b);

                        break;
                    }
                case AT91_PAGE_SEND:
                    {
                        // The frame is 14 + m_page_size bytes: a 10-byte header, the page data,
                        // then the page number again in the last four bytes. The length field,
                        // m_page_size + 8, counts both copies of the number and the data. For
                        // example, a page size of 256 gives length 264 = 0x0108 and a 270-byte
                        // frame.
                        byte[] b = new byte[14 + m_page_size];
                        int sum;

                        b[0] = 0xec;
                        b[1] = 0xfa;
                        b[4] = Convert.ToByte((m_page_size + 8) & 0xff);
                        b[5] = Convert.ToByte(((m_page_size + 8) >> 8) & 0xff);
                        b[6] = Convert.ToByte((value >> (0 * 8)) & 0xff);
                        b[7] = Convert.ToByte((value >> (1 * 8)) & 0xff);
                        b[8] = Convert.ToByte((value >> (2 * 8)) & 0xff);
                        b[9] = Convert.ToByte((value >> (3 * 8)) & 0xff);
                        for (int i = 0; i < m_page_size; i++)
                        {
                            // Page number 64 maps to buffer index 0. A number below 64 or past the
                            // allocated pages makes the List indexer throw
                            // ArgumentOutOfRangeException.
                            b[10 + i] = m_pages[m_current_download_file_index][value - 64][i];
                        }
                        b[14 + m_page_size - 4] = Convert.ToByte((value >> (0 * 8)) & 0xff);
                        b[14 + m_page_size - 3] = Convert.ToByte((value >> (1 * 8)) & 0xff);
                        b[14 + m_page_size - 2] = Convert.ToByte((value >> (2 * 8)) & 0xff);
                        b[14 + m_page_size - 1] = Convert.ToByte((value >> (3 * 8)) & 0xff);

                        // Only the low 16 bits of the sum are sent.
                        sum = b[0] + b[1];
                        for (int i = 4; i < 14 + m_page_size; i++)
                        {
                            sum += b[i];
                        }

                        b[2] = Convert.ToByte(sum & 0xff);
                        b[3] = Convert.ToByte((sum >> 8) & 0xff);

                        for (int i = 14 + m_page_size; i < b.Length; i++)
                        {
                            b[i] = 0;
                        }

                        m_api.SendDataDirectMode(b);

                        break;
                    }
            }
        }

        /// <summary>
        /// Appends text to both logs after dropping NUL chars, with CR LF when newline is set.
        /// m_logdata is the complete run log shared with other threads, and m_log_split is the
        /// per-file text read by the finish check in Update. The m_update delegate receives the
        /// whole log through BeginInvoke, so the receiving thread does not wait for the listener.
        /// </summary>
        private void AddLog(string str, bool newline)
        {
            char c;
            string new_str = "";

            for (int i = 0; i < str.Length; i++)
            {
                c = Convert.ToChar(str.Substring(i, 1));
                if (Convert.ToByte(c) != 0)
                {
                    new_str += c.ToString();
                }
            }
            // The abort request from another thread appends to the log as well, so the log is
            // changed under a lock.
            lock (m_logdata_lock)
            {
                m_logdata += new_str;
                if (newline == true)
                {
                    m_logdata += Convert.ToChar(13).ToString() + Convert.ToChar(10).ToString();
                }
            }

            m_log_split += new_str;
            if (newline == true)
            {
                m_log_split += Convert.ToChar(13).ToString() + Convert.ToChar(10).ToString();
            }

            // update state at control class
            if (m_update != null)
            {
                m_update.BeginInvoke(m_logdata, null, null);
            }
        }

        /// <summary>
        /// Appends the run log to "Probit Updater.log" in the current working directory.
        /// OpenOrCreate plus the seek to the end keeps earlier runs. Errors while opening or
        /// writing are swallowed, so the log never changes the download result.
        /// </summary>
        private void SaveLog()
        {
            // write log
            FileStream writestream = null;
            try
            {
                writestream = new FileStream("Probit Updater.log", FileMode.OpenOrCreate);
            }
            catch
            {
                writestream = null;
            }

            if (writestream != null)
            {
                try
                {
                    writestream.Seek(0, SeekOrigin.End);
                    lock (m_logdata_lock)
                    {
                        m_logdata += "\r\n\r\n\r\n";
                    }
                    // The whole encoded text is written; with a multi-byte encoding such as UTF-8
                    // it is longer than the char count.
                    byte[] log_bytes = Encoding.Default.GetBytes(m_logdata);
                    writestream.Write(log_bytes, 0, log_bytes.Length);
                }
                catch
                {
                }

                writestream.Close();
            }
        }

        /// <summary>
        /// Loads every image into m_pages and records its page count. It returns false at the first
        /// file that cannot be opened, is empty, or exceeds m_max_num_pages × m_page_size. Each
        /// name is tried first as a manifest resource of the given assembly, falling back to the
        /// executing assembly, and then as a file path.
        /// </summary>
        private bool BootloaderAT91_LoadFirmwares()
        {
            Stream read_stream = null;
            int length;
            int num_pages;
            int i, j;

            if (m_num_pages != null)
            {
                m_num_pages.Clear();
            }

            if ((m_filenames != null) && (m_filenames.Count > 0))
            {
                for (i = 0; i < m_filenames.Count; i++)
                {
                    m_num_pages.Add(0);

                    bool file_exists = false;
                    // try to open from binary resource 
                    try
                    {
                        if (m_file_embedded_assembly == null)
                        {
                            // The fallback is stored in the field, so later loads reuse it.
                            m_file_embedded_assembly = Assembly.GetExecutingAssembly();
                        }
                        read_stream = m_file_embedded_assembly.GetManifestResourceStream(m_filenames[i]);
                        file_exists = (read_stream != null);
                    }
                    catch
                    {
                        file_exists = false;
                    }
 
                    // if not successful, try open from FileStream
                    if (file_exists == false)
                    {
                        try
                        {
                            read_stream = new FileStream(m_filenames[i], FileMode.Open, FileAccess.Read);
                            file_exists = (read_stream != null);
                        }
                        catch
                        {
                            file_exists = false;
                        }
                    }

                    if (file_exists == true)
                    {
                        read_stream.Seek(0, SeekOrigin.Begin);
                        length = Convert.ToInt32(read_stream.Length);
                        if ((length > 0) && (length <= m_max_num_pages * m_page_size))
                        {
                            num_pages = 0;
                            // Example with a page size of 256 and a length of 600: pages 0 and 1
                            // are read whole, page 2 gets the last 88 bytes, and num_pages ends at
                            // 3.
                            for (int read_counter = 0, page = 0; read_counter < length; read_counter += m_page_size, page++)
                            {
                                // Zeroing pads the last partial page and clears data from an
                                // earlier load.
                                for (j = 0; j < m_pages[i][page].Length; j++)
                                {
                                    m_pages[i][page][j] = 0;
                                }
                                if ((read_counter + m_page_size) <= length)
                                {
                                    read_stream.Seek(read_counter, SeekOrigin.Begin);
                                    read_stream.Read(m_pages[i][page], 0, m_page_size);
                                }
                                else
                                {
                                    read_stream.Seek(read_counter, SeekOrigin.Begin);
                                    read_stream.Read(m_pages[i][page], 0, (length) - (read_counter));
                                }
                                num_pages++;
                            }

                            read_stream.Close();

                            if (num_pages <= m_max_num_pages)
                            {
                                m_num_pages[i] = num_pages;
                            }
                            else
                            {
                                return false;
                            }
                        }
                        else
                        {
                            read_stream.Close();
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }

                return true;
            }
            else
            {
                return false;
            }
        }
        #endregion

    #region variables
        #region constants

        /// <summary>
        /// Task codes that select the frame built by SendData.
        /// </summary>
        private const int AT91_FIRST_COMMAND = 0;
        private const int AT91_SECOND_COMMAND = 1;
        private const int AT91_PAGE_SEND = 2;

        /// <summary>
        /// Pauses in milliseconds: after an API reset and after each disconnect.
        /// </summary>
        const int startup_sleep_duration = 1000;
        const int com_close_sleep_duration = 500;

        /// <summary>
        /// Texts matched at the end of m_stream. CR LF is included, so only a complete line
        /// matches.
        /// </summary>
        string STR_SHUTDOWN_BOOTLOADER = "Shutdown bootloader" + Convert.ToChar(13 /* CR */).ToString() + Convert.ToChar(10 /* LF */).ToString();
        string STR_STARTING_APPLICATION = "Starting application" + Convert.ToChar(13 /* CR */).ToString() + Convert.ToChar(10 /* LF */).ToString();
        string STR_BOOTLOADER_WAITING = "Bootloader is waiting" + Convert.ToChar(13 /* CR */).ToString() + Convert.ToChar(10 /* LF */).ToString();
        string STR_CONTROLLER_INFO_END = "Controller information end" + Convert.ToChar(13 /* CR */).ToString() + Convert.ToChar(10 /* LF */).ToString();
        string STR_DOWNLOAD_CONFIRMED = "Download confirmed" + Convert.ToChar(13 /* CR */).ToString() + Convert.ToChar(10 /* LF */).ToString();
        
        #endregion

        #region thread control

        private cProbitAPI              m_api;

        private List<string>            m_filenames;
        /// <summary>
        /// One level per file, sent in the first command byte.
        /// </summary>
        private List<int>               m_download_levels;              // target download levels
        private List<List<byte[]>>      m_pages;                        // preloaded page stream
        /// <summary>
        /// One page count per file, filled when the firmware is loaded.
        /// </summary>
        private List<int>               m_num_pages;                    // number of pages to transfer
        private int                     m_max_num_pages;
        private int                     m_page_size;

        private bool                    m_download_active;
        private bool                    m_try_abort;
        private int                     m_download_state;
        /// <summary>
        /// -1 before the first run. IsActive counts files with a lower index as done.
        /// </summary>
        private int                     m_current_download_file_index = -1;  // File currently to download
        /// <summary>
        /// Number of waiting banners seen since the current file started.
        /// </summary>
        private int                     m_counter;
        /// <summary>
        /// Set by Update and ConnectionLostCallback, and reset at the start of MainThread.
        /// </summary>
        public int                      m_download_result;              // 0 : not complete, 1 : OK, -1 : Fehler
        /// <summary>
        /// Progress within the current file, derived from the last requested page.
        /// </summary>
        private int                     m_page_cnt;
        /// <summary>
        /// Set after the second banner. Only then does an API timeout fail the download.
        /// </summary>
        private bool                    m_timeout_exception_valid;

        #region comm and main control task communication

        /// <summary>
        /// Received bytes as chars, cleared after each matched step.
        /// </summary>
        private string m_stream = "";

        #endregion

        #endregion

        #region com port and download thread

        /// <summary>
        /// Text of the current file only, checked for the success text and reset at each finish.
        /// </summary>
        private string m_log_split;
        /// <summary>
        /// Public and appended from several threads, always under m_logdata_lock.
        /// </summary>
        public string m_logdata = "";
        private object m_logdata_lock = new object();
        private cProbitConnectionInfo m_connection;
        private string m_pw;

        #endregion

        #region communication with main control task

        /// <summary>
        /// Optional listener, invoked asynchronously from the receiving thread with the whole log.
        /// </summary>
        public dUpdate m_update;

        #endregion

        #region assembly resource access

        private Assembly m_file_embedded_assembly;

        #endregion

        #endregion

    #region states

        // Downloader - Zustände
        private const int IDLE = 0;                     // warte auf Download Befehl
        private const int WAIT_FOR_BOOTLOADER = 1;      // bisher nur Text "Bootloader is waiting" vom Bootloader empfangen
        private const int WAIT_FOR_CONTROLLER_INFO = 2; // auf Text "Controller information end" warten
        private const int WAIT_FOR_CONFIRMATION = 3;    // auf Text "Download confirmed" warten
        private const int WAIT_FOR_PAGE_REQUEST = 4;    // jetzt Seitenabruf vom Bootloader
        private const int DOWNLOAD_FINISHED = 5;        // es wurde ein Text vom Bootloader empfangen, der das Ende der Prozedur anzeigt
    #endregion

    }
}
