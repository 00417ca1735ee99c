/*
 * Takes a one-line invitation from a sharer over TCP and hands it to the viewer window. The
 * invitation is either pushed to the listener the constructor opens on port 5010 or pulled by the
 * Connect button from the typed address on port 5011. Both paths run receiveInvitation off the UI
 * thread and send every control update back through Invoke. The socket the invitation arrived on
 * is kept so initiateReverseConnection can answer on it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Desktop_Sharing_2009
{
    /// <summary>
    /// The main window: takes a sharer's invitation to the viewer window.
    /// </summary>
    public class MainWindow : System.Windows.Forms.Form
    {
        private System.Windows.Forms.TextBox textBoxServer;
        private System.Windows.Forms.Button buttonConnect;
        private System.Windows.Forms.ListBox listBoxParticipants;
        private System.Windows.Forms.TextBox textBoxLog;

        private Form2 viewer;
        /// <summary>
        /// Set by receiveInvitation and used again by initiateReverseConnection, so a reverse
        /// connection is only possible after an invitation was received.
        /// </summary>
        private Socket invitationSocket;
        private string invitation;

        public bool try_reverse_connection;
        public Socket ClientConnectViaIPSocket;
        public Socket WorkerSocketClient;
        public Socket ClientSocketListener;
        public Action<string> write;

        private void InitializeComponent()
        {
            this.textBoxServer = new System.Windows.Forms.TextBox();
            this.buttonConnect = new System.Windows.Forms.Button();
            this.listBoxParticipants = new System.Windows.Forms.ListBox();
            this.textBoxLog = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            this.textBoxServer.Location = new System.Drawing.Point(12, 12);
            this.buttonConnect.Location = new System.Drawing.Point(118, 10);
            this.buttonConnect.Text = "Connect";
            this.buttonConnect.Click += new System.EventHandler(this.buttonConnect_Click);
            this.listBoxParticipants.Location = new System.Drawing.Point(12, 40);
            this.listBoxParticipants.Size = new System.Drawing.Size(261, 95);
            this.textBoxLog.Location = new System.Drawing.Point(12, 144);
            this.textBoxLog.Multiline = true;
            this.textBoxLog.ReadOnly = true;
            this.textBoxLog.Size = new System.Drawing.Size(261, 100);
            this.Controls.AddRange(new System.Windows.Forms.Control[] { this.textBoxServer, this.buttonConnect, this.listBoxParticipants, this.textBoxLog });
            this.Text = "Desktop Sharing 2009";
            this.ResumeLayout(false);
        }

        public MainWindow()
        {
            InitializeComponent();
            write = line => textBoxLog.AppendText(line + Environment.NewLine);
            viewer = new Form2(this);
            startClientSocketListener();
        }

        [STAThread]
        public static void Main()
        {
            Application.Run(new MainWindow());
        }

        public void viewerEnableConnectButtons()
        {
            textBoxServer.Enabled = buttonConnect.Enabled = true;
        }

        public void startClientSocketListener()
        {
            TcpListener listener = new TcpListener(IPAddress.Any, 5010);
            // Set before Start because the option only affects the bind that Start performs.
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            ClientSocketListener = listener.Server;
            // Each call accepts one connection. The continuation runs on a pool thread and is
            // skipped if the accept fails, for example after ClientSocketListener is closed, so
            // closing the listener logs nothing.
            listener.AcceptSocketAsync().ContinueWith(accepted => receiveInvitation(() => WorkerSocketClient = accepted.Result), TaskContinuationOptions.OnlyOnRanToCompletion);
        }

        private void buttonConnect_Click(object sender, EventArgs e)
        {
            textBoxServer.Enabled = buttonConnect.Enabled = false;
            // The text is read here on the UI thread; the connect then runs on a pool thread so
            // the window keeps responding.
            string address = textBoxServer.Text;
            Task.Run(() => receiveInvitation(() => ClientConnectViaIPSocket = new TcpClient(address, 5011).Client));
        }

        private void receiveInvitation(Func<Socket> openSocket)
        {
            try
            {
                invitationSocket = openSocket();
                // Only the first line is the invitation; a peer that closes before sending one
                // gives null, which is turned into an exception so it takes the failure path.
                invitation = new StreamReader(new NetworkStream(invitationSocket)).ReadLine() ?? throw new EndOfStreamException();
            }
            catch (Exception ex)
            {
                Invoke(write, "Connection to Server failed: " + ex.Message);
                Invoke(new MethodInvoker(viewerEnableConnectButtons));
                return;
            }
            Invoke(new MethodInvoker(() =>
            {
                // The push path never disabled the controls, so both paths end with them disabled
                // here.
                textBoxServer.Enabled = buttonConnect.Enabled = false;
                try_reverse_connection = true;
                viewer.Show();
                viewer.getViewer().Connect(invitation, Environment.UserName, "");
            }));
        }

        public void initiateReverseConnection()
        {
            string reverseConnectionString = viewer.getViewer().StartReverseConnectListener(invitation, Environment.UserName, "");
            invitationSocket.Send(Encoding.ASCII.GetBytes(reverseConnectionString + "\n"));
        }

        public void addParticipantToList(Object attendee)
        {
            listBoxParticipants.Items.Add(((RDPCOMAPILib.IRDPSRAPIAttendee)attendee).RemoteName);
        }

        public void removeParticipantFromList(Object disconnectedEvent)
        {
            // Items.Remove drops the first entry with that name and does nothing when none
            // matches.
            listBoxParticipants.Items.Remove(((AxRDPCOMAPILib._IRDPSessionEvents_OnAttendeeDisconnectedEvent)disconnectedEvent).pDisconnectInfo.Attendee.RemoteName);
        }
    }
}
