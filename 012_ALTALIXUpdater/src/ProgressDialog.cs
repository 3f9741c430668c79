/*
 * Shows and records the progress of an update that runs on another thread, through the IProgress
 * interface. Each public method checks InvokeRequired and, when called off the UI thread,
 * re-invokes itself through Invoke, so the control work happens on the UI thread while the caller
 * waits. Every logged line goes both to the text box and to the log file opened in the
 * constructor. The form refuses to close until Done or Failure sets AllowClose.
 */
using System;
using System.IO;
using System.Windows.Forms;
using BackupLib;

namespace ALTALIXUpdater
{
    public partial class ProgressDialog : Form, IProgress
    {
        StreamWriter logstream;
        public delegate void Proc();
        public delegate void ProcTextDelegate(string txt);
        public delegate DialogResult ProcMsgBox(string txt, MessageBoxButtons buttons);

        public ProgressDialog(string logpath)
        {
            InitializeComponent();
            AllowClose = false;
            
            // File.CreateText replaces any existing file at logpath; the stream stays open until
            // CloseLog or Dispose.
            logstream = File.CreateText(logpath);
        }

        /// <summary>
        /// Hides rather than overrides Form.Dispose, so the log is closed here only when called
        /// through a ProgressDialog reference.
        /// </summary>
        public new void Dispose()
        {
            base.Dispose();
            logstream.Close();
        }

        public void IncProgress()
        {
            if (ProgressBar.InvokeRequired)
            {
                Invoke(new Proc(IncProgress), null);
            }
            else
            {
                // The designer sets Maximum to 12 with Step 1, so at most 12 calls fit; the Value
                // setter throws past Maximum.
                ProgressBar.Value++;
            }
        }

        public void SetStatusText(string txt)
        {
            if (StatusText.InvokeRequired)
            {
                Invoke(new ProcTextDelegate(SetStatusText), new object[] { txt } );
            }
            else
            {
                StatusText.Text = txt;
                Log("Status: "+txt);
            }
        }

        public void Log(string txt)
        {
            if (LogText.InvokeRequired)
            {
                Invoke(new ProcTextDelegate(Log), new object[] { txt });
            }
            else
            {
                logstream.WriteLine(txt);
                // The whole text is reassigned on each call, then the caret is moved to the end so
                // the newest line scrolls into view.
                LogText.Text = LogText.Text + txt + "\r\n";
                LogText.SelectionStart = LogText.Text.Length;
                LogText.ScrollToCaret();
            }
        }

        public void Done()
        {
            if (LogText.InvokeRequired)
            {
                Invoke(new Proc(Done), null);
            }
            else
            {
                MessageBox.Show(this, "Your SharedWorkspace server is now updated");
                // AllowClose must be set before Close, or ProgressDialog_FormClosing cancels the
                // close.
                AllowClose = true;
                Close();
            }
        }

        public void Failure(string txt)
        {
            if (ProgressBar.InvokeRequired)
            {
                Invoke(new ProcTextDelegate(Failure), new object[] { txt } );
            }
            else
            {
                ProgressBar.Value = 0;
                StatusText.Text = "Failed";
                MessageBox.Show(this, txt, "Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // The dialog stays open after a failure, but the user may now close it.
                AllowClose = true;

                Log("Failed: " + txt);
            }
        }

        public DialogResult MsgBox(string txt, MessageBoxButtons buttons = MessageBoxButtons.OK)
        {
            if (ProgressBar.InvokeRequired)
            {
                // Invoke returns the delegate's result as object, hence the cast back to
                // DialogResult.
                return (DialogResult)Invoke(new ProcMsgBox(MsgBox), new object[] { txt, buttons });
            }
            else
            {
                Log("MessageBox: "+txt);
                return MessageBox.Show(this, txt, "Failed", buttons, MessageBoxIcon.Error);
            }
        }

        public bool AllowClose
        {
            set;
            get;
        }

        private void ProgressDialog_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!AllowClose)
            {
                e.Cancel = true;
            }
        }

        public void CloseLog()
        {
            logstream.Close();
        }
    }
}
