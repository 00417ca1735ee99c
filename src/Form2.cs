/*
 * Hosts an RDP viewer ActiveX control in a resizable window and passes its session events to the
 * MainWindow that created it. Some events only show a message box. Others run MainWindow methods
 * through Invoke, which executes them on the thread that owns that window. Once a connection is
 * established, the handler closes the helper sockets held on MainWindow. A failed connection
 * either starts a reverse attempt or resets the connect controls, depending on MainWindow's
 * try_reverse_connection flag.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
 



namespace Desktop_Sharing_2009
{
    public class Form2 : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components;
        private AxRDPCOMAPILib.AxRDPViewer axRDPViewer1;

        /// <summary>
        /// Owner window whose methods and sockets the handlers below use; it is assigned only in
        /// the constructor.
        /// </summary>
        private MainWindow mainwindow;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if (components != null) 
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

        

        /// <summary>
        /// Anchoring on all four sides makes the viewer fill the client area as the form resizes.
        /// Every session event handler is attached here.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form2));
            this.axRDPViewer1 = new AxRDPCOMAPILib.AxRDPViewer();
            ((System.ComponentModel.ISupportInitialize)(this.axRDPViewer1)).BeginInit();
            this.SuspendLayout();
            // 
            // axRDPViewer1
            // 
            this.axRDPViewer1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.axRDPViewer1.Enabled = true;
            this.axRDPViewer1.Location = new System.Drawing.Point(0, 0);
            this.axRDPViewer1.Name = "axRDPViewer1";
            this.axRDPViewer1.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("axRDPViewer1.OcxState")));
            this.axRDPViewer1.Size = new System.Drawing.Size(462, 436);
            this.axRDPViewer1.TabIndex = 0;
            this.axRDPViewer1.OnError += new AxRDPCOMAPILib._IRDPSessionEvents_OnErrorEventHandler(this.OnError);
            this.axRDPViewer1.OnConnectionFailed += new System.EventHandler(this.OnConnectionFailedViewer);
            this.axRDPViewer1.OnConnectionTerminated += new AxRDPCOMAPILib._IRDPSessionEvents_OnConnectionTerminatedEventHandler(this.OnConnectionTerminated);
            this.axRDPViewer1.OnAttendeeDisconnected += new AxRDPCOMAPILib._IRDPSessionEvents_OnAttendeeDisconnectedEventHandler(this.OnAttendeeDisconnectedViewer);
            this.axRDPViewer1.OnConnectionEstablished += new System.EventHandler(this.OnConnectionEstablished);
            this.axRDPViewer1.OnAttendeeConnected += new AxRDPCOMAPILib._IRDPSessionEvents_OnAttendeeConnectedEventHandler(this.OnAttendeeConnectedViewer);
            this.axRDPViewer1.OnControlLevelChangeRequest += new AxRDPCOMAPILib._IRDPSessionEvents_OnControlLevelChangeRequestEventHandler(this.OnControlLevelChanged);
            // 
            // Form2
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(462, 436);
            this.Controls.Add(this.axRDPViewer1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.KeyPreview = true;
            this.Name = "Form2";
            this.Text = "Desktop Sharing 2009 Viewer";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.OnFormClosing);
            ((System.ComponentModel.ISupportInitialize)(this.axRDPViewer1)).EndInit();
            this.ResumeLayout(false);
        }

        public Form2(MainWindow mw)
        {
            InitializeComponent();
            this.mainwindow = mw;
        }

        /// <summary>
        /// Hands out this form's own viewer control, so events raised on that control come back to
        /// the handlers in this class.
        /// </summary>
        public AxRDPCOMAPILib.AxRDPViewer getViewer()
        {
            return axRDPViewer1;
        }

        private void OnControlLevelChanged(object sender, AxRDPCOMAPILib._IRDPSessionEvents_OnControlLevelChangeRequestEvent e)
        {
            string strMessage = "The control level was set to ";
            string strCaption = "Desktop Sharing 2009";
            MessageBoxButtons btnMessageBox = MessageBoxButtons.OK;
            MessageBox.Show(this, strMessage, strCaption, btnMessageBox, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
        }

        /// <summary>
        /// The message box blocks until the user dismisses it. The owner's connect buttons and
        /// client listener are then restored. The form is hidden, not closed, so it stays available
        /// for reuse.
        /// </summary>
        private void OnConnectionTerminated(object sender, AxRDPCOMAPILib._IRDPSessionEvents_OnConnectionTerminatedEvent e)
        {
            string strMessage = "The connection to the server has been closed.";
            string strCaption = "Desktop Sharing 2009";
            MessageBoxButtons btnMessageBox = MessageBoxButtons.OK;
            MessageBox.Show(this, strMessage, strCaption, btnMessageBox, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
            mainwindow.Invoke(new FunctionPointer(mainwindow.viewerEnableConnectButtons));
            mainwindow.Invoke(new FunctionPointer(mainwindow.startClientSocketListener));
            this.Hide();
        }

        private void OnError(object sender, AxRDPCOMAPILib._IRDPSessionEvents_OnErrorEvent e)
        {
            string strMessage = "The following error occurred: " + e.errorInfo;
            string strCaption = "Desktop Sharing 2009";
            MessageBoxButtons btnMessageBox = MessageBoxButtons.OK;

            MessageBox.Show(this, strMessage, strCaption, btnMessageBox, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
        }

        /// <summary>
        /// Only a user-initiated close is cancelled, and the window is minimized instead; closes
        /// for other reasons go ahead.
        /// </summary>
        private void OnFormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
        {
            e.Cancel = e.CloseReason == CloseReason.UserClosing;
            WindowState = FormWindowState.Minimized;
        }

        /// <summary>
        /// Clearing the flag keeps a later connection failure from starting a reverse connection.
        /// Each socket is closed in its own try block, so one failure does not stop the others. A
        /// null or already disposed socket is ignored, and a SocketException from Shutdown still
        /// leads to Close.
        /// </summary>
        private void OnConnectionEstablished(object sender, System.EventArgs e)
        {
            mainwindow.try_reverse_connection = false;
            try
            {
               mainwindow.ClientConnectViaIPSocket.Shutdown(System.Net.Sockets.SocketShutdown.Both);
               mainwindow.ClientConnectViaIPSocket.Close();
            }
            catch (System.NullReferenceException) { ;}
            catch (ObjectDisposedException) { ;}
            catch (System.Net.Sockets.SocketException) { mainwindow.ClientConnectViaIPSocket.Close(); }
            try
            {
               mainwindow.WorkerSocketClient.Shutdown(System.Net.Sockets.SocketShutdown.Both);
               mainwindow.WorkerSocketClient.Close();
            }
            catch (ObjectDisposedException) { ;}
            catch (NullReferenceException) { ;}
            catch (System.Net.Sockets.SocketException) { mainwindow.WorkerSocketClient.Close(); }

            try
            {
               mainwindow.ClientSocketListener.Close();
            }
            catch (ObjectDisposedException) { ;}
            catch (NullReferenceException) { ;}
            catch (System.Net.Sockets.SocketException) { ;}
        }

        private void OnAttendeeConnectedViewer(object sender, AxRDPCOMAPILib._IRDPSessionEvents_OnAttendeeConnectedEvent e)
        {
            // The attendee object is the single argument, packed in a one-element array to fit
            // FunctionPointer2.
            mainwindow.Invoke(new FunctionPointer2(mainwindow.addParticipantToList), new object[] { e.pAttendee });
        }

        private void OnAttendeeDisconnectedViewer(object sender, AxRDPCOMAPILib._IRDPSessionEvents_OnAttendeeDisconnectedEvent e)
        {
            // The whole event-args object is passed, not only the attendee.
            mainwindow.Invoke(new FunctionPointer2(mainwindow.removeParticipantFromList), new object[] { e });
        }

        private void OnConnectionFailedViewer(object sender, System.EventArgs e)
        {
            // With the flag still set, a failure starts a reverse connection attempt. Otherwise
            // the failure is reported, the connect buttons are re-enabled and the form is hidden.
            if (mainwindow.try_reverse_connection)
            {
                mainwindow.Invoke(mainwindow.write, new string[] { "Connection failed. Trying reverse connection..." });
                mainwindow.Invoke(new FunctionPointer(mainwindow.initiateReverseConnection));
            }
            else
            {
                mainwindow.Invoke(new FunctionPointer(mainwindow.viewerEnableConnectButtons));
                mainwindow.Invoke(mainwindow.write, new string[] { "Connection to Server failed." });
                this.Hide();
            }
        }

        /// <summary>
        /// Delegate shapes used to wrap MainWindow methods for Invoke: no argument, one object
        /// argument, or one string argument.
        /// </summary>
        private delegate void FunctionPointer();
        private delegate void FunctionPointer2(Object obj);
        private delegate void FunctionPointer3(String str);
    }
}
