// Stand-in for the maker's Probit API (not to be had here): the connection description the
// bootloaders read, one per Probit found by cProbitAPI.GetProbitList.

using ProbitAPI.Global.Defines;
using System.Collections.Generic;

namespace ProbitAPI
{
    public class cProbitConnectionInfo
    {
        public string m_device_comport_name;
        public eHardwareDeviceType m_device_type = eHardwareDeviceType.STANDARD;

        /// <summary>
        /// Further parts of one device, each reached through its own connection; null for a
        /// device of one part.
        /// </summary>
        public List<cProbitConnectionInfo> multichannel_connection_info;
    }
}
