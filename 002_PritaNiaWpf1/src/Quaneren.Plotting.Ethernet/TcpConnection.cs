using System.Net;

namespace Quaneren.Plotting.Ethernet
{
    /// <summary>
    /// Helper class to setup the TCP connection.  The ports and ip addresses we want to use
    /// </summary>
    public class TcpConnection
    {
        /// <summary>
        /// The port that the device will use to talk to the host.  Data we receive during a trace comes on this port.
        /// </summary>
        public ushort ControllerPort { get; private set; }

        /// <summary>
        /// The port that the host will use to talk to the device.  We send commands, etc on this port.
        /// </summary>
        public ushort HostPort { get; private set; }
        
        /// <summary>
        /// The IP address that the host and device will agree on to communicate.  We send commands, etc on 
        /// this address, and the data comes back on it
        /// </summary>
        public IPAddress HostIP { get; private set; }

        /// <summary>
        /// Values are stored unchecked: hostIP may be null and ports take the full ushort range 0
        /// to 65535. The properties cannot change after construction, so a new setup needs a new
        /// instance.
        /// </summary>
        public TcpConnection(ushort controllerPort, ushort hostPort, IPAddress hostIP)
        {
            this.ControllerPort = controllerPort;
            this.HostPort = hostPort;
            this.HostIP = hostIP;
        }
    }
}
