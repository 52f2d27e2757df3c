namespace MobiBackupManagerWin
{
    partial class Form1
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.listDevice = new System.Windows.Forms.ListView();
            this.listDesktop = new System.Windows.Forms.ListView();
            this.buttons = new System.Windows.Forms.FlowLayoutPanel();
            this.btnCopyToDesktop = new System.Windows.Forms.Button();
            this.btnDeleteOnDevice = new System.Windows.Forms.Button();
            this.btnCopyToDevice = new System.Windows.Forms.Button();
            this.btnDeleteOnDesktop = new System.Windows.Forms.Button();
            this.btnRunOnDevice = new System.Windows.Forms.Button();
            this.progress = new System.Windows.Forms.ProgressBar();
            this.status = new System.Windows.Forms.Label();
            this.buttons.SuspendLayout();
            this.SuspendLayout();
            //
            // listDevice
            //
            this.listDevice.View = System.Windows.Forms.View.Details;
            this.listDevice.FullRowSelect = true;
            this.listDevice.HideSelection = false;
            this.listDevice.Columns.Add(global::MobiBackupManagerWin.Properties.Resources.TxtDevice, 240);
            this.listDevice.Columns.Add(global::MobiBackupManagerWin.Properties.Resources.ColSize, 80);
            this.listDevice.Dock = System.Windows.Forms.DockStyle.Top;
            this.listDevice.Height = 160;
            this.listDevice.Name = "listDevice";
            //
            // listDesktop
            //
            this.listDesktop.View = System.Windows.Forms.View.Details;
            this.listDesktop.FullRowSelect = true;
            this.listDesktop.HideSelection = false;
            this.listDesktop.Columns.Add(global::MobiBackupManagerWin.Properties.Resources.ColBez, 200);
            this.listDesktop.Columns.Add(global::MobiBackupManagerWin.Properties.Resources.ColCreated, 130);
            this.listDesktop.Columns.Add(global::MobiBackupManagerWin.Properties.Resources.ColUpdated, 130);
            this.listDesktop.Columns.Add(global::MobiBackupManagerWin.Properties.Resources.ColDev, 100);
            this.listDesktop.Columns.Add(global::MobiBackupManagerWin.Properties.Resources.ColSize, 70);
            this.listDesktop.Columns.Add(global::MobiBackupManagerWin.Properties.Resources.ColChkSum, 80);
            this.listDesktop.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listDesktop.Name = "listDesktop";
            //
            // buttons
            //
            this.buttons.Controls.Add(this.btnCopyToDesktop);
            this.buttons.Controls.Add(this.btnDeleteOnDevice);
            this.buttons.Controls.Add(this.btnCopyToDevice);
            this.buttons.Controls.Add(this.btnDeleteOnDesktop);
            this.buttons.Controls.Add(this.btnRunOnDevice);
            this.buttons.Dock = System.Windows.Forms.DockStyle.Top;
            this.buttons.Height = 32;
            this.buttons.Name = "buttons";
            //
            // buttons of the jobs
            //
            this.btnCopyToDesktop.Text = "Gerät > Desktop-PC";
            this.btnCopyToDesktop.AutoSize = true;
            this.btnCopyToDesktop.Click += new System.EventHandler(this.CopyToDesktop_Click);
            this.btnDeleteOnDevice.Text = "Löschen (Gerät)";
            this.btnDeleteOnDevice.AutoSize = true;
            this.btnDeleteOnDevice.Click += new System.EventHandler(this.DeleteOnDevice_Click);
            this.btnCopyToDevice.Text = "Desktop-PC > Gerät";
            this.btnCopyToDevice.AutoSize = true;
            this.btnCopyToDevice.Click += new System.EventHandler(this.CopyToDevice_Click);
            this.btnDeleteOnDesktop.Text = "Löschen (Desktop-PC)";
            this.btnDeleteOnDesktop.AutoSize = true;
            this.btnDeleteOnDesktop.Click += new System.EventHandler(this.DeleteOnDesktop_Click);
            this.btnRunOnDevice.Text = "Auf Gerät öffnen";
            this.btnRunOnDevice.AutoSize = true;
            this.btnRunOnDevice.Click += new System.EventHandler(this.RunOnDevice_Click);
            //
            // progress, status
            //
            this.progress.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.progress.Name = "progress";
            this.status.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.status.Name = "status";
            //
            // Form1
            //
            this.ClientSize = new System.Drawing.Size(760, 480);
            this.Controls.Add(this.listDesktop);
            this.Controls.Add(this.buttons);
            this.Controls.Add(this.listDevice);
            this.Controls.Add(this.status);
            this.Controls.Add(this.progress);
            this.Name = "Form1";
            this.Text = "mobiBackup";
            this.buttons.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion

        public System.Windows.Forms.ListView listDevice;
        public System.Windows.Forms.ListView listDesktop;
        private System.Windows.Forms.FlowLayoutPanel buttons;
        private System.Windows.Forms.Button btnCopyToDesktop;
        private System.Windows.Forms.Button btnDeleteOnDevice;
        private System.Windows.Forms.Button btnCopyToDevice;
        private System.Windows.Forms.Button btnDeleteOnDesktop;
        private System.Windows.Forms.Button btnRunOnDevice;
        public System.Windows.Forms.ProgressBar progress;
        public System.Windows.Forms.Label status;
    }
}
