// Stand-in for a device (not to be had here): an AT91 controller in its bootloader, behind a
// Probit. It calls "Bootloader is waiting" until a level byte (170 + level) comes, tells its
// controller information, checks the page-count frame, requests the pages from the last to the
// first, checks and stores each page frame, and then starts over as after a restart. What it
// stored for a level can be read back.

using System;
using System.Collections.Generic;
using System.Threading;

namespace ProbitAPI
{
    public class cAT91BootloaderStandIn : cDeviceStandIn
    {
        const int WAITING_PERIOD_MS = 200;
        const int FIRST_PAGE = 64;

        private enum eState
        {
            WAITING,
            PAGE_COUNT,
            PAGE
        }

        private Timer m_waiting_timer = null;
        private eState m_state = eState.WAITING;
        private List<byte> m_frame = new List<byte>();
        private int m_level;
        private int m_requested_page;
        private byte[][] m_pages;
        private Dictionary<int, byte[]> m_downloads = new Dictionary<int, byte[]>();

        /// <summary>
        /// The pages of the last successful download to a level, joined; null when there was none.
        /// </summary>
        public byte[] GetDownload(int level)
        {
            lock (this)
            {
                byte[] download = null;
                m_downloads.TryGetValue(level, out download);
                return download;
            }
        }

        protected override void OnConnect()
        {
            Restart();
        }

        protected override void OnDisconnect()
        {
            StopWaiting();
        }

        private void Restart()
        {
            m_state = eState.WAITING;
            m_frame.Clear();
            if (m_waiting_timer == null)
            {
                m_waiting_timer = new Timer(OnWaitingTimer, null, 0, WAITING_PERIOD_MS);
            }
        }

        private void StopWaiting()
        {
            if (m_waiting_timer != null)
            {
                m_waiting_timer.Dispose();
                m_waiting_timer = null;
            }
        }

        private void OnWaitingTimer(object state)
        {
            lock (this)
            {
                if (m_waiting_timer != null && m_state == eState.WAITING)
                {
                    Answer("Bootloader is waiting\r\n");
                }
            }
        }

        protected override void OnReceive(byte[] data)
        {
            foreach (byte value in data)
            {
                if (m_state == eState.WAITING)
                {
                    if (value >= 170)
                    {
                        m_level = value - 170;
                        StopWaiting();
                        m_state = eState.PAGE_COUNT;
                        Answer("Controller information\r\nLevel " + m_level.ToString() + "\r\nController information end\r\n");
                    }
                    continue;
                }
                m_frame.Add(value);
                if (m_state == eState.PAGE_COUNT && m_frame.Count == 14)
                {
                    OnPageCountFrame(m_frame.ToArray());
                }
                else if (m_state == eState.PAGE && m_frame.Count >= 6 && m_frame.Count == 6 + (m_frame[4] | (m_frame[5] << 8)))
                {
                    OnPageFrame(m_frame.ToArray());
                }
            }
        }

        /// <summary>
        /// A frame is two marker bytes, a 16-bit little-endian sum of all other bytes, a 16-bit
        /// length of what follows, then the page number or count, the page data if any, and the
        /// number again.
        /// </summary>
        private static bool IsFrame(byte[] frame, byte marker_0, byte marker_1)
        {
            int sum = Sum(frame);
            return frame[0] == marker_0 && frame[1] == marker_1 && frame[2] == (sum & 0xFF) && frame[3] == ((sum >> 8) & 0xFF)
                && BitConverter.ToInt32(frame, 6) == BitConverter.ToInt32(frame, frame.Length - 4);
        }

        private static int Sum(byte[] frame)
        {
            int sum = frame[0] + frame[1];
            for (int i = 4; i < frame.Length; i++)
            {
                sum += frame[i];
            }
            return sum;
        }

        private void OnPageCountFrame(byte[] frame)
        {
            m_frame.Clear();
            int count = BitConverter.ToInt32(frame, 6);
            if (IsFrame(frame, 0xCA, 0xEF) == false || frame[4] != 8 || frame[5] != 0 || count <= 0)
            {
                Fail();
                return;
            }
            m_pages = new byte[count][];
            m_state = eState.PAGE;
            Answer("Download confirmed\r\n");
            RequestPage(FIRST_PAGE + count - 1);
        }

        private void RequestPage(int page)
        {
            m_requested_page = page;
            byte[] frame = new byte[14];
            frame[0] = 0xDF;
            frame[1] = 0xBE;
            frame[4] = 8;
            BitConverter.GetBytes(page).CopyTo(frame, 6);
            BitConverter.GetBytes(page).CopyTo(frame, 10);
            int sum = Sum(frame);
            frame[2] = (byte)(sum & 0xFF);
            frame[3] = (byte)((sum >> 8) & 0xFF);
            Answer(frame);
        }

        private void OnPageFrame(byte[] frame)
        {
            m_frame.Clear();
            if (frame.Length < 14 || IsFrame(frame, 0xEC, 0xFA) == false || BitConverter.ToInt32(frame, 6) != m_requested_page)
            {
                Fail();
                return;
            }
            byte[] page = new byte[frame.Length - 14];
            Array.Copy(frame, 10, page, 0, page.Length);
            m_pages[m_requested_page - FIRST_PAGE] = page;
            if (m_requested_page > FIRST_PAGE)
            {
                RequestPage(m_requested_page - 1);
                return;
            }

            List<byte> download = new List<byte>();
            foreach (byte[] stored_page in m_pages)
            {
                download.AddRange(stored_page);
            }
            m_downloads[m_level] = download.ToArray();
            Answer("Download successful\r\nShutdown bootloader\r\n");
            Restart();
        }

        private void Fail()
        {
            Answer("Download failed\r\nShutdown bootloader\r\n");
            Restart();
        }
    }
}
