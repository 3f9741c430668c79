namespace ALTALIXUpdater
{
    partial class UpdaterDialog
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.webconfig = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.webconfigbrowser = new System.Windows.Forms.Button();
            this.ok = new System.Windows.Forms.Button();
            this.tempdnconnectionstring = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.backupfolder = new System.Windows.Forms.TextBox();
            this.label6 = new System.Windows.Forms.Label();
            this.backupbrowser = new System.Windows.Forms.Button();
            this.maintenance = new System.Windows.Forms.TextBox();
            this.label7 = new System.Windows.Forms.Label();
            this.SaveTempConnection = new System.Windows.Forms.CheckBox();
            this.label8 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // webconfig
            // 
            this.webconfig.Location = new System.Drawing.Point(15, 84);
            this.webconfig.Name = "webconfig";
            this.webconfig.Size = new System.Drawing.Size(530, 20);
            this.webconfig.TabIndex = 0;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 68);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(59, 13);
            this.label1.TabIndex = 1;
            this.label1.Text = "web.config";
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(12, 9);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(568, 23);
            this.label2.TabIndex = 2;
            this.label2.Text = "This will update your SharedWorkspace Server";
            // 
            // webconfigbrowser
            // 
            this.webconfigbrowser.Location = new System.Drawing.Point(551, 82);
            this.webconfigbrowser.Name = "webconfigbrowser";
            this.webconfigbrowser.Size = new System.Drawing.Size(29, 23);
            this.webconfigbrowser.TabIndex = 3;
            this.webconfigbrowser.Text = "...";
            this.webconfigbrowser.UseVisualStyleBackColor = true;
            this.webconfigbrowser.Click += new System.EventHandler(this.webconfigbrowser_Click);
            // 
            // ok
            // 
            this.ok.Location = new System.Drawing.Point(257, 411);
            this.ok.Name = "ok";
            this.ok.Size = new System.Drawing.Size(75, 23);
            this.ok.TabIndex = 4;
            this.ok.Text = "Ok";
            this.ok.UseVisualStyleBackColor = true;
            this.ok.Click += new System.EventHandler(this.ok_Click);
            // 
            // tempdnconnectionstring
            // 
            this.tempdnconnectionstring.Location = new System.Drawing.Point(15, 170);
            this.tempdnconnectionstring.Multiline = true;
            this.tempdnconnectionstring.Name = "tempdnconnectionstring";
            this.tempdnconnectionstring.Size = new System.Drawing.Size(565, 42);
            this.tempdnconnectionstring.TabIndex = 5;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(12, 154);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(203, 13);
            this.label3.TabIndex = 6;
            this.label3.Text = "Connection string for temporary database ";
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(12, 33);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(568, 26);
            this.label4.TabIndex = 7;
            this.label4.Text = "Specify the location of the SharedWorkspace server configuration file (web.config). The configuration file is located in the root folder of your SharedWorkspace server.";
            // 
            // label5
            // 
            this.label5.Location = new System.Drawing.Point(12, 121);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(568, 30);
            this.label5.TabIndex = 8;
            this.label5.Text = "Specify the connection string for the temporary database. The connection string is pre-filled but please make sure to validate.";
            // 
            // backupfolder
            // 
            this.backupfolder.Location = new System.Drawing.Point(15, 290);
            this.backupfolder.Name = "backupfolder";
            this.backupfolder.Size = new System.Drawing.Size(530, 20);
            this.backupfolder.TabIndex = 9;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(12, 274);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(394, 13);
            this.label6.TabIndex = 10;
            this.label6.Text = "Backup folder (This is where the database and application backup will be created)";
            // 
            // backupbrowser
            // 
            this.backupbrowser.Location = new System.Drawing.Point(551, 288);
            this.backupbrowser.Name = "backupbrowser";
            this.backupbrowser.Size = new System.Drawing.Size(29, 23);
            this.backupbrowser.TabIndex = 11;
            this.backupbrowser.Text = "...";
            this.backupbrowser.UseVisualStyleBackColor = true;
            this.backupbrowser.Click += new System.EventHandler(this.dbbackupbrowser_Click);
            // 
            // maintenance
            // 
            this.maintenance.Location = new System.Drawing.Point(15, 346);
            this.maintenance.Multiline = true;
            this.maintenance.Name = "maintenance";
            this.maintenance.Size = new System.Drawing.Size(565, 51);
            this.maintenance.TabIndex = 12;
            this.maintenance.Text = "The SharedWorkspace server is down for maintenance. Please come back later.";
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(12, 330);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(507, 13);
            this.label7.TabIndex = 13;
            this.label7.Text = "Maintenance message (This message will be shown on the SharedWorkspace web site during the update)";
            // 
            // SaveTempConnection
            // 
            this.SaveTempConnection.AutoSize = true;
            this.SaveTempConnection.Location = new System.Drawing.Point(15, 239);
            this.SaveTempConnection.Name = "SaveTempConnection";
            this.SaveTempConnection.Size = new System.Drawing.Size(277, 17);
            this.SaveTempConnection.TabIndex = 14;
            this.SaveTempConnection.Text = "Save temporary database connection for next update";
            this.SaveTempConnection.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            this.SaveTempConnection.UseVisualStyleBackColor = true;
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.ForeColor = System.Drawing.Color.Red;
            this.label8.Location = new System.Drawing.Point(12, 215);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(334, 13);
            this.label8.TabIndex = 15;
            this.label8.Text = "Replace the “User Id” and “Password” with a Database Administrator.";
            // 
            // UpdaterDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(596, 453);
            this.Controls.Add(this.label8);
            this.Controls.Add(this.SaveTempConnection);
            this.Controls.Add(this.label7);
            this.Controls.Add(this.maintenance);
            this.Controls.Add(this.backupbrowser);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.backupfolder);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.tempdnconnectionstring);
            this.Controls.Add(this.ok);
            this.Controls.Add(this.webconfigbrowser);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.webconfig);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "UpdaterDialog";
            this.Text = "SharedWorkspace Update Tool";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.TextBox webconfig;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Button webconfigbrowser;
        private System.Windows.Forms.Button ok;
        private System.Windows.Forms.TextBox tempdnconnectionstring;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.TextBox backupfolder;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Button backupbrowser;
        private System.Windows.Forms.TextBox maintenance;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.CheckBox SaveTempConnection;
        private System.Windows.Forms.Label label8;
    }
}
