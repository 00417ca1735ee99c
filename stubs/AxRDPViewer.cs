// Stand-in for the Windows-only Desktop Sharing viewer control; README.md tells its line protocol.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using RDPCOMAPILib;

namespace RDPCOMAPILib
{
    public interface IRDPSRAPIAttendee { string RemoteName { get; } }
    public interface IRDPSRAPIAttendeeDisconnectInfo { IRDPSRAPIAttendee Attendee { get; } }
}

namespace AxRDPCOMAPILib
{
    public delegate void _IRDPSessionEvents_OnErrorEventHandler(object sender, _IRDPSessionEvents_OnErrorEvent e);
    public delegate void _IRDPSessionEvents_OnConnectionTerminatedEventHandler(object sender, _IRDPSessionEvents_OnConnectionTerminatedEvent e);
    public delegate void _IRDPSessionEvents_OnAttendeeConnectedEventHandler(object sender, _IRDPSessionEvents_OnAttendeeConnectedEvent e);
    public delegate void _IRDPSessionEvents_OnAttendeeDisconnectedEventHandler(object sender, _IRDPSessionEvents_OnAttendeeDisconnectedEvent e);
    public delegate void _IRDPSessionEvents_OnControlLevelChangeRequestEventHandler(object sender, _IRDPSessionEvents_OnControlLevelChangeRequestEvent e);

    public class _IRDPSessionEvents_OnConnectionTerminatedEvent { }
    public class _IRDPSessionEvents_OnControlLevelChangeRequestEvent { }
    public class _IRDPSessionEvents_OnAttendeeConnectedEvent { public IRDPSRAPIAttendee pAttendee; }
    public class _IRDPSessionEvents_OnAttendeeDisconnectedEvent { public IRDPSRAPIAttendeeDisconnectInfo pDisconnectInfo; }

    public class _IRDPSessionEvents_OnErrorEvent { public object errorInfo; }

    /// <summary>
    /// Raises the session's events on its own UI thread.
    /// </summary>
    public class AxRDPViewer : System.Windows.Forms.Control, System.ComponentModel.ISupportInitialize
    {
        public System.Windows.Forms.AxHost.State OcxState { get; set; }
        public event _IRDPSessionEvents_OnErrorEventHandler OnError;
        public event EventHandler OnConnectionFailed;
        public event EventHandler OnConnectionEstablished;
        public event _IRDPSessionEvents_OnConnectionTerminatedEventHandler OnConnectionTerminated;
        public event _IRDPSessionEvents_OnAttendeeConnectedEventHandler OnAttendeeConnected;
        public event _IRDPSessionEvents_OnAttendeeDisconnectedEventHandler OnAttendeeDisconnected;
        public event _IRDPSessionEvents_OnControlLevelChangeRequestEventHandler OnControlLevelChangeRequest;

        public void BeginInit() { }
        public void EndInit() { }

        /// <summary>
        /// The Desktop Sharing viewer takes an invitation connection string and passes the name and
        /// password to the sharer; this Connect reads the string as host:port and ignores name and
        /// password.
        /// </summary>
        public void Connect(string connectionString, string name, string password)
        {
            string[] hostAndPort = connectionString.Split(':');
            Task.Run(() => Session(() => new TcpClient(hostAndPort[0], int.Parse(hostAndPort[1]))));
        }

        /// <summary>
        /// All three arguments are ignored here, and the result is host:port of a local listener
        /// that accepts one connection rather than a Desktop Sharing connection string.
        /// </summary>
        public string StartReverseConnectListener(string connectionString, string name, string password)
        {
            TcpListener listener = new TcpListener(IPAddress.Any, 0);
            listener.Start();
            Task.Run(() => Session(() =>
            {
                TcpClient client = listener.AcceptTcpClient();
                listener.Stop();
                return client;
            }));
            return Dns.GetHostName() + ":" + ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private void Session(Func<TcpClient> open)
        {
            try
            {
                using (TcpClient client = open())
                {
                    Raise(OnConnectionEstablished, EventArgs.Empty);
                    StreamReader reader = new StreamReader(client.GetStream());
                    for (string line; (line = reader.ReadLine()) != null; )
                    {
                        RemoteAttendee attendee = new RemoteAttendee { RemoteName = line.Substring(Math.Min(1, line.Length)) };
                        if (line.StartsWith("+"))
                            Raise(OnAttendeeConnected, new _IRDPSessionEvents_OnAttendeeConnectedEvent { pAttendee = attendee });
                        else if (line.StartsWith("-"))
                            Raise(OnAttendeeDisconnected, new _IRDPSessionEvents_OnAttendeeDisconnectedEvent { pDisconnectInfo = attendee });
                        else if (line.StartsWith("="))
                            Raise(OnControlLevelChangeRequest, new _IRDPSessionEvents_OnControlLevelChangeRequestEvent());
                        else
                            Raise(OnError, new _IRDPSessionEvents_OnErrorEvent { errorInfo = line });
                    }
                }
                Raise(OnConnectionTerminated, new _IRDPSessionEvents_OnConnectionTerminatedEvent());
            }
            catch
            {
                Raise(OnConnectionFailed, EventArgs.Empty);
            }
        }

        private void Raise(Delegate handler, object e)
        {
            if (handler != null)
            {
                BeginInvoke(handler, this, e);
            }
        }

        private class RemoteAttendee : IRDPSRAPIAttendee, IRDPSRAPIAttendeeDisconnectInfo
        {
            public string RemoteName { get; set; }
            public IRDPSRAPIAttendee Attendee { get { return this; } }
        }
    }
}
