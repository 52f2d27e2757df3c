// Example caller of the engine: it plays the part of the device front end, which is not in this project.
// Console dialogs stand for its progress and IO error forms; a hidden message loop serves the engine's Control.Invoke.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using MobiBackupCE.Engine;
using MobiBackupCE.Engine.Core;
using MobiBackupCE.Engine.IO;
using MobiBackupCE.Engine.Sections;
using TORTAZO.Elements;
using TORTAZO.Win.Engine;

namespace MobiBackupCE.Example
{
    public class ConsoleProgressForm : ProgressFormWrapper, fsGUIDialog
    {
        /// <summary>
        /// Only notifications whose object is an ITEM print anything, and they print that item's
        /// file name. Any other notification is ignored.
        /// </summary>
        public new void NotifyGUIService(fsGUIInterfaceEventArgs args)
        {
            EventArgsNotify n = args as EventArgsNotify;
            if (n != null && n.NotifyObject is ITEM)
                Console.WriteLine("  " + ((ITEM)n.NotifyObject).GetFileName());
        }
    }

    /// <summary>
    /// Listing fsGUIDialog again makes the class re-implement that interface. Calls made through
    /// the interface to a method with the same signature then reach the `new` method below instead
    /// of the base wrapper's.
    /// </summary>
    public class ConsoleIOErrorForm : IOErrorFormWrapper, fsGUIDialog
    {
        /// <summary>
        /// Every IO error gets this same answer. It starts as Skip, and Main replaces it when
        /// --on-error is given.
        /// </summary>
        public EventErrArgs.Instruction Answer = EventErrArgs.Instruction.Skip;
        public int Asked;
        public new void NotifyGUIServiceBidirectional(ref fsGUIInterfaceEventArgs args)
        {
            if (args is EventErrArgs)
            {
                EventErrArgs e = (EventErrArgs)args;
                // Counts the IO errors asked about during the run.
                Asked++;
                Console.WriteLine("IO error: " + e.Exception.Message + " -> " + Answer);
                // The answer goes back through the ref argument, which is how the engine reads the
                // choice.
                e.Instr = Answer;
            }
            else if (args is UpdateEventErrArgs)
                ((UpdateEventErrArgs)args).Instruction = UpdateEventErrArgs.Instructions.Overwrite;
        }
    }

    public class Caller
    {
        public GlobalFormWrapper Globals = new GlobalFormWrapper();
        public ConsoleProgressForm Progress = new ConsoleProgressForm();
        public ConsoleIOErrorForm IOError = new ConsoleIOErrorForm();
        public BackgroundBackupEngine Engine;
        /// <summary>
        /// Set by OnFinishAddSections after a backup or by FinishRestoreCall after a restore.
        /// Control blocks on it, and Restore resets it before each restore starts.
        /// </summary>
        public ManualResetEvent Finished = new ManualResetEvent(false);
        public string Protocol = string.Empty;
        /// <summary>
        /// Shared by all Caller instances, so the message loop thread is started only once per
        /// process.
        /// </summary>
        static Control _Loop;

        public Caller()
        {
            Globals.ProgressForm = Progress;
            Globals.IOErrorForm = IOError;
        }

        // The threads call Invoke on the engine control: its handle lives on a message loop thread.
        static Control MessageLoop()
        {
            if (_Loop != null) return _Loop;
            ManualResetEvent ready = new ManualResetEvent(false);
            // The Control is created on the new thread, so its handle belongs to that thread.
            // Application.Run then pumps the messages that Invoke calls to it depend on.
            Thread ui = new Thread(delegate() { _Loop = new Control(); _Loop.CreateControl(); ready.Set(); Application.Run(); });
            // A background thread does not keep the process alive after Main returns.
            ui.IsBackground = true;
            ui.Start();
            // Waits until the handle exists; calling Invoke before then would fail.
            ready.WaitOne();
            return _Loop;
        }

        public void Open(string archive, ArchivBaseClass.Operation operation, ArchivBaseClass.Compression compression, string password)
        {
            Engine = new BackgroundBackupEngine(archive, operation, compression, "Example", OnGetSectionInstance, Globals, password);
            // Invoke runs the delegate on the loop thread and waits for it. The engine's own
            // handle is therefore created there, and its threads can marshal through it.
            MessageLoop().Invoke((MethodInvoker)delegate { Engine.CreateControl(); });
            // Each protocol event appends the whole current ExceptionList. The list is read under
            // its SyncRoot lock because the engine's threads use it too.
            Engine.OnProtcol += delegate(EventArgs e) { lock (Engine.ExceptionList.SyncRoot) foreach (object o in Engine.ExceptionList) Protocol += o + "\n"; };
            Engine.OnFinishAddSections += delegate(object s, EventArgs e) { Finished.Set(); };
        }

        void OnGetSectionInstance(ref SectionInstanceArgs e)
        {
            // SectionId 2 gets a FileSystemPIMSection; every other id gets a FileSystemSection.
            e.Section = e.SectionId == 2 ? new FileSystemPIMSection("", Globals) : new FileSystemSection("", Globals);
        }

        // folder[|exclusion|...]: a section per folder, recursive, all files.
        public void Backup(string[] folders)
        {
            foreach (string folder in folders)
            {
                // Main has already made every part absolute. For example,
                // "/data/docs|/data/docs/tmp" gives folder "/data/docs" and exclusion
                // "/data/docs/tmp".
                string[] parts = folder.Split('|');
                // Device paths start at the root, without its separator (see PATTERN).
                PATTERN filter = new PATTERN("*", Path.GetFullPath(parts[0]).Substring(1), true);
                filter.Exclusions = new List<string>();
                for (int i = 1; i < parts.Length; i++) filter.Exclusions.Add(parts[i].Substring(1));
                // The section name is the last path component. TrimEnd keeps a trailing separator
                // from producing an empty name: "/data/docs/" gives "docs".
                Engine.AddNewSection(new FileSystemSection(Path.GetFileName(Path.GetFullPath(parts[0]).TrimEnd('/', '\\')), Globals), filter);
            }
            // Sections are only queued until this call. Completion is signalled through
            // OnFinishAddSections, which sets Finished.
            Engine.AddSections();
        }

        public ArrayList List(fsSection section)
        {
            ArrayList items = new ArrayList();
            // Each root entry is added before the files that SelectAllFilesFromDirectory returns
            // for it. Main's name matching sees directories and files in this order.
            foreach (object o in section.ReadIO.SelectRoot(section))
            {
                items.Add(o);
                if (o is DIRECTORY) items.AddRange(section.ReadIO.SelectAllFilesFromDirectory((DIRECTORY)o));
            }
            return items;
        }

        // target == null: back to the original place.
        public RestoreParameter Restore(fsSection section, string target, IEnumerable selected)
        {
            DESTINATION dest = new DESTINATION(target == null ? DESTINATION.Target.Original : DESTINATION.Target.NewDirectoryBase);
            dest.NewDestination = target;
            // With a new target, the directory is created before the engine writes into it.
            if (target != null) Directory.CreateDirectory(target);
            RestoreParameter param = new RestoreParameter(section, dest);
            param.GlobalRessources = Globals;
            param.UserReport = Globals.UserReport;
            param.FinishRestoreCall = delegate(object s, EventArgs e) { Finished.Set(); };
            // Without a selection, one RestoreItem for the whole section is queued. With a
            // selection, each chosen object is queued on its own.
            if (selected == null)
                Engine.RestoreItem(new RestoreItem(section, dest), param);
            else
                foreach (object o in selected) Engine.RestoreItem(o, param);
            // Finished is still set from the backup or from the previous section's restore. It is
            // reset here, before the run starts, so Control waits for this run.
            Finished.Reset();
            Engine.RestoreItems(param, selected == null ? BackgroundBackupEngine.RestoreType.EntryPointRestore : BackgroundBackupEngine.RestoreType.SelectiveRestore);
            return param;
        }

        static ArchivBaseClass.Compression ParseCompression(string s)
        {
            // Parsing ignores case, so "fast" matches. An unknown name throws, and because this
            // runs inside Main's try block, Main prints the error and returns 2.
            return (ArchivBaseClass.Compression)Enum.Parse(typeof(ArchivBaseClass.Compression), s, true);
        }

        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("MobiBackupExample backup <archive> <none|fast|best> <password|-> <folder[|excluded]>...");
                Console.WriteLine("MobiBackupExample list <archive> <password|->");
                Console.WriteLine("MobiBackupExample restore <archive> <password|-> <target|-original> [name in archive]...");
                Console.WriteLine("options: --on-error retry|skip|abort, --pause <ms>, --cancel");
                return 1;
            }
            List<string> rest = new List<string>(args);
            Caller caller = new Caller();
            // TakeOption removes each option with its value, so the positional arguments end up at
            // fixed indexes from rest[0] on.
            string pauseOption = TakeOption(rest, "--pause");
            int pause = pauseOption == null ? 0 : int.Parse(pauseOption);
            bool cancel = rest.Remove("--cancel");
            string answer = TakeOption(rest, "--on-error");
            if (answer != null) caller.IOError.Answer = (EventErrArgs.Instruction)Enum.Parse(typeof(EventErrArgs.Instruction), answer, true);
            string command = rest[0];
            // Makes each '|' part absolute. With current directory /home/u, "docs|docs/tmp"
            // becomes "/home/u/docs|/home/u/docs/tmp".
            Converter<string, string> full = delegate(string a) { return string.Join("|", Array.ConvertAll(a.Split('|'), Path.GetFullPath)); };
            // The archive, the backup folders (index 4 on) and the restore target are made
            // absolute here. This must happen before the current directory is changed below, or
            // relative paths would resolve against the root.
            rest[1] = full(rest[1]);
            for (int i = 4; command == "backup" && i < rest.Count; i++) rest[i] = full(rest[i]);
            if (command == "restore" && rest[3] != "-original") rest[3] = full(rest[3]);
            // The device has no current directory: its paths start at the root.
            Directory.SetCurrentDirectory(Path.GetPathRoot(rest[1]));
            string archive = rest[1];
            // For backup, rest[2] holds the compression, so the password is rest[3]; for list and
            // restore it is rest[2]. "-" stands for no password.
            string password = (command == "backup" ? rest[3] : rest[2]);
            if (password == "-") password = string.Empty;
            try
            {
                if (command == "backup")
                {
                    caller.Open(archive, ArchivBaseClass.Operation.CreateNew, ParseCompression(rest[2]), password);
                    caller.Backup(rest.GetRange(4, rest.Count - 4).ToArray());
                    // Passes the backup pause and resume handlers, then blocks until Finished is
                    // set.
                    caller.Control(pause, cancel, caller.Engine.ThreadControlPause, caller.Engine.ThreadControlResume);
                    Console.WriteLine("Backup finished: " + archive + " (" + new FileInfo(archive).Length + " bytes)");
                }
                else
                {
                    TORTAZO.IO.ARCHIVE_HEADER header = SDK.GetHeaderFromTORTAZO(archive);
                    // The device name is trimmed of trailing '\0' padding before it is printed.
                    Console.WriteLine("Header: device " + header.Device.DeviceName.TrimEnd('\0') + ", sections " + header.Checksum.CountSections + ", created " + header.TimeStamp.Created);
                    caller.Open(archive, ArchivBaseClass.Operation.Open, ArchivBaseClass.Compression.None, password);
                    Console.WriteLine("First section at " + caller.Engine.GetFirstSectionAddr());
                    foreach (fsSection section in caller.Engine.GetSection())
                    {
                        Console.WriteLine("Section " + section.GetIdentification() + " " + section.SectionName + " from " + section.SearchPattern.DirectoryName);
                        ArrayList items = caller.List(section);
                        ArrayList selected = new ArrayList();
                        foreach (object o in items)
                        {
                            string name = o is DIRECTORY ? ((DIRECTORY)o).DirectoryName : ((ITEM)o).GetFileName();
                            if (command == "list") Console.WriteLine((o is DIRECTORY ? "  [dir] " : "  ") + name);
                            // Names must match exactly and are checked in every section. A section
                            // with no matches still gets an empty, non-null selection, so it does
                            // not fall back to a whole-section restore.
                            if (rest.Count > 4 && rest.GetRange(4, rest.Count - 4).Contains(name)) selected.Add(o);
                        }
                        // The list command stops after printing; only restore goes on.
                        if (command != "restore") continue;
                        // Sections are restored one after another: Control waits for each before
                        // the next is listed.
                        caller.Restore(section, rest[3] == "-original" ? null : rest[3], rest.Count > 4 ? selected : null);
                        caller.Control(pause, cancel, caller.Engine.ThreadControlRestorePause, caller.Engine.ThreadControlRestoreResume);
                        Console.WriteLine("Restored section " + section.SectionName);
                    }
                    caller.Engine.CloseArchiv();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: " + e.Message);
                return 2;
            }
            // Protocol is read only after this fixed 1600 ms wait, so OnProtcol events raised
            // during that time are included.
            Thread.Sleep(1600);
            if (caller.Protocol.Length > 0) Console.WriteLine("Protocol:\n" + caller.Protocol);
            return 0;
        }

        // Pause, resume or cancel the running thread, then wait for its end.
        public void Control(int pause, bool cancel, EventHandler onPause, EventHandler onResume)
        {
            // Cancelling only sets the progress form's cancel event; the wait on Finished below
            // still follows.
            if (cancel) Progress.GetCancelEvent().Set();
            if (pause > 0)
            {
                // Pause and resume run on the calling thread, separated by a Sleep of the given
                // milliseconds.
                onPause(this, EventArgs.Empty);
                Console.WriteLine("Paused for " + pause + " ms");
                Thread.Sleep(pause);
                onResume(this, EventArgs.Empty);
            }
            // Waits with no timeout.
            Finished.WaitOne();
        }

        static string TakeOption(List<string> args, string name)
        {
            int i = args.IndexOf(name);
            // If the name is absent, or is the last argument with no value after it, null is
            // returned and the list is left unchanged.
            if (i < 0 || i + 1 >= args.Count) return null;
            string value = args[i + 1];
            // For ["backup","a","--pause","500"], this returns "500" and leaves ["backup","a"].
            args.RemoveRange(i, 2);
            return value;
        }
    }
}
