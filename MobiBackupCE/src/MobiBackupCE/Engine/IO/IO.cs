using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Threading;
using MobiBackupCE.Engine.Sections;
using MobiBackupCE.Engine.IO;
using MobiBackupCE.Engine.Abstracts;
using MobiBackupCE.Engine.Threads;
using MobiBackupCE.Engine.Core;
using MobiBackupCE.Engine.Globals;
using TORTAZO.IO;
using TORTAZO.Elements;

namespace MobiBackupCE.Engine.IO
{
    /// <summary>
    /// Holds the marker strings used in archive files; only Recover_CollOfSections is public and is
    /// read by ARCHIVE_HEADER.WriteToStream.
    /// </summary>
    public static class Archive
    {
        #region Constants
        static string Recover_DataSectionIndex = "%%RECOV::SECTIONINDEX";
        /// <summary>
        /// WriteToStream appends this text's Encoding.Default bytes right after the DeviceId field.
        /// ReadFromStream stops before these bytes, so after a read the stream sits at the start of
        /// this marker.
        /// </summary>
        public static string Recover_CollOfSections = "%%RECOV::EOH";//some kind of end-of-header indicator
        static string Recover_ItemIndex = "%%RECOV::ITEMINDEX";
        static string Recover_DirIndex = "%%RECOV::DIR";
        #endregion 
    }
}

namespace MobiBackupCE.Engine.Globals
{
    /// <summary>
    /// Paths is compared with fsSection.GetIdentification() by AddSectionThread and
    /// EntryPointRestoreThread. A match triggers the path-specific finish notifications and, on
    /// restore, the NewDirectoryBase destination and the preload afterwards.
    /// </summary>
    public static class fsSectionIds
    {
        // Ids returned by fsSection.GetIdentification(): FileSystemSection 1, FileSystemPIMSection 2.
        public const int Paths = 3;
    }
}

#region ProgressFormWrapper
namespace MobiBackupCE
{
    #region ProgessFormWrapper
    /// <summary>
    /// Base for progress dialogs that take updates from worker threads. StartGUIService hands a
    /// parameter to a new thread. NotifyGUIService pushes event args onto a shared Queue.
    /// GetCancelEvent exposes one AutoResetEvent that sections can wait on. Bidirectional
    /// notification is not supported and always throws.
    /// </summary>
    public abstract class ProgressFormWrapper : fsGUIDialog
    {
        object _fromCaller;
        public object fromCaller
        {
            get { return _fromCaller; }
            set { _fromCaller = value; }
        }
        EventHandler _CallBack;
        public EventHandler CallBack
        {
            get { return _CallBack; }
            set { _CallBack = value; }
        }
        EventHandler _EndStreamCallBack;
        public EventHandler EndStreamingCallBack
        {
            get { return _EndStreamCallBack; }
            set { _EndStreamCallBack = value;}
        }
        #region Threading gubbins
        /// <summary>
        /// Starts unsignaled. Because it is an AutoResetEvent, one successful WaitOne consumes a
        /// Set, so only one waiter sees each cancel signal.
        /// </summary>
        AutoResetEvent _Cancel = new AutoResetEvent(false);
        /// <summary>
        /// Must be assigned before NotifyGUIService is called. Whoever drains it has to lock
        /// Queue.SyncRoot too, because producers only lock that object.
        /// </summary>
        Queue _Queue;
        public Queue Queue
        {
            get { return _Queue; }
            set { _Queue = value; }
        }
        Thread SyncCaller;
        object _SyncParam;
        public void StartThread()
        {
            object param;
            // Locks on the parameter object itself. A null parameter makes lock throw
            // ArgumentNullException on the worker thread, so StartGUIService needs a non-null
            // argument.
            lock (_SyncParam)
            {
                param = _SyncParam;
            }
            // The cast throws InvalidCastException unless the parameter passed to StartGUIService
            // is a NotifyerSpecialObject.
            NotifyerSpecialObject specialObject = (NotifyerSpecialObject)param;
        }
        public void StartGUIService(object param)
        {
            // Stored before the thread is created, so StartThread always reads the value from this
            // call.
            _SyncParam = param;
            SyncCaller = new Thread(new ThreadStart(StartThread));
            // Runs at AboveNormal priority so dialog updates can get ahead of the backup workers.
            SyncCaller.Priority = ThreadPriority.AboveNormal;
            SyncCaller.Start();
        }
        /// <summary>
        /// Enqueues without blocking on the GUI. The consumer decides when to show the update.
        /// </summary>
        public void NotifyGUIService(fsGUIInterfaceEventArgs args)
        {
            try
            {
                lock (Queue.SyncRoot)
                {
                    Queue.Enqueue(args);
                }
            }
            catch { }
        }
        public void CloseGUIService()
        {
        }
        #endregion

        #region GUI API for SectionClasses
        /// <summary>
        /// Returns the same instance on every call, so all callers share one cancel signal.
        /// </summary>
        public AutoResetEvent GetCancelEvent()
        {
            return _Cancel;
        }
        #endregion

        /// <summary>
        /// Any caller that needs a reply must use a dialog type that overrides this behaviour; here
        /// the call always throws.
        /// </summary>
        public void NotifyGUIServiceBidirectional(ref fsGUIInterfaceEventArgs args)
        {
            throw new Exception("No build-in bidrectional support.");
        }
    }
    #endregion

    #region IOErrorForm Wrapper
    /// <summary>
    /// Error and overwrite dialog base that works only through NotifyGUIServiceBidirectional. The
    /// one-way notifier and the cancel event both throw, and start and close do nothing.
    /// </summary>
    public abstract class IOErrorFormWrapper : fsGUIDialog
    {
        UpdateEventErrArgs.Instructions _LastPermanentInstructionIOUpdateError = UpdateEventErrArgs.Instructions.None;
        Object _Form;

        public void StartGUIService(object param)
        {
        }

        public void NotifyGUIService(fsGUIInterfaceEventArgs args)
        {
            throw new Exception("No built-in asynchron notifier supported.");
        }

        public void CloseGUIService()
        {
        }

        public AutoResetEvent GetCancelEvent()
        {
            throw new Exception("This dialog does not support AutoResetEvent Cancel.");
        }
        public void NotifyGUIServiceBidirectional(ref fsGUIInterfaceEventArgs args)
        {
            // Only EventErrArgs instances are handled. Any other fsGUIInterfaceEventArgs subtype
            // passes through unchanged.
            if (args is EventErrArgs)
            {
                EventErrArgs e = (EventErrArgs)args;
            }
        }
    }
    #endregion
}
#endregion
namespace MobiBackupCE.Engine.Abstracts
{
    /// <summary>
    /// Worker-thread base using a template pattern. Start runs the subclass's OnDoWork on a new
    /// foreground thread, and the worker calls SuspendIfNeeded at its own checkpoints. A controller
    /// thread calls Suspend, Resume, Terminate or TerminateAndWait. suspendChangedEvent works both
    /// as the pause request and as the wake-up signal, and the suspended integer, changed through
    /// Interlocked, tells the two apart.
    /// </summary>
    public abstract class SuspendableThread
    {
        /// <summary>
        /// Set by Suspend to request a pause, and set again by Resume or Terminate to release the
        /// paused worker. Only the worker resets it, inside SuspendIfNeeded.
        /// </summary>
        ManualResetEvent suspendChangedEvent = new ManualResetEvent(false);
        /// <summary>
        /// Only ever Set in this class, so once a terminate is requested it stays requested.
        /// </summary>
        ManualResetEvent terminateEvent = new ManualResetEvent(false);
        /// <summary>
        /// 1 while a suspend is pending or in effect, 0 otherwise. Written through
        /// Interlocked.Exchange.
        /// </summary>
        int suspended;
        Thread thread;
        /// <summary>
        /// Cleared by SuspendIfNeeded after a resume. Otherwise it is only changed through the
        /// public property.
        /// </summary>
        bool _InterceptionCalled = false;
        public bool InterceptionCalled
        {
            get { return _InterceptionCalled; }
            set { _InterceptionCalled = value; }
        }
        #region TemplatePattern for the Thread
        abstract protected void OnDoWork();
        abstract protected void OnInterception();
        private void ThreadEntry()
        {
            OnDoWork();
        }
        #endregion
        /// <summary>
        /// Returns true only when the worker was paused and a terminate arrived while it waited. It
        /// returns false when there was no request, or when the pause ended with a plain resume. A
        /// Terminate on a thread that was never suspended leaves the event unset, so it is not
        /// reported here; HasTerminateRequest shows it.
        /// </summary>
        public bool SuspendIfNeeded()
        {
            // called from the worker thread
            if (HasSuspendRequest())
            {
                // Captures the flag before the event is reset. If the event was set while
                // suspended is already 0, it is just cleared and the worker carries on without
                // waiting.
                bool reset = (suspended != 0);
                suspendChangedEvent.Reset();
                if (reset)
                {
                    // Blocks until Resume or Terminate sets the event again.
                    suspendChangedEvent.WaitOne();
                    // Clears the flag. With suspended = 1, the first Exchange returns 1 and writes
                    // 0, the second returns 0, and the loop ends.
                    do
                    {
                    }
                    while (Interlocked.Exchange(ref suspended, 0) != 0);
                    if (HasTerminateRequest())
                    {
                        return true;
                    }
                    // A resumed worker starts with a fresh interception state.
                    _InterceptionCalled = false;
                }
            }
            return false;
        }

        protected bool HasSuspendRequest()
        {
            // Zero-timeout WaitOne only polls the event and never blocks; the false argument is
            // the exitContext flag.
            return suspendChangedEvent.WaitOne(0, false);
        }

        protected bool HasTerminateRequest()
        {
            return terminateEvent.WaitOne(0, false);
        }

        public void Start()
        {
            // Each call creates a new Thread, so calling Start twice runs OnDoWork twice and only
            // the latest thread is kept for Join.
            thread = new Thread(new ThreadStart(ThreadEntry));
            // A foreground thread keeps the process alive until OnDoWork returns.
            thread.IsBackground = false;
            thread.Start();
        }
        public void Join()
        {
        // Does nothing if Start was never called.
        if (thread != null)
        {
         thread.Join();
        }
        }
        public bool Join(int milliseconds)
        {
            if (thread != null)
            {
                return thread.Join(milliseconds);
            }
            // Reports success when no thread was started, so callers do not wait.
            return true;
        }
        public void Terminate()
        {
            // The terminate flag is set before Resume, so a worker woken by Resume already sees
            // HasTerminateRequest as true.
            terminateEvent.Set();
            Resume();
        }
        public void TerminateAndWait()
        {
            // called by main thread to stop the worker thread
            terminateEvent.Set();
            Resume();
            // Needs Start to have been called first, because thread is dereferenced without a null
            // check.
            thread.Join();
        }

        public void Suspend()
        {
            while (1 != Interlocked.Exchange(ref suspended, 1)) ;
            suspendChangedEvent.Set();
        }

        /// <summary>
        /// Only sets the event when a suspend is pending. Resuming a running thread has no effect.
        /// </summary>
        public void Resume()
        {
            if (suspended != 0)
            {
                suspendChangedEvent.Set();
            }
        }

        public bool IsSuspended()
        {
            // Reports false before Start, even if Suspend was already called.
            if (thread == null) return false;
            return (0 != suspended);
        }
    }
}
namespace MobiBackupCE
{
    /// <summary>
    /// Pairs a section object with an integer id.
    /// </summary>
    public class SectionInstanceArgs
    {
        int _SectionId;
        public int SectionId
        {
            get { return _SectionId; }
            set { _SectionId = value; }
        }
        fsSection _Section;
        public fsSection Section
        {
            get { return _Section; }
            set { _Section = value; }
        }
    }
}

//####################################################################
namespace TORTAZO.IO
{
    /// <summary>
    /// Archive totals kept in the header. Validate compares TotalBytes with the file length and
    /// treats a CountSections of 0 as an empty archive.
    /// </summary>
    public class VERIFY
    {
        public long TotalBytes;
        public long CountSections;
        public SIZE ChkSize;
        /// <summary>
        /// ChkSize holds the compressed and uncompressed sizes that ARCHIVE_HEADER reads and
        /// writes.
        /// </summary>
        public VERIFY(SIZE Size)
        {
            ChkSize = Size;
            TotalBytes = 0;
            CountSections = 0;
        }
        /// <summary>
        /// Leaves ChkSize null. BackupSignature.Closeup uses this form because SetVerify copies
        /// only CountSections and TotalBytes.
        /// </summary>
        public VERIFY()
        {
        }
    }
    #region ARCHIVE Timestamp
    /// <summary>
    /// Creation and update times of an archive. Updated stays at default(DateTime), whose Ticks are
    /// 0, until it is assigned; the header stores both as Ticks.
    /// </summary>
    public class TIMESTAMP 
    {
        DateTime _Created;
        DateTime _Updated;
        public TIMESTAMP(DateTime created)
        {
            _Created = created;
        }
        public DateTime Created
        {
            get { return _Created; }
            set { _Created = value; }
        }
        public DateTime Updated
        {
            get { return _Updated; }
            set { _Updated = value; }

        }
    }
    #endregion
    #region Archiv Header
    /// <summary>
    /// Binary header at offset 0. Fields come in this order: version byte, 19-byte device name,
    /// Int32 password length and password bytes, Created ticks, Updated ticks, CountSections,
    /// TotalBytes, Compressed, ChkSize.Compressed, ChkSize.UnCompressed, IndexRef, LastIndexRef,
    /// DeviceId, then the EOH marker on write. With a 19-byte name and an n-byte password, the
    /// fields before the marker take 93 + n bytes.
    /// </summary>
    public class ARCHIVE_HEADER : ABSTRACT_HEADER
    {
        /// <summary>
        /// The same key is passed to AlgorithmicHelp.XOREnDecode when writing and when reading, so
        /// both sides must keep the same value.
        /// </summary>
        private const int HeaderPasswordEncryptionKey = 7;
        string _Password = string.Empty;

        /// <summary>
        /// Validate accepts only version 1.
        /// </summary>
        byte _ver = 1;
        /// <summary>
        /// Both index references stay -1 until set. SetDataSectionIndexEntryPoint is the named
        /// setter for IndexRef.
        /// </summary>
        long _IndexRef = -1;
        long _LastIndexRef = -1;

        /// <summary>
        /// The constructor overwrites the name and id of this default DEVICE instance.
        /// </summary>
        DEVICE _device = new DEVICE("",0);
        VERIFY _Checksum = new VERIFY(new SIZE(0));
        /// <summary>
        /// Created is the construction time. ReadFromStream replaces it with the stored value.
        /// </summary>
        TIMESTAMP _TS = new TIMESTAMP(DateTime.Now);
        public bool Compressed = false;

        /// <summary>
        /// Writes through the Device property into the default DEVICE created in the field
        /// initializer.
        /// </summary>
        public ARCHIVE_HEADER(string DeviceName, int DeviceId, string SecurityCode)
        {
            Device.DeviceName = DeviceName;
            Device.DeviceId = DeviceId;
            _Password = SecurityCode;
        }
        #region Getter / Setter
        public string SecurityCode
        {
            get { return _Password; }
            set { _Password = value; }
        }
        public byte Version
        {
            get { return _ver; }
            set { _ver = value; }
        }
        public long IndexRef
        {
            get { return _IndexRef; }
            set { _IndexRef = value; }
        }
        public long LastIndexRef
        {
            get { return _LastIndexRef; }
            set { _LastIndexRef = value; }
        }
        public DEVICE Device
        {
            get { return _device; }
            set { _device = value; }
        }
        public VERIFY Checksum
        {
            get { return _Checksum; }
            set { _Checksum = value; }
        }
        public TIMESTAMP TimeStamp
        {
            get { return _TS; }
            set { _TS = value; }
        }
        #endregion 
        #region methods
        public void ReadFromStream(BinaryReader reader)
        {
            // If the seek does not land at 0, the method returns and leaves every field at its
            // constructor default.
            if (reader.BaseStream.Seek(0,SeekOrigin.Begin) != 0)
                return;
            byte[] namebuffer = new byte[19];
            byte[] timebuffer = new byte[8];
            _ver = reader.ReadByte();
            // The name is always read as exactly 19 bytes, so the writer's name must also take
            // exactly 19 bytes or every later field shifts.
            reader.Read(namebuffer, 0, 19);
            _device.DeviceName = System.Text.Encoding.Default.GetString(namebuffer, 0, 19);
            
            // A negative stored length makes the array allocation throw. A length larger than the
            // bytes left yields a short read.
            int readlength = reader.ReadInt32();
            byte[] pwbuffer = new byte[readlength];
            // On a short read the password becomes empty, but the stream has still moved past the
            // bytes that were read. The remaining fields are read from that point.
            if (reader.Read(pwbuffer, 0, readlength) == readlength)
            {
                // Decodes in place before the bytes are turned into text.
                AlgorithmicHelp.XOREnDecode(pwbuffer, HeaderPasswordEncryptionKey);
                _Password = System.Text.Encoding.Default.GetString(pwbuffer, 0, readlength);
            }
            else
                _Password = String.Empty;
            reader.Read(timebuffer, 0, 8);
            // Ticks outside DateTime's range make the constructor throw
            // ArgumentOutOfRangeException.
            TimeStamp.Created = new DateTime(BitConverter.ToInt64(timebuffer, 0));
            reader.Read(timebuffer, 0, 8);
            TimeStamp.Updated = new DateTime(BitConverter.ToInt64(timebuffer, 0));
            // The read order from here must stay exactly in step with WriteToStream, field by
            // field.
            this.Checksum.CountSections = reader.ReadInt64();
            this.Checksum.TotalBytes = reader.ReadInt64();
            this.Compressed = reader.ReadBoolean();
            // Needs a non-null ChkSize. The default VERIFY built in the field initializer provides
            // one.
            this.Checksum.ChkSize.Compressed = reader.ReadInt64();
            this.Checksum.ChkSize.UnCompressed = reader.ReadInt64();
            this.IndexRef = reader.ReadInt64();
            this.LastIndexRef = reader.ReadInt64();
            this.Device.DeviceId = reader.ReadInt32();
        }
        public void WriteToStream(BinaryWriter writer)
        {
            // BinaryWriter.Seek returns the new position, so anything other than 0 means the
            // header cannot be placed at the start.
            if (writer.Seek(0, SeekOrigin.Begin) != 0) throw new Exception("Could not reach BOF");
            writer.Write(Version);

            // Writes the characters with no length prefix, in the writer's encoding.
            // ReadFromStream reads back exactly 19 bytes, so the name must encode to 19 bytes.
            writer.Write(Device.DeviceName.ToCharArray());

            // Encodes a copy of the password. The XOR step changes only this buffer, so _Password
            // keeps its plain value.
            byte[] pwBuffer = System.Text.Encoding.Default.GetBytes(_Password.ToCharArray());
            AlgorithmicHelp.XOREnDecode(pwBuffer, HeaderPasswordEncryptionKey);
            // The prefix is the byte count, not the character count, which matches the byte-based
            // read.
            writer.Write(pwBuffer.Length);
            writer.Write(pwBuffer,0,pwBuffer.Length);

            writer.Write(TimeStamp.Created.Ticks);
            writer.Write(TimeStamp.Updated.Ticks);
            writer.Write(Checksum.CountSections);
            writer.Write(Checksum.TotalBytes);
            writer.Write(Compressed);
            writer.Write(Checksum.ChkSize.Compressed);
            writer.Write(Checksum.ChkSize.UnCompressed);
            writer.Write(IndexRef);
            writer.Write(LastIndexRef);
            writer.Write(Device.DeviceId);
            // Written after every field and not read back by ReadFromStream.
            writer.Write(System.Text.Encoding.Default.GetBytes(Archive.Recover_CollOfSections));
            // Flushes so the header reaches ResultFile before later code repositions or measures
            // the stream.
            writer.Flush();

        }
        /// <summary>
        /// Copies only the two counters, so ChkSize and its sizes are left untouched.
        /// </summary>
        public void SetVerify(VERIFY verify)
        {
            _Checksum.CountSections = verify.CountSections;
            _Checksum.TotalBytes = verify.TotalBytes;
        }
        public void SetDataSectionIndexEntryPoint(long entrypoint)
        {
            IndexRef = entrypoint;
        }
        #endregion

        #region Explicit Interface 
        /// <summary>
        /// The explicit interface members give ABSTRACT_HEADER users read-only access to the same
        /// values.
        /// </summary>
        VERIFY ABSTRACT_HEADER.Checksum
        { get { return this.Checksum; } }
        long ABSTRACT_HEADER.IndexRef
        { get { return this.IndexRef; } }
        #endregion
    }
 
    #endregion 
    #region Archive Signature
    #region exceptions
    /// <summary>
    /// Thrown by BackupSignature.Validate, so callers can tell archive-content checks apart from
    /// stream errors.
    /// </summary>
    public class ValidationException : Exception
    {
        public ValidationException(string message) : base(message){}
    }
    #endregion 
    #region Signature
    /// <summary>
    /// Header operations for one ArchivBaseClass. SetArchivIO must be called before any other
    /// method, because each of them dereferences ArchiveBase. Header writes go through _write and
    /// reads through _read, both on ResultFile.
    /// </summary>
    public class BackupSignature : fsSignature
    {
        ArchivBaseClass ArchiveBase;
        #region Interface
        public void SetArchivIO(ArchivBaseClass archivbase)
        {
            ArchiveBase = archivbase;
        }
        #endregion
        #region ArchivCallers
        //update current signiture. DOES NOT ADJUST POSITION IN STREAM
        public void UpdateHeader()
        {
            // After the rewrite the stream sits just past the marker bytes, not at its earlier
            // position.
            if (ArchiveBase.ResultFile.Seek(0, SeekOrigin.Begin)==0)
                ArchiveBase.Header.WriteToStream(ArchiveBase._write);
            else throw new Exception("Error updating signature. Begin of file unreachable.");
        }
        public void Closeup()
        {
            // Only archives opened with Operation.CreateNew get their totals refreshed; any other
            // mode returns at once.
            if (ArchiveBase._Operation != ArchivBaseClass.Operation.CreateNew) return;    
            VERIFY v = new VERIFY();
            v.CountSections = ArchiveBase.Sections.Count;
            // The length is taken before the header is rewritten. It stays correct only if the new
            // header is no larger than the one already in the file, so the device name and
            // password must not grow between the first write and Closeup.
            v.TotalBytes = ArchiveBase.ResultFile.Length;
            ArchiveBase.Header.SetVerify(v);
            this.UpdateHeader();
        }
        public void ReadHeader()
        {
            // Starts from a fresh header, so a failed seek inside ReadFromStream leaves empty
            // defaults with Created set to now.
            ArchiveBase.Header = new ARCHIVE_HEADER(String.Empty,0,String.Empty);
            ArchiveBase.Header.ReadFromStream(ArchiveBase._read);
        }
        public void Validate()
        {
            // Checks run in order: empty archive first, then total size, then version. A header
            // with CountSections 0 is reported as empty even when its size is also wrong.
            ARCHIVE_HEADER h = (ARCHIVE_HEADER)ArchiveBase.Header;
            if (h.Checksum.CountSections == 0)
                throw new ValidationException(ArchiveBase.ResultFile.Name + " is empty.");
            // Compares the current file length with the TotalBytes stored by Closeup. A file of
            // 2048 bytes whose header says 2000 fails this check.
            if (!ArchiveBase.ResultFile.Length.Equals(h.Checksum.TotalBytes))
                throw new ValidationException(ArchiveBase.ResultFile.Name + " archive is damage. ErrorCode: 101x total size mismatch");
            if (!h.Version.Equals((byte)1))
                throw new ValidationException("Unkown signature or archiv version. Please use Version " + h.Version + ".0 or higher to extract this archive file.");   
        }
        #endregion
    }
    #endregion 
    #endregion
}
namespace MobiBackupCE.Engine.Threads
{
    #region SectionThreads
    /// <summary>
    /// Runs one backup session from a queue of BackupParameter jobs. Each job's section is
    /// preloaded, added to the engine and committed, and per-job exceptions go into the shared
    /// exception queue. The finally block ends the progress display, closes the archive, removes
    /// one queue entry and invokes the finish callback. It then queues the protocol text and
    /// invokes the protocol callback.
    /// </summary>
    internal class AddSectionThread : MobiBackupCE.Engine.Abstracts.SuspendableThread
    {
        Queue _Jobs;
        BackupEngine _Engine;
        Queue _ExceptionList;

        public AddSectionThread(Queue todo, BackupEngine engine, Queue exceptions)
        {
            this._Jobs = todo;
            this._Engine = engine;
            this._ExceptionList = exceptions;
        }
        /// <summary>
        /// Taken from the first job so that OnInterception can reach the session's report.
        /// </summary>
        GlobalFormWrapper _Globals = null;
        protected override void OnDoWork()
        {
            _Globals = null;
            Queue JobSave, ExceptionList;
            BackupEngine Engine;
            // The locks guard only the copying of the references. The job queue is enumerated
            // later without a lock, so no other thread may change it during a run, or the Queue
            // enumerator throws.
            lock (_Engine)
            {
                Engine = _Engine;
            }
            lock (_ExceptionList)
            {
                ExceptionList = _ExceptionList;
            }
            lock (_Jobs)
            {
                JobSave = _Jobs;
            }
            int Id = 0;
            EventHandler FinishCall = null;
            OnProtocol ProtocollCall = null;
            Control fromCaller = null;
            fsReport UserReport = null;
            bool Interception = false;
            string IOParameterProtocol = String.Empty;
            try
            {
                // Enumerating the Queue does not remove items; the jobs stay queued until the
                // finally block.
                foreach (BackupParameter job in JobSave)
                {
                    // 1-based, so Id == 1 marks the first job.
                    Id++;
                    try
                    {
                        job.Section.CEThreadHandler = this;
                        #region if Session
                        // FinishCall == null acts as the first-job test. If the first job has no
                        // FinishAddSectionCall, the next job fills these values instead.
                        if (FinishCall == null)
                        {
                            FinishCall = job.FinishAddSectionCall;
                            ProtocollCall = job.ProtocolCall;
                            fromCaller = job.fromCaller;
                            UserReport = job.Section.UserReport;
                            // The write provider is refreshed once per session, before any section
                            // is added.
                            job.GlobalRessources.FormatWriteProvider.Refresh();
                            _Globals = job.GlobalRessources;
                        }
                        #endregion
                        #region SetMarqueProcessType
                        if (Id == 1)
                        {
                            // SuspendIfNeeded can block while the thread is paused. If it returns
                            // true, the progress setup is skipped, but the job is still added and
                            // committed.
                            if (!SuspendIfNeeded())
                                if (job.Section.ProgressParameters != null)
                                    job.Section.UserReport.SetProcessType(job.Section.UserReport.ProgressBar, job.Section.ProgressParameters);
                                else
                                    job.Section.UserReport.SetProcessType(job.Section.UserReport.ProgressBar, new ManualProgressParameter(true, true, job.Section.SectionName, job.Section.GetIdentification()));
                        }
                        else
                        {
                            if (!SuspendIfNeeded())
                            {
                                // Later jobs reuse the progress bar and restart the display at 0
                                // of 0 under the new section name.
                                job.Section.UserReport.UpdateProcessType(job.Section.UserReport.ProgressBar);
                                job.Section.UserReport.Notify(job.Section.SectionName, 0, 0);
                            }
                        }
                        #endregion
                        job.Section.ExecutePreload(String.Empty);
                        // A true result from AddSection means an interception. Commit and the
                        // Paths notification still run for this section before the loop stops.
                        Interception = Engine.AddSection(job.Section, job.StrPattern);
                        Engine.Commit(job.Section);
                        if (job.Section.GetIdentification() == fsSectionIds.Paths)
                            job.Section.UserReport.Notify(Sections.GlobalFormWrapper.GLOBAL_PATHS_ADDFINISH, -1, -1);

                        if (Interception) break;
                    }
                    catch (Exception e)
                    {
                        // A failing job is recorded and the loop moves on to the next job.
                        lock (ExceptionList.SyncRoot)
                        {
                            ExceptionList.Enqueue(e);
                        }
                    }
                }
            }
            finally
            {
                if (UserReport != null)
                    UserReport.EndProcess();
                // Runs even when the queue was empty or every job failed, so Engine must be open
                // and usable here.
                Engine.CloseArchiv();
                #region Remove Job from List (untyped)
                // Removes only the head entry, not each processed job.
                if (JobSave.Count > 0)
                    JobSave.Dequeue();
                #endregion
                #region Log
                if (UserReport != null)
                    IOParameterProtocol = UserReport.GetProtocol();
                try
                {
                    // Control.Invoke runs FinishCall on the control's UI thread and waits for it
                    // to finish.
                    if (fromCaller != null && FinishCall != null)
                        fromCaller.Invoke(FinishCall);
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message);
                }
                // IOParameterProtocol starts as String.Empty, so the delay is skipped only when
                // GetProtocol returned null and no exceptions were queued.
                if (IOParameterProtocol != null || ExceptionList.Count > 0)
                {
                    Thread.Sleep(1500);
                    // The protocol string is queued whenever there are exceptions, even if it is
                    // empty. With an empty protocol and one exception, "" is added after the
                    // exception.
                    if ((IOParameterProtocol != null && !IOParameterProtocol.Equals(String.Empty)) || ExceptionList.Count > 0)
                    {
                        lock (ExceptionList.SyncRoot)
                        {
                            ExceptionList.Enqueue(IOParameterProtocol);
                        }
                        if (fromCaller != null && ProtocollCall != null)
                            fromCaller.Invoke(ProtocollCall, new EventArgs());
                    }
                }
                #endregion
            }
        }
        #region OnInterception
        /// <summary>
        /// Does nothing until the first job has set _Globals.
        /// </summary>
        protected override void OnInterception()
        {
            if (_Globals != null)
            {
                _Globals.UserReport.Notify(Sections.GlobalFormWrapper.INTERCEPT_USER, -1, -1);
            }
        }
        #endregion
    }
    #endregion
    #region RestoreThreads
    /// <summary>
    /// Base for restore workers. Its OnDoWork and OnInterception do nothing, so subclasses that
    /// call the base versions add no extra work.
    /// </summary>
    public class RestoreThread : MobiBackupCE.Engine.Abstracts.SuspendableThread
    {
        public RestoreThread()
        { 
        }
        GlobalFormWrapper _Globals;
        public GlobalFormWrapper Globals
        {
            get { return _Globals; }
            set { _Globals = value; }
        }
        protected override void OnDoWork()
        {}
        protected override void OnInterception()
        {}
    }
    /// <summary>
    /// Restores a chosen set of items from RestoreParameter.RestoreItems through
    /// Owner.ReadIO.ReadBinary. Position is a running sum of uncompressed sizes that is reported
    /// after each item, and the user cancel event is polled between items. Any item error ends the
    /// loop and goes to the exception queue and protocol callback. The finish callback runs in
    /// every case.
    /// </summary>
    internal class SelectiveRestoreThread : RestoreThread
    {
        RestoreParameter param;
        Queue ExceptionList;
        public SelectiveRestoreThread(RestoreParameter _param,Queue ExceptList)
        {
            param = _param;
            ExceptionList = ExceptList;
            base.Globals = _param.GlobalRessources;
        }
        protected override void OnDoWork()
        {
            try
            {
                Queue RestoreItems = param.RestoreItems;
                System.Collections.IEnumerator e = RestoreItems.GetEnumerator();
                try
                {
                    // Running total of the uncompressed bytes restored so far, used as the
                    // progress position.
                    int Position = 0;
                    ITEM item = null;
                    param.Owner.UserReport.SetProcessType(param.Owner.UserReport.ProgressBar, new ManualProgressParameter(true, true, param.Owner.SectionName, param.Owner.GetIdentification()));
                    // The reader is refreshed once before the first item is read.
                    param.Owner.ReadIO.Refresh();
                    while (e.MoveNext())
                    {
                        item = null;
                        try
                        {
                            try
                            {
                                item = (ITEM)e.Current;
                                // This thread is passed along so the read can call
                                // SuspendIfNeeded.
                                param.Owner.ReadIO.ReadBinary(item, param.Owner, param.Destination, this);
                                Position += Convert.ToInt32(item.Size.UnCompressed);
                                // Polled with a zero timeout after each item. A null WasCanceled
                                // means the run cannot be cancelled this way.
                                if (param.Owner.UserReport.WasCanceled != null && param.Owner.UserReport.WasCanceled.WaitOne(0, false))
                                {
                                    break;
                                }
                            }
                            finally
                            {
                                // Runs even when ReadBinary throws, so the item that failed is
                                // also reported.
                                if (item != null)
                                {
                                    // The maximum is clamped before conversion: a CompleteProcess
                                    // of 5,000,000,000 is sent as int.MaxValue, 2,147,483,647.
                                    param.Owner.UserReport.Notify(item, Convert.ToInt32(Math.Min(param.CompleteProcess, int.MaxValue)), Position);
                                }
                            }
                        }
                        catch (Exception x)
                        {
                            param.Owner.UserReport.ProtocolMessage(String.Empty,x);
                            // Rethrowing ends the whole loop; the outer catch then records the
                            // error.
                            throw;
                        }
                    }
                    // Removes only the head entry of the queue.
                    if (RestoreItems.Count > 0)
                        RestoreItems.Dequeue();
                    string prot = param.Owner.UserReport.GetProtocol();
                    if ((prot != null) && !prot.Equals(String.Empty))
                    {
                        lock (ExceptionList.SyncRoot)
                        {
                            ExceptionList.Enqueue(prot);
                        }
                        param.fromCaller.Invoke(param.ProtocolCall, new EventArgs());
                    }
                    // Reached only on success. The error path closes the progress GUI service
                    // instead.
                    param.Owner.UserReport.EndProcess();
                }
                catch (Exception x)
                {
                    param.Owner.UserReport.ProgressBar.CloseGUIService();
                    // The exception is queued before the log text, so a consumer sees the error
                    // first and then the protocol.
                    lock (ExceptionList.SyncRoot)
                    {
                        ExceptionList.Enqueue(x);
                    }
                    lock (ExceptionList.SyncRoot)
                    {
                    string log = param.Owner.UserReport.GetProtocol();
                    if ((log != null) && !log.Equals(String.Empty))
                        ExceptionList.Enqueue(log);
                    }
                    if (param.fromCaller != null && param.ProtocolCall != null)
                    {
                        param.fromCaller.Invoke(param.ProtocolCall, new EventArgs());
                    }
                }
            }
            finally
            {
                try
                {
                    // The finish callback runs after success, error or cancel alike.
                    if (param.fromCaller != null && param.FinishRestoreCall != null)
                        param.fromCaller.Invoke(param.FinishRestoreCall);
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message);
                }
            }
            base.OnDoWork();
        }
        protected override void OnInterception()
        {
            if (base.Globals != null) {
                base.Globals.UserReport.Notify(Sections.GlobalFormWrapper.INTERCEPT_USER, -1, -1);
            }
            base.OnInterception();
        }
    }
    /// <summary>
    /// Restores whole directories from the RestoreItem entries. Each entry's Owner section reads
    /// from its EntryPoint into its Destination. The first entry sets up progress, later entries
    /// update it, and Paths sections get a new base directory and a preload afterwards. A true
    /// result from RestoreFromDirectory stops the run. The finally block ends progress, calls the
    /// finish callback and, after a delay, queues the protocol text.
    /// </summary>
    internal class EntryPointRestoreThread : RestoreThread
    {
        RestoreParameter param;
        Queue ExceptionList;
        public EntryPointRestoreThread(RestoreParameter _param, Queue ExceptList)
        {
            param = _param;
            ExceptionList = ExceptList;
            base.Globals = _param.GlobalRessources;
        }
        protected override void OnDoWork()
        {
            try
            {
                IEnumerator e = param.RestoreItems.GetEnumerator();
                int Id = 0;
                RestoreItem RI;
                // The read provider is refreshed once for all entries.
                param.GlobalRessources.FormatReadProvider.Refresh();
                while (e.MoveNext())
                {
                    try
                    {
                        RI = (RestoreItem)e.Current;
                        #region CreateMarqueProcessType
                        if (Id == 0)
                        {
                            // The default is stored back on the section, so it is reused if the
                            // section restores again.
                            if (RI.Owner.ProgressParameters == null)
                                RI.Owner.ProgressParameters = new ManualProgressParameter(true, true, RI.Owner.SectionName, RI.Owner.GetIdentification());
                            // The progress bar comes from the shared parameter, not from the
                            // item's own report.
                            RI.Owner.UserReport.SetProcessType(param.UserReport.ProgressBar, RI.Owner.ProgressParameters);
                        }
                        else
                        {
                            RI.Owner.UserReport.UpdateProcessType(param.UserReport.ProgressBar);
                            param.GlobalRessources.UserReport.Notify(RI.Owner.SectionName, 0, 0);
                        }
                        #endregion
                        Id++;
                        if (RI.Owner.GetIdentification() == fsSectionIds.Paths)
                            RI.Destination.Destination = DESTINATION.Target.NewDirectoryBase;
                        // True from RestoreFromDirectory stops the run. The Paths preload and
                        // finish notice below are then skipped for that entry.
                        if (RI.Owner.ReadIO.RestoreFromDirectory(RI.EntryPoint, RI.Owner, RI.Destination, this))
                            break;
                        if (RI.Owner.GetIdentification() == fsSectionIds.Paths)
                        {
                            // Runs the section's preload on the directory chosen during the
                            // restore.
                            RI.Owner.ExecutePreload(RI.Destination.NewDestination);
                            RI.Owner.UserReport.Notify(Sections.GlobalFormWrapper.GLOBAL_PATHS_RESTOREFINISH, -1, -1);
                        }
                    }
                    catch(Exception x)
                    {
                        // A failing entry is recorded and the loop continues with the next entry.
                        lock (ExceptionList.SyncRoot)
                        {
                            ExceptionList.Enqueue(x);
                        }
                    }
                }
                // Removes only the head entry of the queue.
                if (param.RestoreItems.Count > 0)
                    param.RestoreItems.Dequeue();
            }
            catch (Exception x)
            {
                // Catches errors outside the per-entry handling, such as a failing Refresh.
                lock (ExceptionList.SyncRoot)
                {
                    ExceptionList.Enqueue(x);
                }
            }
            finally
            {
                // Progress is ended before the finish callback, so the UI runs the callback with
                // the process already closed.
                param.GlobalRessources.UserReport.EndProcess();
                try
                {
                    if (param.fromCaller != null && param.FinishRestoreCall != null)
                        param.fromCaller.Invoke(param.FinishRestoreCall);
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message);
                }
                // The protocol text is read only after this 1.5 s delay.
                Thread.Sleep(1500);
                string protocol = param.GlobalRessources.UserReport.GetProtocol();
                if ((protocol != null) && !protocol.Equals(String.Empty))
                {
                    lock (ExceptionList.SyncRoot)
                    {
                        ExceptionList.Enqueue(protocol);
                    }
                    param.fromCaller.Invoke(param.ProtocolCall, new EventArgs());
                }
            }
        }
        #region OnInterception
        protected override void OnInterception()
        {
            if (base.Globals != null)
            {
                base.Globals.UserReport.Notify(Sections.GlobalFormWrapper.INTERCEPT_USER, -1, -1);
            }
            base.OnInterception();
        }
        #endregion
    }
    #endregion 
}
#region APISectionExchangeWrapper
namespace MobiBackupCE
{
    #region EventArgsClasses
    /// <summary>
    /// Common base type for every argument passed through the fsGUIDialog notification methods.
    /// </summary>
    public class fsGUIInterfaceEventArgs
    {
    }
    /// <summary>
    /// Carries an exception to an error dialog and takes back the user's reply in Instr, plus
    /// whether the reply should apply to later errors.
    /// </summary>
    public class EventErrArgs : fsGUIInterfaceEventArgs
    {
        Exception _Exception;
        public enum Instruction
        {
            Skip,
            Retry,
            Abort,
            None
        }
        public EventErrArgs(Exception e)
        {
            _Exception = e;
        }
        public Exception Exception
        {
            get { return _Exception; }
            set { _Exception = value; }
        }
        /// <summary>
        /// Left unset, Instr is Skip, because Skip is the first enum member and so its default
        /// value.
        /// </summary>
        Instruction _Instr;
        public Instruction Instr
        {
            get { return _Instr; }
            set { _Instr = value; }
        }
        int _SectionId;
        public int SectionId
        {
            get { return _SectionId; }
            set { _SectionId = value; }
        }
        bool _PermanentChoiche;
        public bool PermanentChoiche
        {
            get { return _PermanentChoiche; }
            set { _PermanentChoiche = value; }
        }
    }
    /// <summary>
    /// Carries a file conflict, a name and two dates, to a dialog and takes back the chosen
    /// Instructions value. Left unset, Instruction is Overwrite, the enum's first member.
    /// </summary>
    public class UpdateEventErrArgs : fsGUIInterfaceEventArgs
    {
        UpdateEventErrArgs.Instructions _Instr;
        public enum Instructions
        {
            Overwrite, Skip, Cancel, None
        }
        DateTime _File1Date;
        public DateTime File1Date
        {
            get { return _File1Date; }
            set { _File1Date = value; }
        }
        DateTime _File2Date;
        public DateTime File2Date
        {
            get { return _File2Date; }
            set { _File2Date = value; }
        }
        string _FileName;
        public string FileName
        {
            get { return _FileName; }
            set { _FileName = value; }
        }
        public Instructions Instruction
        {
            get { return _Instr; }
            set { _Instr = value; }
        }
        bool _PermanentChoiche;
        public bool PermanentChoiche
        {
            get { return _PermanentChoiche; }
            set { _PermanentChoiche = value; }
        }
    }
    /// <summary>
    /// One progress update: the reporting fsReport, the object being processed, and the position
    /// out of the maximum.
    /// </summary>
    public class EventArgsNotify : fsGUIInterfaceEventArgs
    {
        fsReport _Sender;
        object _NotifyObject;
        int _Max;
        int _Pos;
        public EventArgsNotify(fsReport sender, object o, int max, int position)
        {
            _Sender = sender;
            _NotifyObject = o;
            _Max = max;
            _Pos = position;
        }
        public fsReport Sender
        {
            get { return _Sender; }
            set { _Sender = value; }
        }
        public object NotifyObject
        {
            get { return _NotifyObject; }
            set { _NotifyObject = value; }
        }
        public int Max
        {
            get { return _Max; }
            set { _Max = value; }
        }
        public int Position
        {
            get { return _Pos; }
            set { _Pos = value; }
        }
    }
    //a class used and switched by GUI Objects backgrounded
    public class NotifyerSpecialObject
    {
        Control _Cntrl;
        EventHandler _CallBack;
        EventHandler _CallBack1;
        ManualProgressParameter _ProgressParameter;
        /// <summary>
        /// ProgressParameter is not set by the constructor and stays null until assigned.
        /// ProgressFormWrapper.StartThread expects its thread parameter to be of this type.
        /// </summary>
        public NotifyerSpecialObject(Control cntrl,EventHandler handler, EventHandler handler2)
        {
            _Cntrl = cntrl;
            _CallBack = handler;
            _CallBack1 = handler2;
        }
        #region GettersSetters
        public Control Control
        {
            get { return _Cntrl; }
            set { _Cntrl = value; }
        }
        public EventHandler CallBack
        {
            get { return _CallBack; }
            set { _CallBack = value; }
        }
        public EventHandler CallBack1
        {
            get { return _CallBack1; }
            set { _CallBack1 = value; }
        }
        public ManualProgressParameter ProgressParameter
        {
            get { return _ProgressParameter; }
            set { _ProgressParameter = value; }
        }
        #endregion
    }
    #endregion 
}
#endregion
