// Desktop manager jobs through Form1 and the classes it joins, on a device folder of the stand-in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using MobiBackupCE.Example;
using MobiBackupManagerWin;
using Mobile.Shared;
using Xunit;

namespace MobiBackup.Tests
{
    public class ManagerTests : IDisposable
    {
        /// <summary>
        /// Each test gets a fresh instance with its own temporary root, device folder and settings
        /// file.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "mgrtest-" + Guid.NewGuid().ToString("N"));
        readonly string device, backups, pc, settingsFile;
        /// <summary>
        /// Records every text that Form1 shows through Ask, so tests can check which questions and
        /// errors appeared.
        /// </summary>
        readonly List<string> asked = new List<string>();
        /// <summary>
        /// Scripted replies are taken in order. When the queue is empty, Ask returns OK.
        /// </summary>
        readonly Queue<DialogResult> answers = new Queue<DialogResult>();
        Form1 form;

        public ManagerTests()
        {
            device = Path.Combine(root, "device");
            // This folder matches the device path "\My Documents\backup" that Open writes into the
            // settings.
            backups = Path.Combine(device, "My Documents", "backup");
            pc = Path.Combine(root, "pc");
            settingsFile = Path.Combine(root, "settings.xml");
            Directory.CreateDirectory(backups);
            Directory.CreateDirectory(pc);
            // Points MOBIBACKUP_DEVICE at the temporary device folder, so archives placed there
            // are what the form lists as device backups.
            Environment.SetEnvironmentVariable("MOBIBACKUP_DEVICE", device);
        }

        public void Dispose()
        {
            // Closing the form asks the exit question, so Yes is queued first to let the close go
            // through before the tree is deleted.
            if (form != null) { answers.Enqueue(DialogResult.Yes); form.Close(); form.Dispose(); }
            Directory.SetCurrentDirectory("/");
            Directory.Delete(root, true);
        }

        static void MakeArchive(string archive, string text)
        {
            // Each archive gets its own source folder with one file. The folder is deleted after
            // the backup, so only the archive remains in the listed directory.
            string folder = archive + ".src";
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "a.txt"), text);
            TextWriter old = Console.Out;
            Console.SetOut(TextWriter.Null);
            // Uses no compression and "-" as the password, and throws away the caller's console
            // output.
            try { Assert.Equal(0, Caller.Main(new[] { "backup", archive, "none", "-", folder })); }
            finally { Console.SetOut(old); }
            Directory.Delete(folder, true);
        }

        Form1 Open()
        {
            // The settings file is written before the form exists, giving the desktop folder and
            // the device path in backslash form.
            using (Settings settings = new Settings(settingsFile, true))
            {
                Configuration conf = new Configuration();
                Settings.SetOption(ref conf, "Paths", "Desktop", pc);
                Settings.SetOption(ref conf, "Paths", "Device", "\\My Documents\\backup");
                settings.WriteConfiguration(conf);
            }
            form = new Form1();
            form.SettingsFile = settingsFile;
            // Replaces message boxes with the scripted queue, so no modal dialog blocks the test.
            form.Ask = (text, title, buttons) => { asked.Add(text); return answers.Count > 0 ? answers.Dequeue() : DialogResult.OK; };
            form.Show();
            // Pumps pending messages once, so the work the form does when it is shown has run
            // before the test checks the lists.
            Application.DoEvents();
            return form;
        }

        void Wait()
        {
            while (form.Worker.IsAlive) Application.DoEvents();
            // Ten more rounds of 10 ms let messages queued at the worker's end be handled.
            for (int i = 0; i < 10; i++) { Application.DoEvents(); Thread.Sleep(10); }
        }

        static void Select(ListView list, int index)
        {
            // Adds the item to the selection without clearing other selected items.
            list.Items[index].Selected = true;
        }

        [Fact]
        public void Start_ConnectsAndListsDeviceAndDesktopBackups_NewestFirst()
        {
            MakeArchive(Path.Combine(backups, "dev.tortazo"), "device");
            MakeArchive(Path.Combine(pc, "older.tortazo"), "old");
            MakeArchive(Path.Combine(pc, "newer.tortazo"), "new");
            // A .tortazo file that is not a valid archive must be left out of the desktop list.
            File.WriteAllText(Path.Combine(pc, "broken.tortazo"), "no archive");
            Open();
            Assert.Contains(MobiBackupManagerWin.Properties.Resources.MsgDevConnected, asked);
            Assert.Equal(new[] { "dev.tortazo" }, form.listDevice.Items.Cast<ListViewItem>().Select(r => r.Text));
            // newer.tortazo was made after older.tortazo, so it must come first. broken.tortazo
            // does not appear.
            Assert.Equal(new[] { "newer.tortazo", "older.tortazo" }, form.listDesktop.Items.Cast<ListViewItem>().Select(r => r.Text));
            // The fourth column shows "Example" for archives that the example caller made.
            Assert.Equal("Example", form.listDesktop.Items[0].SubItems[3].Text);
        }

        [Fact]
        public void CopyDeviceBackupsToPc_ThenDeletesThemOnDeviceOnYes()
        {
            MakeArchive(Path.Combine(backups, "dev.tortazo"), "device");
            byte[] original = File.ReadAllBytes(Path.Combine(backups, "dev.tortazo"));
            Open();
            Select(form.listDevice, 0);
            // Yes answers the question, asked after copying, whether to delete the copied files on
            // the device.
            answers.Enqueue(DialogResult.Yes);
            form.CopyToDesktop_Click(this, EventArgs.Empty);
            Wait();
            Assert.Contains(MobiBackupManagerWin.Properties.Resources.QDelAllCopiedFiles, asked);
            string copy = Directory.GetFiles(pc).Single();
            // The copy keeps the stem followed by an underscore, and its bytes are unchanged.
            Assert.StartsWith("dev_", Path.GetFileName(copy));
            Assert.Equal(original, File.ReadAllBytes(copy));
            Assert.False(File.Exists(Path.Combine(backups, "dev.tortazo")));
            Assert.Equal(0, form.listDevice.Items.Count);
            Assert.Equal(1, form.listDesktop.Items.Count);
            Assert.Equal(MobiBackupManagerWin.Properties.Resources.TxtOk, form.status.Text);
            Assert.Equal(form.progress.Maximum, form.progress.Value);
        }

        [Fact]
        public void CopyDeviceFileWithoutExtension_GetsTimeStampedName()
        {
            File.WriteAllText(Path.Combine(backups, "nodot"), "x");
            // DeviceInteraction is used here without the form, through a direct RAPI connection.
            DeviceInteraction di = new DeviceInteraction();
            di.Connection = new OpenNETCF.Desktop.Communication.RAPI();
            di.files = new[] { "\\My Documents\\backup\\nodot" };
            di.targetDir = pc;
            di.GetFromDevice(DeviceInteraction.InterAction.CopyFiles);
            Assert.False(di.WasError);
            // A name without an extension gets an underscore suffix and ".tortazo", as the
            // nodot_*.tortazo match shows.
            Assert.Equal("x", File.ReadAllText(Directory.GetFiles(pc, "nodot_*.tortazo").Single()));
        }

        [Fact]
        public void DeleteDeviceBackups_AfterQuestion()
        {
            MakeArchive(Path.Combine(backups, "dev.tortazo"), "device");
            Open();
            Select(form.listDevice, 0);
            // No leaves the device file in place. Yes, on the second click, deletes it.
            answers.Enqueue(DialogResult.No);
            form.DeleteOnDevice_Click(this, EventArgs.Empty);
            Assert.True(File.Exists(Path.Combine(backups, "dev.tortazo")));
            answers.Enqueue(DialogResult.Yes);
            form.DeleteOnDevice_Click(this, EventArgs.Empty);
            Wait();
            Assert.False(File.Exists(Path.Combine(backups, "dev.tortazo")));
            Assert.DoesNotContain(MobiBackupManagerWin.Properties.Resources.TxtDelError, asked);
        }

        [Fact]
        public void CopyPcBackupsToDevice_NameConflictSkips_AndDeletesPcBackups()
        {
            MakeArchive(Path.Combine(pc, "pc.tortazo"), "pc");
            Open();
            Select(form.listDesktop, 0);
            // No answer is queued, so every question gets OK.
            form.CopyToDevice_Click(this, EventArgs.Empty);
            Wait();
            string onDevice = Path.Combine(backups, "pc.tortazo");
            Assert.Equal(File.ReadAllBytes(Path.Combine(pc, "pc.tortazo")), File.ReadAllBytes(onDevice));
            // The device copy's last write time is set to the creation time stored in the archive
            // header.
            Assert.Equal(TORTAZO.Win.Engine.SDK.GetHeaderFromTORTAZO(onDevice).TimeStamp.Created, File.GetLastWriteTime(onDevice));
            Assert.Equal(1, form.listDevice.Items.Count);

            // Changes the device copy so that the second transfer meets a name conflict. The
            // existing file must be kept, and the conflict must be reported.
            File.WriteAllText(onDevice, "other");
            Select(form.listDesktop, 0);
            form.CopyToDevice_Click(this, EventArgs.Empty);
            Wait();
            Assert.Contains(asked, a => a.Contains(MobiBackupManagerWin.Properties.Resources.TxtFileExists));
            Assert.Equal("other", File.ReadAllText(onDevice));

            Select(form.listDesktop, 0);
            form.DeleteOnDesktop_Click(this, EventArgs.Empty);
            Wait();
            Assert.Empty(Directory.GetFiles(pc));
            Assert.Equal(0, form.listDesktop.Items.Count);
        }

        [Fact]
        public void RunOnDevice_StartsRegisteredProgram_OnlyWhenKeyExists()
        {
            MakeArchive(Path.Combine(backups, "dev.tortazo"), "device");
            Open();
            Select(form.listDevice, 0);
            answers.Enqueue(DialogResult.Yes);
            form.RunOnDevice_Click(this, EventArgs.Empty);
            // Without a registry entry no program starts, and an error is shown instead.
            Assert.False(File.Exists(Path.Combine(device, "processes.log")));
            Assert.Contains(MobiBackupManagerWin.Properties.Resources.TxtError, asked);

            File.WriteAllText(Path.Combine(device, "registry.txt"), "[HKEY_CURRENT_USER\\Software\\bribetia.mobile\\MB]\nRun=\\Program Files\\MB\\mb.exe\n");
            answers.Enqueue(DialogResult.Yes);
            form.RunOnDevice_Click(this, EventArgs.Empty);
            // The started command line is the registered program path, a space, then the device
            // path of the selected archive.
            Assert.Equal("\\Program Files\\MB\\mb.exe \\My Documents\\backup\\dev.tortazo", File.ReadAllText(Path.Combine(device, "processes.log")).Trim());
        }

        [Theory]
        [InlineData(DialogResult.Ignore, true)]
        [InlineData(DialogResult.Abort, false)]
        [InlineData(DialogResult.Retry, true)]
        public void TransferError_RetrySkipOrAbort(DialogResult answer, bool secondCopied)
        {
            MakeArchive(Path.Combine(backups, "second.tortazo"), "second");
            Open();
            DeviceInteraction di = new DeviceInteraction();
            di.Connection = form.Connection;
            // first.tortazo does not exist yet, so the first transfer fails and OnExcept is
            // reached.
            di.files = new[] { "\\My Documents\\backup\\first.tortazo", "\\My Documents\\backup\\second.tortazo" };
            di.targetDir = pc;
            di.InvokeInstance = form;
            di.OnProgress = form.OnProgress;
            di.OnExcept = e =>
            {
                // For Retry the missing file is created before the answer is given, so the retry
                // can succeed.
                if (answer == DialogResult.Retry) File.WriteAllText(Path.Combine(backups, "first.tortazo"), "first");
                answers.Enqueue(answer);
                // The form's own handler then turns the queued answer into the worker's next step.
                form.OnExcept(e);
            };
            // Assigning Worker lets Wait track this thread.
            form.Worker = new Thread(() => di.GetFromDevice(DeviceInteraction.InterAction.CopyFiles));
            form.Worker.Start();
            Wait();
            // WasError stays true even after a successful retry.
            Assert.True(di.WasError);
            Assert.Equal(answer == DialogResult.Retry, Directory.GetFiles(pc, "first_*").Length == 1);
            // Ignore and Retry go on to the second file. Abort stops before it.
            Assert.Equal(secondCopied, Directory.GetFiles(pc, "second_*").Length == 1);
        }

        [Fact]
        public void ExitQuestion_KeepsWindowOpenOnNo()
        {
            Open();
            answers.Enqueue(DialogResult.No);
            // No answers the exit question, so the form stays open.
            form.Close();
            Assert.True(form.Visible);
            Assert.Contains(MobiBackupManagerWin.Properties.Resources.HExitmobiBackup, asked);
        }

        class Defaults : IStandardSettings
        {
            public Configuration GetStandardSettings()
            {
                Configuration conf = new Configuration();
                // The defaults hold one option, "Desktop" in section "Paths".
                Settings.SetOption(ref conf, "Paths", "Desktop", "/pc");
                return conf;
            }
        }

        [Fact]
        public void Settings_MissingOrEmptyFileGetsDefaults_AndOptionsReadBack()
        {
            // An empty settings file is filled from the defaults given.
            File.WriteAllText(settingsFile, "");
            Configuration conf;
            using (Settings settings = new Settings(settingsFile, new Defaults())) conf = settings.ReadConfiguration();
            // Section names match without regard to case. Key names must match exactly, so
            // "desktop" falls back to "x", and so does an unknown section.
            Assert.Equal("/pc", Settings.GetOption(conf, "PATHS", "Desktop", "x"));
            Assert.Equal("x", Settings.GetOption(conf, "Paths", "desktop", "x"));
            Assert.Equal("x", Settings.GetOption(conf, "Other", "Desktop", "x"));
            // SetOption adds a section that does not exist yet, and it reads back under a
            // differently cased section name.
            Settings.SetOption(ref conf, "Other", "Size", "3");
            Assert.Equal("3", Settings.GetOption(conf, "other", "Size", "x"));

            File.Delete(settingsFile);
            // A missing file with no defaults throws a plain Exception.
            Assert.Throws<Exception>(() => new Settings(settingsFile, (IStandardSettings)null));
            // A file with content is read as it stands, and no defaults are merged in. This
            // content gives an empty configuration.
            File.WriteAllText(settingsFile, "<Option><Paths Desktop=\"/x\" /></Option>");
            using (Settings settings = new Settings(settingsFile, new Defaults())) Assert.Equal(0, settings.ReadConfiguration().Count);
        }
    }
}
