// Stand-in for the maker's Probit API (not to be had here): only the members the bootloaders
// call. Its direct-mode link runs in this process: it connects to the cDeviceStandIn attached at
// the connection's port name, hands it the bytes sent and delivers the device's answer bytes one
// by one to the receive callback from the link's own receive thread.

using ProbitAPI.Global.Defines;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

namespace ProbitAPI
{
    public delegate void dSpecialReceive(eProbitAnswerResult result, List<object> parameters);
    public delegate void dDirectModeReceive(byte new_byte, List<byte> frame_data);

    public class cProbitAPI
    {
        const int READ_TIMEOUT_MS = 2000;
        const int STREAM_LOST_TIMEOUT_MS = 5000;

        private bool m_initialized = false;
        private bool m_mute_stream_lost_timeout = false;
        private List<dSpecialReceive> m_special_receive_events = new List<dSpecialReceive>();

        private cDeviceStandIn m_device = null;
        private dDirectModeReceive m_receive_callback = null;
        private Queue<byte> m_receive_queue = new Queue<byte>();
        private Thread m_receive_thread = null;
        private volatile bool m_connected = false;
        private bool m_answer_pending = false;
        private DateTime m_last_send = DateTime.Now;
        private DateTime m_last_receive = DateTime.Now;

        public void Init()
        {
            m_initialized = true;
        }

        /// <summary>
        /// Ends the link and drops the special-receive handlers; Init makes the API ready again.
        /// </summary>
        public void Uninit()
        {
            DisconnectFromProbit();
            lock (m_special_receive_events)
            {
                m_special_receive_events.Clear();
            }
            m_initialized = false;
        }

        public void AddSpecialReceiveEvent(dSpecialReceive special_receive_event)
        {
            lock (m_special_receive_events)
            {
                m_special_receive_events.Add(special_receive_event);
            }
        }

        public void MuteStreamLostTimeout(bool mute)
        {
            m_mute_stream_lost_timeout = mute;
        }

        /// <summary>
        /// One entry per attached device.
        /// </summary>
        public bool GetProbitList(List<cProbitConnectionInfo> probit_list)
        {
            probit_list.Clear();
            foreach (cDeviceStandIn device in cDeviceStandIn.GetAttached())
            {
                cProbitConnectionInfo info = new cProbitConnectionInfo();
                info.m_device_comport_name = device.m_port_name;
                probit_list.Add(info);
            }
            return true;
        }

        /// <summary>
        /// False when the API is not initialised, a link is open already, no device is attached at
        /// the port or the device is held by another link. The adapter stand-in has no password,
        /// and the link always works byte-wise, so pw, frame_end and the two mode flags are kept
        /// by the real API only.
        /// </summary>
        public bool ConnectToProbitDirectMode(cProbitConnectionInfo connection, string pw, int baudrate, Parity? parity, List<byte> frame_end, dDirectModeReceive receive_callback, bool receive_bytewise, bool use_control_lines)
        {
            if (m_initialized == false || m_connected == true || connection == null)
            {
                return false;
            }
            FlushQueues();
            cDeviceStandIn device = cDeviceStandIn.Find(connection.m_device_comport_name);
            if (device == null || device.Connect(this, baudrate, parity) == false)
            {
                return false;
            }
            m_device = device;
            m_receive_callback = receive_callback;
            m_answer_pending = false;
            m_last_receive = DateTime.Now;
            m_connected = true;
            m_receive_thread = new Thread(ReceiveThread);
            m_receive_thread.Name = "Probit receive thread";
            m_receive_thread.IsBackground = true;
            m_receive_thread.Start();
            return true;
        }

        public void DisconnectFromProbit()
        {
            if (m_connected == false)
            {
                return;
            }
            m_connected = false;
            if (m_receive_thread != Thread.CurrentThread)
            {
                m_receive_thread.Join();
            }
            m_device.Disconnect();
            m_device = null;
            FlushQueues();
        }

        /// <summary>
        /// Drops the bytes received but not yet delivered.
        /// </summary>
        public void FlushQueues()
        {
            lock (m_receive_queue)
            {
                m_receive_queue.Clear();
            }
        }

        public bool SetRTS(bool value)
        {
            cDeviceStandIn device = m_device;
            if (device == null)
            {
                return false;
            }
            device.m_rts = value;
            return true;
        }

        public bool SetDTR(bool value)
        {
            cDeviceStandIn device = m_device;
            if (device == null)
            {
                return false;
            }
            device.m_dtr = value;
            return true;
        }

        public bool SendDataDirectMode(byte[] data)
        {
            cDeviceStandIn device = m_device;
            if (m_connected == false || device == null)
            {
                return false;
            }
            m_last_send = DateTime.Now;
            m_answer_pending = true;
            device.Receive(data);
            return true;
        }

        internal void Deliver(byte[] data)
        {
            lock (m_receive_queue)
            {
                foreach (byte value in data)
                {
                    m_receive_queue.Enqueue(value);
                }
                Monitor.PulseAll(m_receive_queue);
            }
        }

        private void ReceiveThread()
        {
            while (m_connected == true)
            {
                byte? value = null;
                lock (m_receive_queue)
                {
                    if (m_receive_queue.Count == 0)
                    {
                        Monitor.Wait(m_receive_queue, 10);
                    }
                    if (m_receive_queue.Count > 0)
                    {
                        value = m_receive_queue.Dequeue();
                    }
                }

                if (value != null)
                {
                    m_answer_pending = false;
                    m_last_receive = DateTime.Now;
                    if (m_receive_callback != null)
                    {
                        m_receive_callback(value.Value, null);
                    }
                }
                else if (m_answer_pending == true && (DateTime.Now - m_last_send).TotalMilliseconds > READ_TIMEOUT_MS)
                {
                    m_answer_pending = false;
                    RaiseSpecialReceiveEvent(eProbitAnswerResult.PROBIT_ANSWER_ERROR_TIMEOUT_EXCEPTION);
                }
                else if (m_mute_stream_lost_timeout == false && (DateTime.Now - m_last_receive).TotalMilliseconds > STREAM_LOST_TIMEOUT_MS)
                {
                    m_last_receive = DateTime.Now;
                    RaiseSpecialReceiveEvent(eProbitAnswerResult.PROBIT_ANSWER_ERROR_MAIN_COM_STREAM_LOST);
                }
            }
        }

        private void RaiseSpecialReceiveEvent(eProbitAnswerResult result)
        {
            List<dSpecialReceive> handlers;
            lock (m_special_receive_events)
            {
                handlers = new List<dSpecialReceive>(m_special_receive_events);
            }
            foreach (dSpecialReceive handler in handlers)
            {
                handler(result, new List<object>());
            }
        }
    }
}
