/*
 * Wraps one BackupEngine for a single archive file and runs the long archive operations on
 * separate thread objects. The constructor opens or creates the archive. AddNewSection then queues
 * one BackupParameter per section, and a single AddSections call hands that queue, the engine and
 * the shared ExceptionList to a new AddSectionThread. For restores, RestoreItem fills a
 * RestoreParameter's queue and byte total, and RestoreItems checks free disk space, wires the
 * protocol and pause callbacks and starts the matching restore thread. The public pause and resume
 * delegates let report notifiers suspend and resume whichever thread was started last.
 */
using System;
using System.Collections.Generic;
using MobiBackupCE.Engine.Core;
using System.Collections;
using TORTAZO.Elements;
using System.Runtime.CompilerServices;
using MobiBackupCE.Engine.Threads;
using System.Windows.Forms;
using MobiBackupCE.Engine.Sections;
using MobiBackupCE.Engine.IO;

namespace MobiBackupCE.Engine
{
    /// <summary>
    /// Dieser Backgroundhandler enthält komplexe Operationen, die auf ein Archiv ausgeführt werden.
    /// Alle Verarbeitungswege werden über die BackupEngine gekapselt. Ergebnisse oder Ausführungsstatus werden
    /// über die fsSection oder spezieller Backgroundprotokollverwaltung zurückmeldungen abgehandelt.
    /// </summary>
    public class BackgroundBackupEngine: Control
    {
        /// <summary>
        /// Created in the constructor and shared with the add thread; GetSection and
        /// GetFirstSectionAddr read straight from it.
        /// </summary>
        BackupEngine _Engine;
        string _DeviceName;

        private OnProtocol _ProtocolEvent;
        public event OnProtocol OnProtcol
        {
            // Synchronized locks this instance during add and remove, so concurrent subscriptions
            // cannot overwrite each other's combined delegate.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                _ProtocolEvent += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                _ProtocolEvent -= value;
            }
        }
        /// <summary>
        /// Copied into every BackupParameter at enqueue time, like the protocol event.
        /// </summary>
        private System.EventHandler _FinishAddSectionsEvent;
        public event System.EventHandler OnFinishAddSections
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                _FinishAddSectionsEvent += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                _FinishAddSectionsEvent -= value;
            }
        }

        /// <summary>
        /// Alle Fehlersituationen die eine Laufzeit des Programm betreffen.
        /// Auswertung in der Applikation.
        /// </summary>
        public Queue ExceptionList;

        /// <summary>
        /// Its UserReport is cleared each time AddSections starts, and the same wrapper is passed
        /// on to every queued parameter.
        /// </summary>
        private GlobalFormWrapper _Globals;

        /// <summary>
        /// Stays null until AddSections runs, so the pause and resume handlers require that call
        /// first.
        /// </summary>
        private AddSectionThread AddSectionThread;
        /// <summary>
        /// Bound in the constructor and handed to each section's NotifyerSpecialObject, so report
        /// code can pause and resume the add thread.
        /// </summary>
        public EventHandler ThreadControlPause;
        public EventHandler ThreadControlResume;
        /// <summary>
        /// Filled by AddNewSection and handed as a whole to the thread in AddSections.
        /// </summary>
        private Queue _AddSections;

        public BackgroundBackupEngine(string filename, ArchivBaseClass.Operation operation,
            ArchivBaseClass.Compression compression,string DeviceName, OnGetSectionInstance SectionCallBack, GlobalFormWrapper Globals, string SecurityCode)
        {
            try
            {
                ExceptionList = new Queue();
                _AddSections = new Queue();
                _DeviceName = DeviceName;
                this._Globals = Globals;

                // BackupEngine.OpenArchiv keeps this header's security code and compares it with
                // the header read from disk. A non-empty code that differs from the one in the
                // file closes the archive and raises an ArchiveException.
                _Engine = new BackupEngine(filename,operation,compression,
                    new TORTAZO.IO.BackupSignature(), new TORTAZO.IO.ARCHIVE_HEADER( DeviceName, -1, SecurityCode));

                _Engine._Password = SecurityCode;
                // Must be registered before ReOpenOrCreate. Reading an existing section index
                // calls it once per section, and without it the read throws an unknown-section
                // error.
                _Engine.GetSectionInstance += new OnGetSectionInstance(SectionCallBack);

                // A non-empty file is reopened and its section chain is read; an empty file
                // receives a freshly written header.
                _Engine.ReOpenOrCreate();

                // Event im Backgroundthread
                this.ThreadControlPause = new EventHandler(PauseAddSectionThread);
                this.ThreadControlResume = new EventHandler(ResumeAddSectionThread);
                // The restore delegates are bound to fields declared further down, next to
                // _RestoreThread.
                this.ThreadControlRestorePause = new EventHandler(PauseRestoreThread);
                this.ThreadControlRestoreResume = new EventHandler(ResumeRestoreThread);
            }
            catch { throw; }
        }
    
        public void CloseArchiv()
        {
            _Engine.CloseArchiv();
        }
        #region Backgroundhandler -> Dreh und Angelpunkt
        /// <summary>
        /// Ereignisabbilder — Events Interface von AddSectionThread
        /// </summary>
        private void PauseAddSectionThread(object sender, EventArgs e)
        {
            // Acts on the thread created by the latest AddSections call.
            this.AddSectionThread.Suspend();
        }
        private void ResumeAddSectionThread(object sender, EventArgs e)
        {
            AddSectionThread.Resume();
        }

        /// <summary>
        /// RestoreFromBackgroundApp -> Dreh und Angelpunkt
        /// </summary>
        private void PauseRestoreThread(object sender, EventArgs e)
        {
            // _RestoreThread is null until RestoreItems has started a restore.
            _RestoreThread.Suspend();
        }
        private void ResumeRestoreThread(object sender, EventArgs e)
        {
            _RestoreThread.Resume();
        }
        #endregion
        /// <summary>
        /// Komplexe Operation die dazu dient einen Abschnitt dem Archiv hinzuzufügen.
        /// Die Fortschritt und Ereignisbehandlung wird später im Text behandelt.
        /// </summary>
        public void AddNewSection(fsSection Section, PATTERN Filter)
        {
            // Parameterveriable für AddSectiomThread um notwendige Einstellungen an den Thread weiter zu geben.
            BackupParameter param = new BackupParameter(Section, Filter);

            // Protokollierung im Thread : Register des Feedbackhandler
            // Ausführung des Protokollhandler nach jeden DirectoryManager.Archive
            Section.UserReport.PauseCallBackNotifier = new NotifyerSpecialObject
            (this, ThreadControlPause, ThreadControlResume);

            param.fromCaller = this;
            // Delegates are immutable, so this stores the handlers subscribed at this moment.
            // Handlers added after enqueueing are not seen by this parameter.
            param.ProtocolCall = _ProtocolEvent;
            param.FinishAddSectionCall = _FinishAddSectionsEvent;
            param.GlobalRessources = this._Globals;
            // Only queues the work; nothing is archived until AddSections starts the thread.
            _AddSections.Enqueue(param);
        }

        /// <summary>
        /// Einmaliger Eintrittspunkt in AddSectionThread
        /// Beginn der Verbeitung mit Datenaustausch.
        /// </summary>
        public void AddSections()
        {
            _Globals.UserReport.Clear();
            
            try
            {
                // Each call builds a new thread and replaces the field, so the pause and resume
                // delegates then target the newest thread.
                AddSectionThread = new AddSectionThread(_AddSections, _Engine, ExceptionList);
                AddSectionThread.Start();
            }
            catch(Exception e)
            {
                // Any start failure surfaces as ArchiveException with the original exception kept
                // as inner.
                throw new ArchiveException(e.Message, e);
            }
        }

        /// <summary>
        /// Holds the most recently started restore thread, whichever restore type it is.
        /// </summary>
        RestoreThread _RestoreThread;
        public EventHandler ThreadControlRestorePause;
        public EventHandler ThreadControlRestoreResume;

        /// <summary>
        /// Accumulates work into param before RestoreItems is called. Only DIRECTORY, ITEM and
        /// RestoreItem objects are handled; any other type is ignored without error.
        /// </summary>
        public void RestoreItem(Object itm, RestoreParameter param)
        {
            if (itm is DIRECTORY)
            {
                DIRECTORY d = (DIRECTORY)itm;

                // Gesamte Unterverzeichnis wiederherstellen.
                ArrayList _arrGathered = param.Owner.ReadIO.SelectAllFilesFromDirectory(d);
                // Every file below the directory is queued on its own. For example, files of 1000
                // and 2500 bytes add 3500 to CompleteProcess.
                foreach (ITEM fi in _arrGathered)
                {
                    param.RestoreItems.Enqueue(fi);
                    // Convert.ToInt32 throws OverflowException when a single file's uncompressed
                    // size lies outside the Int32 range.
                    param.CompleteProcess += Convert.ToInt32(fi.Size.UnCompressed);
                }
            }
            else if (itm is ITEM)
            {
                // Neuer Wurzelverzeichnistrukture. Nur einzelne Dateien werden ausgeschnitten.
                ITEM fi = (ITEM)itm;

                param.RestoreItems.Enqueue(itm);
                param.CompleteProcess += Convert.ToInt32(fi.Size.UnCompressed);
            }
            else if (itm is RestoreItem)
            {
                RestoreItem ri = (RestoreItem)itm;
                // Loads the section's directory tree from its address into EntryPoint, so the
                // thread receives the whole tree rather than single files.
                ri.EntryPoint = ri.Owner.ReadIO.ReadDirectory(ri.Owner.Address);
                // Counts the whole section size instead of summing the individual files.
                param.CompleteProcess += ri.Owner.SectionSize;
                param.RestoreItems.Enqueue(ri);
            }
        }

        /// <summary>
        /// Expects param to be filled through RestoreItem. The space check runs before any thread
        /// starts.
        /// </summary>
        public void RestoreItems(RestoreParameter param, RestoreType type)
        {
            try
            {
                if (param != null)
                {
                    switch (type)
                    {
                        case RestoreType.SelectiveRestore:
                            {
                                // Aufgerufen aus SubSection_Frame.CMD_RESTORE_FROM_EXPLORER
                                DiskManagement.RequireSpace(DiskManagement.GetFreeSpace(param.Destination, param.Owner),
                                param.CompleteProcess);
                                break;
                            }
                        case RestoreType.EntryPointRestore:
                            {
                                // Aufgerufen aus FileTermVector.RestoreEntryPoint
                                if (param.Destination.Destination == DESTINATION.Target.NewDirectoryBase)
                                {
                                    DiskManagement.RequireSpace(DiskManagement.GetFreeSpace(param.Destination.NewDestination),
                                    param.CompleteProcess);
                                }
                                else
                                {
                                    DiskManagement.RequireSpace(DiskManagement.GetFreeSpace(System.IO.Path.DirectorySeparatorChar.ToString()),
                                    param.CompleteProcess);
                                }
                                break;
                            }
                    }
                    
                    param.ProtocolCall = _ProtocolEvent;
                    param.fromCaller = this;

                    // Binds the report's pause and resume to the restore thread, the counterpart
                    // of the add-thread notifier.
                    param.UserReport.PauseCallBackNotifier = new NotifyerSpecialObject
                        (this, this.ThreadControlRestorePause, this.ThreadControlRestoreResume);
                    // The report is cleared only after the space check, so a failed check leaves
                    // the previous protocol intact.
                    param.UserReport.Clear();
                   

                    switch (type)
                    {
                        case RestoreType.SelectiveRestore:
                            {

                                // Replaces any earlier restore thread in the field; the pause and
                                // resume delegates then act on this one.
                                _RestoreThread = new SelectiveRestoreThread(param, this.ExceptionList);

                                // Thread starten
                                _RestoreThread.Start();

                                break;
                            }
                        case RestoreType.EntryPointRestore:
                            {
                                _RestoreThread = new EntryPointRestoreThread(param, this.ExceptionList);

                                // Thread starten
                                _RestoreThread.Start();
                                
                                break;
                            }
                    }
                }
                else
                {
                    // Caught just below and rethrown as ArchiveException, like every other failure
                    // in this method.
                    throw new Exception("Invalid restore parameter.");
                }
            }
            catch (Exception e)
            {
                throw new ArchiveException(e.Message, e);
            }
        }
        public enum RestoreType
        {
            SelectiveRestore = 0,
            EntryPointRestore = 1
        }

        /// <summary>
        /// In Warteschlange gelegte RestoreVorgänge werden nacheinander ausgeführt
        /// </summary>
        [Obsolete("WinCE in SelectiveRestoreThread ausgelagert.")]
        private void RestoreItemsInBackground(Object Param)
        {
        }

        [Obsolete("WinCE in EntryPointRestoreThread ausgelagert.")]
        public void RestoreEntryPointBackground(Object Param)
        {
        }
        #region fsSection Adressierung

        /// <summary>
        /// Copies the engine's section references into a typed array; an archive without sections
        /// yields an empty array.
        /// </summary>
        public fsSection[] GetSection()
        {
            fsSection[] sections = new fsSection[_Engine.Sections.Count];

            for (int x = 0; x < _Engine.Sections.Count; x++)
                sections[x] = (fsSection)_Engine.Sections[x];

            return sections;
        }

        public long GetFirstSectionAddr()
        {
            // The position where reading of the section index chain starts; BackupEngine.Commit
            // sets it when the first section is written.
            return _Engine.Header.IndexRef;
        }
        #endregion
    }
}
