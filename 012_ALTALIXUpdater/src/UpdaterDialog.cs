/*
 * Gathers the web.config path, temporary database connection string, backup folder and maintenance
 * message, hands them to ALTALIXUpdater and runs its DoUpdate on a worker thread. While that
 * thread runs, the ProgressDialog is shown modally as the updater's Progress and marshals its
 * calls back to the UI thread. Picking a web.config pre-fills the connection string, either from a
 * saved TempConnectionString or by deriving one from SwwConnection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using BackupLib;

namespace ALTALIXUpdater
{
    public partial class UpdaterDialog : Form
    {
        public UpdaterDialog()
        {
            MessageBox.Show("Please ensure you have a backup of all your SharedWorkspace-related data, before you continue with this update.");

            InitializeComponent();

            // Generate a unique temp backup folder name...
            var bkroot = Path.GetTempPath()+"swsbackup";
            // Picks the first free name: if swsbackup exists, swsbackup1, swsbackup2 and so on are
            // tried, so with swsbackup and swsbackup1 present the folder becomes swsbackup2. The
            // folder itself is only created in ok_Click.
            if (Directory.Exists(bkroot))
            {
                int i=1;
                for (; Directory.Exists(bkroot + i); i++ );
                bkroot = bkroot + i;
            }
            backupfolder.Text = bkroot+"\\";
        }

        private void webconfigbrowser_Click(object sender, EventArgs e)
        {
            OpenFileDialog fd = new OpenFileDialog();
            fd.Title = "Select the web.config file";
            fd.DefaultExt = "config";
            fd.Filter = "web.config|web.config";
            if (fd.ShowDialog() != DialogResult.OK)
            {
                return;
            }
            webconfig.Text = fd.FileName;

            try
            {
                // Get Connectionstring for the temp database from the webconfig (if its already there)
                var wc = new WebConfig(fd.FileName);
                var tmpcs = wc.GetDBConnectionString("TempConnectionString");
                // The saved string is used only while the box is still empty; otherwise, including
                // a second browse, the box is rewritten from SwwConnection and the checkbox keeps
                // its state.
                if (tmpcs != null && tempdnconnectionstring.Text.Length==0)
                {
                    SaveTempConnection.Checked = true;
                    tempdnconnectionstring.Text = tmpcs;
                }
                else
                {
                    SetDefaultTempConnection(wc.GetDBConnectionString("SwwConnection"));
                }
            }
            catch (Exception ex)
            {
                // A read failure is only reported; webconfig.Text keeps the chosen path.
                MessageBox.Show("Error reading web.config: " + ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds a key=value string with the catalog set to ALTALIXTemp and any User Id or Password
        /// replaced, for the administrator to edit. For example, "Data Source=x;Initial
        /// Catalog=Sww" becomes "Data Source=x;Initial Catalog=ALTALIXTemp".
        /// </summary>
        void SetDefaultTempConnection(string p)
        {
            try
            {
                var parts = p.Split(';');
                var d = new Dictionary<string, string>();
                foreach (var part in parts)
                {
                    if (part.Trim().Length == 0)
                        continue;
                    var astring = part.Split('=');
                    // Each part is split at every '=' and only the first two pieces are kept, so a
                    // value containing '=' is cut short; a part with no '=' or a repeated key
                    // throws, and the catch leaves the text box unchanged.
                    d.Add(astring[0].Trim(), astring[1].Trim());
                }
                // Keys match case-sensitively, so a differently cased Initial Catalog counts as
                // missing and nothing is filled in.
                if (!d.ContainsKey("Initial Catalog"))
                    return; // Isnt a SQL connectionstring

                d["Initial Catalog"] = "ALTALIXTemp";
                if (d.ContainsKey("Password"))
                    d["Password"] = "P4ssw0rd";

                if (d.ContainsKey("User Id"))
                    d["User Id"] = "SwwUser";

                string s = "";
                // Pairs are joined back with ';' between them and no trailing separator.
                foreach (var pair in d)
                {
                    if (s != "")
                        s += ";";
                    s += pair.Key + "=" + pair.Value;
                }
                tempdnconnectionstring.Text = s;
            }
            catch // We tried our best...
            {
            }
        }

        private void ok_Click(object sender, EventArgs e)
        {
            // Make sure the backup folder exists
            if (!Directory.Exists(backupfolder.Text))
                Directory.CreateDirectory(backupfolder.Text);

            // TrimEnd plus one backslash gives a single separator whether the folder came from the
            // constructor with a trailing backslash or from the folder browser without one.
            var progress = new ProgressDialog(backupfolder.Text.TrimEnd('\\') + "\\log.txt");

            var updater = new ALTALIXUpdater();
            updater.WebConfigPath = webconfig.Text;
            updater.TempDBConnectionString = tempdnconnectionstring.Text;
            updater.BackupFolder = backupfolder.Text;
            updater.MaintenanceMessage = maintenance.Text;
            updater.SaveTempDBConnection = SaveTempConnection.Checked;
            updater.Progress = progress;

            // The update runs off the UI thread so ShowDialog below keeps the progress dialog
            // responsive; once DoUpdate returns, Close of this form is posted back to the UI
            // thread.
            var t = new System.Threading.Thread(() =>
            {
                updater.DoUpdate();
                BeginInvoke(new Action(Close));
            });
            t.Start();

            // Blocks here until the progress dialog closes, which it allows only after Done or
            // Failure.
            progress.ShowDialog();

        }

        private void dbbackupbrowser_Click(object sender, EventArgs e)
        {
            FolderBrowserDialog fd = new FolderBrowserDialog();
            fd.Description = "Select the backup folder";
            if (fd.ShowDialog() != DialogResult.OK)
            {
                return;
            }

            // SelectedPath has no trailing backslash, which the log path in ok_Click allows for.
            backupfolder.Text = fd.SelectedPath;
        }


    }
}
