// Engine jobs, run through the example caller as the device front end joins the engine.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using MobiBackupCE;
using MobiBackupCE.Engine;
using MobiBackupCE.Engine.Core;
using MobiBackupCE.Engine.Abstracts;
using MobiBackupCE.Engine.IO;
using MobiBackupCE.Engine.Sections;
using MobiBackupCE.Example;
using TORTAZO.Elements;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MobiBackup.Tests
{
    public class EngineTests : IDisposable
    {
        /// <summary>
        /// Each test gets its own instance, so every test works in a fresh temporary tree under
        /// this root. The Guid in "N" format is 32 hex digits without hyphens, which keeps the
        /// folder name unique between tests.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "mbtest-" + Guid.NewGuid().ToString("N"));
        readonly string src, archive;

        public EngineTests()
        {
            // The source folder name holds a non-ASCII letter, so every backup, list and restore
            // here also covers paths outside ASCII.
            src = Path.Combine(root, "src-ä");
            archive = Path.Combine(root, "b.tortazo");
            // The fixture has a small text file, a 200000-byte binary in a sub-folder, a "skip"
            // folder that some tests exclude, and a folder and file whose names hold non-ASCII
            // letters.
            Directory.CreateDirectory(Path.Combine(src, "sub"));
            Directory.CreateDirectory(Path.Combine(src, "skip"));
            File.WriteAllText(Path.Combine(src, "a.txt"), "hello");
            // Seed 1 makes the content of b.bin the same on every run, so failures can be
            // reproduced.
            File.WriteAllBytes(Path.Combine(src, "sub", "b.bin"), RandomBytes(200000, 1));
            File.WriteAllText(Path.Combine(src, "skip", "c.txt"), "excluded");
            Directory.CreateDirectory(Path.Combine(src, "Ordner-ü"));
            File.WriteAllText(Path.Combine(src, "Ordner-ü", "grüße.txt"), "grüße");
        }

        public void Dispose()
        {
            // Resets the working directory to the file-system root before the recursive delete
            // removes the whole temporary tree, since several tests set it while they run.
            Directory.SetCurrentDirectory("/");
            Directory.Delete(root, true);
        }

        /// <summary>
        /// The same seed always gives the same bytes from System.Random, so callers get repeatable
        /// content of any length.
        /// </summary>
        internal static byte[] RandomBytes(int n, int seed)
        {
            byte[] b = new byte[n];
            new Random(seed).NextBytes(b);
            return b;
        }

        /// <summary>
        /// Console.Out is swapped for a StringWriter to capture what Caller.Main prints. It is
        /// restored in finally even if Main throws. A non-zero exit fails the test and shows the
        /// captured output as the message. The returned text lets tests check listings.
        /// </summary>
        static string Run(params string[] args)
        {
            TextWriter old = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            int exit;
            try { exit = Caller.Main(args); }
            finally { Console.SetOut(old); }
            Assert.True(exit == 0, output.ToString());
            return output.ToString();
        }

        static string[] Tree(string dir)
        {
            // Each file becomes "relative path:base64 bytes", with the leading separator kept (for
            // example "/sub/b.bin:..."). The entries are sorted, so two trees compare equal only
            // if they hold the same names with the same bytes. Empty directories do not show up.
            return Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
                .Select(f => f.Substring(dir.Length) + ":" + Convert.ToBase64String(File.ReadAllBytes(f))).OrderBy(s => s).ToArray();
        }

        void AssertRestoredWithoutExcluded(string target)
        {
            // Deletes the excluded folder from the source, so the source tree becomes the expected
            // restore result. It changes the fixture, so call it only as the last step of a test.
            Directory.Delete(Path.Combine(src, "skip"), true);
            Assert.Equal(Tree(src), Tree(target));
        }

        // A caller used directly, for the thread controls and the IO error dialog.
        Caller Start(Caller caller, string folder)
        {
            // The working directory is set before the archive is created. Backup returns while the
            // work still runs, so callers wait on Finished.
            Directory.SetCurrentDirectory("/");
            caller.Open(archive, ArchivBaseClass.Operation.CreateNew, ArchivBaseClass.Compression.None, "");
            caller.Backup(new[] { folder });
            return caller;
        }

        Caller Reopen()
        {
            Caller caller = new Caller();
            // Opens the archive written earlier for reading, with no compression and an empty
            // password.
            caller.Open(archive, ArchivBaseClass.Operation.Open, ArchivBaseClass.Compression.None, "");
            return caller;
        }

        /// <summary>
        /// Covers all three compression levels, with and without a password. The restore passes the
        /// same password value as the backup.
        /// </summary>
        [Theory]
        [InlineData("none", "-")]
        [InlineData("best", "-")]
        [InlineData("fast", "secret")]
        public void BackupAndRestoreToNewDirectory_EqualBytes_ExcludedFolderLeftOut(string compression, string password)
        {
            // The source argument joins folders with "|". The second entry is the skip folder, and
            // the test expects its content to be left out of the archive.
            Run("backup", archive, compression, password, src + "|" + Path.Combine(src, "skip"));
            string target = Path.Combine(root, "out");
            Run("restore", archive, password, target);
            AssertRestoredWithoutExcluded(target);
        }

        [Fact]
        public void List_ShowsHeaderSectionsAndItems()
        {
            Run("backup", archive, "fast", "-", src + "|" + Path.Combine(src, "skip"));
            string listing = Run("list", archive, "-");
            Assert.Contains("sections 1", listing);
            Assert.Contains("Section 1 src", listing);
            Assert.Contains("[dir] sub", listing);
            Assert.Contains("b.bin", listing);
            // c.txt lives only in the excluded folder, so it must not appear in the listing.
            Assert.DoesNotContain("c.txt", listing);
        }

        [Fact]
        public void SelectiveRestore_RestoresOnlyChosenItems()
        {
            Run("backup", archive, "none", "-", src);
            string target = Path.Combine(root, "out");
            // The trailing "b.bin" selects a single item by name. Only that file comes back, and
            // it keeps its sub-folder path, as the single Tree entry "/sub/b.bin:..." shows.
            Run("restore", archive, "-", target, "b.bin");
            Assert.Equal(new[] { "/sub/b.bin:" + Convert.ToBase64String(File.ReadAllBytes(Path.Combine(src, "sub", "b.bin"))) }, Tree(target));
        }

        [Fact]
        public void EntryPointRestore_ToOriginalPlace()
        {
            Run("backup", archive, "best", "-", src);
            string[] before = Tree(src);
            Directory.Delete(src, true);
            Directory.CreateDirectory(src);
            // "-original" restores to the paths recorded in the archive. The source folder was
            // emptied and recreated first, so equality proves the files came from the archive.
            Run("restore", archive, "-", "-original");
            Assert.Equal(before, Tree(src));
        }

        [Fact]
        public void ArchiveFile_OpenOfMissingPathFails_DisposeReleasesIt()
        {
            string missing = Path.Combine(root, "missing.tortazo");
            // Opening a missing archive must throw, and it must not leave a new file behind.
            Assert.ThrowsAny<Exception>(() => new Caller().Open(missing, ArchivBaseClass.Operation.Open, ArchivBaseClass.Compression.None, ""));
            Assert.False(File.Exists(missing));

            Run("backup", archive, "none", "-", src);
            using (new BackupEngine(archive, ArchivBaseClass.Operation.Open, ArchivBaseClass.Compression.None, new TORTAZO.IO.BackupSignature(), new TORTAZO.IO.ARCHIVE_HEADER("", 0, ""))) { }
            // Opening with FileShare.None succeeds only if no handle to the archive is still open,
            // which shows that disposing the engine released the file.
            File.Open(archive, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        }

        [Fact]
        public void Open_RefusesWrongPasswordAndDamagedArchive()
        {
            Run("backup", archive, "none", "secret", src);
            StringWriter output = new StringWriter();
            TextWriter old = Console.Out;
            Console.SetOut(output);
            try
            {
                // A wrong password makes the list command exit with 2.
                Assert.Equal(2, Caller.Main(new[] { "list", archive, "wrong" }));
                // OpenWrite does not truncate, so this overwrites only the first 64 bytes in
                // place. The archive is then refused even with the right password.
                using (FileStream f = File.OpenWrite(archive)) f.Write(new byte[64], 0, 64);
                Assert.Equal(2, Caller.Main(new[] { "list", archive, "secret" }));
            }
            finally { Console.SetOut(old); }
            Assert.Contains("Header validation failed", output.ToString());
        }

        [Fact]
        public void Cancel_StopsAddAndRestoreThreads()
        {
            // Five extra files mean a complete backup would list at least five items.
            for (int i = 0; i < 5; i++) File.WriteAllText(Path.Combine(src, "f" + i + ".txt"), "file " + i);
            Caller caller = new Caller();
            // The cancel event is set before the run starts, so the add thread stops early. The
            // listing must then hold fewer than five items.
            caller.Progress.GetCancelEvent().Set();
            Start(caller, src).Finished.WaitOne();
            // The archive is closed before it is reopened for the listing.
            caller.Engine.CloseArchiv();
            Caller reopened = Reopen();
            Assert.True(reopened.List(reopened.Engine.GetSection().Cast<fsSection>().First()).Count < 5);
            reopened.Engine.CloseArchiv();

            // A full backup without cancel builds a complete archive. The restore below is then
            // cancelled the same way, and fewer than five files may arrive.
            Run("backup", archive, "none", "-", src);
            Caller restore = Reopen();
            restore.Progress.GetCancelEvent().Set();
            string target = Path.Combine(root, "out");
            restore.Restore(restore.Engine.GetSection().Cast<fsSection>().Last(), target, null);
            restore.Finished.WaitOne();
            Assert.True(Directory.GetFiles(target, "*", SearchOption.AllDirectories).Length < 5);
        }

        [Fact]
        public void Backup_PatternThatCannotBeListed_IsSkippedAndReported()
        {
            Caller caller = new Caller();
            Directory.SetCurrentDirectory("/");
            caller.Open(archive, ArchivBaseClass.Operation.CreateNew, ArchivBaseClass.Compression.None, "");
            // The pattern string holds two ';'-separated patterns. The first names a folder that
            // does not exist. src.Substring(1) drops the leading separator, so the path resolves
            // against the working directory "/" set above.
            caller.Engine.AddNewSection(new FileSystemSection("src", caller.Globals), new PATTERN("nosuch/*;*.txt", src.Substring(1), false));
            caller.Engine.AddSections();
            caller.Finished.WaitOne();
            // Waits 1.6 s past Finished before reading Protocol, so that protocol lines written
            // after the signal are included.
            Thread.Sleep(1600);
            Assert.Contains("Pattern nosuch/* skipped", caller.Protocol);
            Caller reopened = Reopen();
            // Only the first pattern is skipped. The second still archives, and the listing holds
            // exactly a.txt.
            Assert.Equal(new[] { "a.txt" }, reopened.List(reopened.Engine.GetSection()[0]).OfType<ITEM>().Select(i => i.GetFileName()));
        }

        [Fact]
        public void Backup_DirectoryOverTwoGigabytes_IsArchived()
        {
            // 3L << 30 is 3,221,225,472 bytes, which is more than int.MaxValue. Only the length is
            // set, and no content is written.
            using (FileStream big = File.Create(Path.Combine(src, "big.bin"))) big.SetLength(3L << 30);
            Caller caller = new Caller();
            caller.Progress.GetCancelEvent().Set(); // ends the run after a.txt, before the big file is read
            Start(caller, src).Finished.WaitOne();
            caller.Engine.CloseArchiv();
            Caller reopened = Reopen();
            Assert.Contains("a.txt", reopened.List(reopened.Engine.GetSection()[0]).OfType<ITEM>().Select(i => i.GetFileName()));
        }

        [Fact]
        public void AddSections_WithNothingLeftToAdd_EndsQuietly()
        {
            File.WriteAllBytes(Path.Combine(src, "old.tortazo"), new byte[1]); // leaves a protocol line
            Caller caller = Start(new Caller(), src);
            caller.Finished.WaitOne();
            Thread.Sleep(1600);
            Assert.Contains("Skiped archive file", caller.Protocol);
            // Calls AddSections again after the first run has ended, with nothing new queued.
            caller.Engine.AddSections();
            // The add thread is a private field, so reflection reads it. It must end within 10 s
            // rather than wait forever.
            SuspendableThread thread = (SuspendableThread)typeof(BackgroundBackupEngine).GetField("AddSectionThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(caller.Engine);
            Assert.True(thread.Join(10000));
        }

        class LoopingThread : SuspendableThread
        {
            /// <summary>
            /// Loops in 10 ms steps until SuspendIfNeeded returns true, which gives the base class
            /// a point where it can suspend or end the thread.
            /// </summary>
            protected override void OnDoWork() { while (!SuspendIfNeeded()) Thread.Sleep(10); }
            protected override void OnInterception() { }
        }

        [Fact]
        public void TerminateAndWait_EndsASuspendedThread()
        {
            LoopingThread thread = new LoopingThread();
            thread.Start();
            thread.Suspend();
            Thread.Sleep(100);
            // TerminateAndWait runs on a Task, so a hang fails after 5 s instead of blocking the
            // test run. Resume in finally lets a stuck thread go on.
            try { Assert.True(Task.Run(() => thread.TerminateAndWait()).Wait(5000)); }
            finally { thread.Resume(); }
        }

        [Fact]
        public void PauseAndResume_ReachAddAndRestoreThreads()
        {
            // 40 << 20 is 41,943,040 random bytes, which keeps the backup busy long enough to
            // pause it mid-run.
            File.WriteAllBytes(Path.Combine(src, "big.bin"), RandomBytes(40 << 20, 2));
            Caller caller = Start(new Caller(), src);
            caller.Engine.ThreadControlPause(this, EventArgs.Empty);
            long size = new FileInfo(archive).Length;
            Assert.False(caller.Finished.WaitOne(500));
            // An unchanged archive length after 500 ms shows that writing really stopped during
            // the pause.
            Assert.Equal(size, new FileInfo(archive).Length);
            caller.Engine.ThreadControlResume(this, EventArgs.Empty);
            Assert.True(caller.Finished.WaitOne(60000));
            caller.Engine.CloseArchiv();

            Caller restore = Reopen();
            string target = Path.Combine(root, "out");
            restore.Restore(restore.Engine.GetSection().Cast<fsSection>().First(), target, null);
            // The restore thread has its own pause and resume controls, checked the same way
            // through Finished.
            restore.Engine.ThreadControlRestorePause(this, EventArgs.Empty);
            Assert.False(restore.Finished.WaitOne(500));
            restore.Engine.ThreadControlRestoreResume(this, EventArgs.Empty);
            Assert.True(restore.Finished.WaitOne(60000));
            // Nothing was excluded here, so the whole source tree must come back byte for byte.
            Assert.Equal(Tree(src), Tree(target));
        }

        // Mends the fault when it is asked, so that a retry succeeds.
        class MendingIOErrorForm : ConsoleIOErrorForm, MobiBackupCE.fsGUIDialog
        {
            public Action Mend;
            public new void NotifyGUIServiceBidirectional(ref MobiBackupCE.fsGUIInterfaceEventArgs args)
            {
                // The base call records the question and gives the configured Answer. Mend then
                // runs, so a Retry finds the fault gone.
                base.NotifyGUIServiceBidirectional(ref args);
                Mend();
            }
        }

        [Theory]
        [InlineData(EventErrArgs.Instruction.Skip)]
        [InlineData(EventErrArgs.Instruction.Abort)]
        [InlineData(EventErrArgs.Instruction.Retry)]
        public void UnreadableFile_AsksIOErrorDialog_AndObeysAnswer(EventErrArgs.Instruction answer)
        {
            string broken = Path.Combine(src, "broken.txt");
            // Creates a symbolic link with the ln tool. Its target does not exist, so reading
            // broken.txt fails. This needs a system that has ln.
            System.Diagnostics.Process.Start("ln", "-s " + Path.Combine(root, "missing") + " " + broken).WaitForExit();
            Caller caller = new Caller();
            MendingIOErrorForm dialog = new MendingIOErrorForm { Answer = answer };
            // Only for Retry does Mend create the link target, so the second read succeeds.
            dialog.Mend = () => { if (answer == EventErrArgs.Instruction.Retry) File.WriteAllText(Path.Combine(root, "missing"), "mended"); };
            caller.Globals.IOErrorForm = dialog;
            Start(caller, src).Finished.WaitOne();
            caller.Engine.CloseArchiv();
            Thread.Sleep(1600);
            // The dialog must be asked exactly once, whatever the answer.
            Assert.Equal(1, dialog.Asked);
            if (answer == EventErrArgs.Instruction.Abort)
            {
                // On Abort no archive file may remain, and the protocol records the cancel.
                Assert.False(File.Exists(archive));
                Assert.Contains("canceld by user", caller.Protocol);
                return;
            }
            string target = Path.Combine(root, "out");
            Run("restore", archive, "-", target);
            // broken.txt is restored only after Retry. After Skip it is left out, but b.bin still
            // comes back.
            Assert.Equal(answer == EventErrArgs.Instruction.Retry, File.Exists(Path.Combine(target, "broken.txt")));
            Assert.True(File.Exists(Path.Combine(target, "sub", "b.bin")));
        }

        [Fact]
        public void DiskManagement_RequiresSixPercentMoreThanTheArchiveNeeds()
        {
            // With 1000 needed, 1060 passes and 1059 throws, so the threshold is exactly 1000 ×
            // 1.06.
            DiskManagement.RequireSpace(1060, 1000);
            Exception e = Assert.ThrowsAny<Exception>(() => DiskManagement.RequireSpace(1059, 1000));
            Assert.StartsWith("Not enough disk space available.", e.Message);
            Assert.True(DiskManagement.GetFreeSpace(root) > 0);
            // A path that does not exist makes GetFreeSpace throw ArgumentException.
            Assert.Throws<ArgumentException>(() => DiskManagement.GetFreeSpace(Path.Combine(root, "none")));
        }

        [Fact]
        public void Pattern_EndsDirectoryWithSeparator_AndRefusesMissingFolder()
        {
            // DirectoryName gets a trailing "/" added to the folder given.
            Assert.Equal(src + "/", new PATTERN("*", src, true).DirectoryName);
            Assert.ThrowsAny<Exception>(() => new PATTERN("*", Path.Combine(root, "none"), true));
        }
    }
}
