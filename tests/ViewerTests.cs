/*
 * Drives a real MainWindow over loopback TCP while playing the sharer: invitations are pushed to
 * port 5010 or handed out when the Connect button dials port 5011, and the viewer's session is
 * then accepted on a fresh port and fed protocol lines. Since no message loop runs, WaitFor pumps
 * messages with Application.DoEvents, which is also what lets the window's Invoke calls and the
 * closer timer run. Dispose closes the port 5010 listener so the next test's window can bind it
 * again.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Desktop_Sharing_2009;
using Xunit;

public class ViewerTests : IDisposable
{
    MainWindow window = new MainWindow();
    string shown = "";
    /// <summary>
    /// Every 100 ms this timer closes any open modal form and appends the string values of that
    /// form's own private instance fields to shown, so tests can check the text it displayed.
    /// </summary>
    Timer messageBoxCloser = new Timer { Interval = 100, Enabled = true };

    public ViewerTests()
    {
        messageBoxCloser.Tick += (sender, e) =>
        {
            foreach (Form box in Application.OpenForms.Cast<Form>().Where(form => form.Modal).ToList())
            {
                shown += string.Concat(box.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Select(field => field.GetValue(box)).OfType<string>());
                box.Close();
            }
        };
        window.Show();
    }

    public void Dispose()
    {
        messageBoxCloser.Dispose();
        window.ClientSocketListener.Close();
        Application.OpenForms.OfType<Form2>().ToList().ForEach(viewer => viewer.Dispose());
        window.Dispose();
    }

    Form2 Viewer => Application.OpenForms.OfType<Form2>().Single();
    /// <summary>
    /// Indexes follow the AddRange order in InitializeComponent: server box, Connect button,
    /// participant list, log.
    /// </summary>
    Button ConnectButton => (Button)window.Controls[1];
    string Log => window.Controls[3].Text;
    bool ViewerEnded => ConnectButton.Enabled && !Viewer.Visible;

    void WaitFor(Func<bool> condition)
    {
        for (DateTime end = DateTime.Now.AddSeconds(10); !condition(); Application.DoEvents())
        {
            Assert.True(DateTime.Now < end, "timed out");
        }
    }

    static TcpClient Send(TcpClient client, string lines)
    {
        new StreamWriter(client.GetStream()) { AutoFlush = true }.Write(lines + "\n");
        return client;
    }

    static void Reset(Socket socket)
    {
        // A zero-second linger makes Close reset the connection instead of ending it normally, so
        // the window sees an error rather than end of stream.
        socket.LingerState = new LingerOption(true, 0);
        socket.Close();
    }

    static TcpClient Push(string invitation) => Send(new TcpClient("127.0.0.1", 5010), invitation);

    TcpClient Connect()
    {
        TcpListener inviter = new TcpListener(IPAddress.Loopback, 5011);
        inviter.Start();
        window.Controls[0].Text = "127.0.0.1";
        ConnectButton.PerformClick();
        // PerformClick returns at once and the window connects from a pool thread, so this accept
        // blocks until that connect arrives.
        TcpClient invitation = inviter.AcceptTcpClient();
        inviter.Stop();
        return invitation;
    }

    // Hands an invitation to the viewer and returns the session once it stands.
    TcpClient Session(Func<string, TcpClient> invite)
    {
        TcpListener sharer = new TcpListener(IPAddress.Loopback, 0);
        sharer.Start();
        // The accept is started before the invitation goes out, and the wait also needs
        // try_reverse_connection, set true by receiveInvitation, to be false again.
        var session = sharer.AcceptTcpClientAsync();
        invite("127.0.0.1:" + ((IPEndPoint)sharer.LocalEndpoint).Port);
        WaitFor(() => session.IsCompleted && !window.try_reverse_connection);
        sharer.Stop();
        return session.Result;
    }

    [Fact]
    public void ConnectFetchesTheInvitationFromTheAddress()
    {
        TcpClient invitation = Connect();
        Session(connectionString => Send(invitation, connectionString));
        Assert.Equal(0, invitation.GetStream().Read(new byte[1], 0, 1));
    }

    [Fact]
    public void StartedWindowTakesAnInvitationPushedToItsListener()
    {
        Reset(Connect().Client);
        WaitFor(() => Log.Contains("Connection to Server failed") && ConnectButton.Enabled);
        Session(Push);
        Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 5010));
    }

    [Fact]
    public void FailedConnectionTurnsToAReverseConnection()
    {
        // The invitation points at port 1 on loopback; the test expects that connect to fail and a
        // host:port reverse string to come back on the pushed socket.
        var reverse = new StreamReader(Push("127.0.0.1:1").GetStream()).ReadLineAsync();
        WaitFor(() => reverse.IsCompleted);
        Assert.Contains("Connection failed. Trying reverse connection...", Log);
        new TcpClient("127.0.0.1", int.Parse(reverse.Result.Split(':')[1]));
        WaitFor(() => !window.try_reverse_connection);
    }

    [Fact]
    public void AttendeesJoinAndLeaveTheList()
    {
        Send(Session(Push), "+alice\n+bob\n-alice");
        WaitFor(() => ((ListBox)window.Controls[2]).Items.Cast<string>().SequenceEqual(new[] { "bob" }));
    }

    [Fact]
    public void SessionEndedBySharerHidesTheViewerAndListensAgain()
    {
        Session(Push).Close();
        WaitFor(() => shown.Contains("The connection to the server has been closed.") && ViewerEnded);
        // A second pushed session must succeed, so the window has to be accepting on port 5010
        // again.
        Session(Push);
    }

    [Fact]
    public void BrokenConnectionHidesTheViewer()
    {
        Reset(Session(Push).Client);
        WaitFor(() => Log.Contains("Connection to Server failed.") && ViewerEnded);
    }

    [Fact]
    public void SessionErrorsAndControlLevelChangesShowMessages()
    {
        Send(Session(Push), "disk full\n=2");
        WaitFor(() => shown.Contains("The following error occurred: disk full") && shown.Contains("The control level was set to "));
    }

    [Fact]
    public void ClosingTheViewerKeepsIt()
    {
        Session(Push);
        Viewer.Close();
        Assert.True(Viewer.Visible);
    }
}
