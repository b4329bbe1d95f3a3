// Stand-in for the devices behind a Probit (not to be had here): the base class a device
// stand-in plugs in through. A device is attached at a port name; cProbitAPI connects to it
// there, hands it the bytes sent in direct mode and delivers the bytes it answers.

using System.Collections.Generic;
using System.IO.Ports;
using System.Text;

namespace ProbitAPI
{
    public abstract class cDeviceStandIn
    {
        private static Dictionary<string, cDeviceStandIn> m_attached = new Dictionary<string, cDeviceStandIn>();

        private cProbitAPI m_link;

        public string m_port_name;
        public int m_baudrate;
        public Parity? m_parity;
        public bool m_rts;
        public bool m_dtr;

        public void Attach(string port_name)
        {
            lock (m_attached)
            {
                m_port_name = port_name;
                m_attached[port_name] = this;
            }
        }

        public void Detach()
        {
            lock (m_attached)
            {
                m_attached.Remove(m_port_name);
            }
        }

        internal static List<cDeviceStandIn> GetAttached()
        {
            lock (m_attached)
            {
                return new List<cDeviceStandIn>(m_attached.Values);
            }
        }

        internal static cDeviceStandIn Find(string port_name)
        {
            lock (m_attached)
            {
                cDeviceStandIn device = null;
                if (port_name != null)
                {
                    m_attached.TryGetValue(port_name, out device);
                }
                return device;
            }
        }

        /// <summary>
        /// False when another link holds the device already.
        /// </summary>
        internal bool Connect(cProbitAPI link, int baudrate, Parity? parity)
        {
            lock (this)
            {
                if (m_link != null)
                {
                    return false;
                }
                m_link = link;
                m_baudrate = baudrate;
                m_parity = parity;
                m_rts = false;
                m_dtr = false;
                OnConnect();
                return true;
            }
        }

        internal void Disconnect()
        {
            lock (this)
            {
                m_link = null;
                OnDisconnect();
            }
        }

        internal void Receive(byte[] data)
        {
            lock (this)
            {
                OnReceive(data);
            }
        }

        protected abstract void OnReceive(byte[] data);

        protected virtual void OnConnect()
        {
        }

        protected virtual void OnDisconnect()
        {
        }

        /// <summary>
        /// Sends bytes back to the connected link; without a link they are lost, as on an open
        /// line.
        /// </summary>
        protected void Answer(params byte[] data)
        {
            cProbitAPI link = m_link;
            if (link != null)
            {
                link.Deliver(data);
            }
        }

        protected void Answer(string text)
        {
            Answer(Encoding.ASCII.GetBytes(text));
        }
    }
}
