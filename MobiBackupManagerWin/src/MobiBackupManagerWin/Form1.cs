/*
 * Main window of the desktop manager. It reads its settings (Mobile.Shared.Settings, with this form
 * as IStandardSettings), connects to the device over RAPI and lists the backups on the device and on
 * the PC. Copies and deletes run in DeviceInteraction on a worker thread, which reports back through
 * this form (InvokeInstance); both lists refresh when a run ends.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Mobile.Shared;
using OpenNETCF.Desktop.Communication;
using TORTAZO.Win.Engine;
using Res = MobiBackupManagerWin.Properties.Resources;

namespace MobiBackupManagerWin
{
    public partial class Form1 : Form, IStandardSettings
    {
        public RAPI Connection = new RAPI();
        /// <summary>
        /// The file sits in the user's application data folder; OnLoad creates that folder before
        /// reading.
        /// </summary>
        public string SettingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MobiBackupManagerWin.xml");
        public string DesktopFolder, DeviceFolder;
        /// <summary>
        /// Asks the user; tests answer in its place.
        /// </summary>
        public Func<string, string, MessageBoxButtons, DialogResult> Ask = MessageBox.Show;
        /// <summary>
        /// Holds the thread of the latest run; each Start replaces it.
        /// </summary>
        public Thread Worker;

        public Form1()
        {
            InitializeComponent();
        }

        public Configuration GetStandardSettings()
        {
            Configuration conf = new Configuration();
            Settings.SetOption(ref conf, "Paths", "Desktop", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "mobiBackup"));
            // The default device folder is the device memory path with "\backup" appended. It
            // depends on Connection.
            Settings.SetOption(ref conf, "Paths", "Device", DeviceInteraction.GetDeviceMemoryPath(Connection) + "\\backup");
            return conf;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Configuration conf;
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
            // The using block disposes the Settings object once the configuration has been read.
            using (Settings settings = new Settings(SettingsFile, this)) conf = settings.ReadConfiguration();
            // The value stored in the file wins. Otherwise the default is taken from the first
            // entry of GetStandardSettings.
            DesktopFolder = Settings.GetOption(conf, "Paths", "Desktop", GetStandardSettings()[0].Values["Desktop"].ToString());
            DeviceFolder = Settings.GetOption(conf, "Paths", "Device", GetStandardSettings()[0].Values["Device"].ToString());
            try
            {
                Connection.Connect();
                Ask(Res.MsgDevConnected, Res.TxtDevice, MessageBoxButtons.OK);
            }
            catch (Exception ex)
            {
                // A failed connection is shown in the status line, and loading goes on. The device
                // list then stays empty because DevicePresent is false.
                status.Text = ex.Message;
            }
            RefreshLists(this, EventArgs.Empty);
        }

        void RefreshLists(object sender, EventArgs e)
        {
            listDevice.Items.Clear();
            if (Connection.DevicePresent)
                foreach (string name in Connection.EnumFiles(DeviceFolder + "\\*.tortazo"))
                {
                    ListViewItem row = listDevice.Items.Add(name);
                    // Integer division: 1500 bytes shows as "1 kB".
                    row.SubItems.Add((Connection.GetDeviceFileSize(DeviceFolder + "\\" + name) / 1024) + " kB");
                    // Tag holds the full path; Selected returns these Tags to the jobs.
                    row.Tag = DeviceFolder + "\\" + name;
                }
            ArrayList items = new ArrayList();
            if (Directory.Exists(DesktopFolder))
                foreach (string file in Directory.GetFiles(DesktopFolder, "*.tortazo"))
                {
                    // A file whose header cannot be read is left out of the list without a
                    // message.
                    try { items.Add(new DesktopItem(SDK.GetHeaderFromTORTAZO(file), file)); }
                    catch { }
                }
            items.Sort(new FileInfoSort());
            listDesktop.Items.Clear();
            foreach (DesktopItem item in items)
            {
                ListViewItem row = listDesktop.Items.Add(Path.GetFileName(item.FileName));
                row.SubItems.Add(item.Header.TimeStamp.Created.ToString());
                row.SubItems.Add(item.Header.TimeStamp.Updated.ToString());
                row.SubItems.Add(item.Header.Device.DeviceName.TrimEnd('\0', ' '));
                row.SubItems.Add((new FileInfo(item.FileName).Length / 1024) + " kB");
                // This column shows the header's TotalBytes.
                row.SubItems.Add(item.Header.Checksum.TotalBytes.ToString());
                row.Tag = item.FileName;
            }
        }

        static string[] Selected(ListView list)
        {
            ArrayList files = new ArrayList();
            foreach (ListViewItem row in list.SelectedItems) files.Add(row.Tag);
            // Returns an empty array when no row is selected.
            return (string[])files.ToArray(typeof(string));
        }

        // Runs the interaction off the UI thread, then refreshes both lists.
        void Start(string[] files, string target, Action<DeviceInteraction> work)
        {
            DeviceInteraction di = new DeviceInteraction();
            di.Connection = Connection;
            di.files = files;
            di.targetDir = target;
            // The interaction marshals its callbacks to the UI thread through this form.
            di.InvokeInstance = this;
            di.OnProgress = OnProgress;
            di.OnExcept = OnExcept;
            // The refresh is posted with BeginInvoke, because the lists may only be touched on the
            // UI thread; the worker does not wait for it.
            Worker = new Thread(delegate() { work(di); BeginInvoke(new EventHandler(RefreshLists), this, EventArgs.Empty); });
            Worker.IsBackground = true;
            Worker.Start();
        }

        public void OnProgress(EventArgsProgress e)
        {
            // A negative Max carries only a status text; the bar is left alone.
            if (e.Max < 0) { status.Text = e.FileName; return; }
            // Maximum is set before Value, because Value must lie within the current Minimum to
            // Maximum range or the ProgressBar throws.
            progress.Maximum = e.Max;
            progress.Value = e.Pos;
            // The OK text appears only when Pos and Max are both 1 and the file name is empty.
            if (e.Pos == e.Max && e.FileName.Length == 0 && e.Max == 1) status.Text = Res.TxtOk;
        }

        public void OnExcept(EventArgsInterrupt e)
        {
            if (e.Action == DeviceInteraction.InterAction.Conflict)
            {
                Ask(e.FileName + ": " + Res.TxtFileExists, Res.TxtError, MessageBoxButtons.OK);
                // A conflict is reported and then always skipped.
                e.Skip = true;
                return;
            }
            DialogResult answer = Ask(e.Err.Message, Res.TxtError, MessageBoxButtons.AbortRetryIgnore);
            // Retry leaves both Abort and Skip false.
            e.Abort = answer == DialogResult.Abort;
            e.Skip = answer == DialogResult.Ignore;
        }

        public void CopyToDesktop_Click(object sender, EventArgs e)
        {
            Start(Selected(listDevice), DesktopFolder, delegate(DeviceInteraction di)
            {
                di.GetFromDevice(DeviceInteraction.InterAction.CopyFiles);
                // Invoke shows the question on the UI thread and returns an object, cast here.
                // Copied files are deleted from the device only on Yes.
                if ((DialogResult)Invoke(Ask, Res.QDelAllCopiedFiles, Res.TxtDevice, MessageBoxButtons.YesNo) == DialogResult.Yes)
                    di.GetFromDevice(DeviceInteraction.InterAction.DeleteFiles);
            });
        }

        public void DeleteOnDevice_Click(object sender, EventArgs e)
        {
            // Nothing starts unless the user confirms the delete.
            if (Ask(Res.QDeleteFiles, Res.TxtDevice, MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            Start(Selected(listDevice), DesktopFolder, delegate(DeviceInteraction di)
            {
                di.GetFromDevice(DeviceInteraction.InterAction.DeleteFiles);
                // WasError is read after the deletes end, and the message is shown on the UI
                // thread.
                if (di.WasError) Invoke(Ask, Res.TxtDelError, Res.TxtError, MessageBoxButtons.OK);
            });
        }

        public void CopyToDevice_Click(object sender, EventArgs e)
        {
            Start(Selected(listDesktop), DeviceFolder, delegate(DeviceInteraction di) { di.GetFromDesktop(DeviceInteraction.InterAction.CopyFiles); });
        }

        public void DeleteOnDesktop_Click(object sender, EventArgs e)
        {
            Start(Selected(listDesktop), DeviceFolder, delegate(DeviceInteraction di) { di.GetFromDesktop(DeviceInteraction.InterAction.DeleteFiles); });
        }

        public void RunOnDevice_Click(object sender, EventArgs e)
        {
            string[] files = Selected(listDevice);
            // If nothing is selected, the method returns without asking. Otherwise only the first
            // selected file is opened.
            if (files.Length == 0 || Ask(Res.QManualOpen, Res.ManualTitle, MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            if (!DeviceInteraction.RunOnDevice(files[0], Connection)) Ask(Res.TxtError, Res.TxtError, MessageBoxButtons.OK);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The form closes only when the user answers Yes.
            e.Cancel = Ask(Res.HExitmobiBackup, Res.HExitTitle, MessageBoxButtons.YesNo) != DialogResult.Yes;
            base.OnFormClosing(e);
        }
    }
}
