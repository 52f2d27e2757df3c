/*
 * Holds the per-section state used while writing or reading an archive section: its name,
 * addresses, size, search pattern, index and thread handler. The constructor takes the shared
 * report object and the read and write format providers from a GlobalFormWrapper. It attaches that
 * wrapper's progress and error forms to the report and creates a directory manager that reports to
 * the same object. Preload callbacks live in one delegate field. The event accessors combine
 * handlers into it, SetCallBack replaces it outright, and ExecutePreload invokes it with the
 * report.
 */
#region Using Directives

using System;

using MobiBackupCE;
using MobiBackupCE.Engine.Core;


using TORTAZO.Elements;

using MobiBackupCE.Engine;
using MobiBackupCE.Engine.Abstracts;

#endregion Using Directives

namespace MobiBackupCE.Engine.Sections
{
    public class FileSystemSection : fsSection
    {
        /// <summary>
        /// Created for each section and exposed read-only through DirectoryManager.
        /// </summary>
        private DirectoryLayerManagement DirManager;

        /// <summary>
        /// Same writer and reader instances the wrapper holds, so every section built from one
        /// wrapper shares them.
        /// </summary>
        private ArchivIOWriter TORTAZOWriter;

        private ArchivIOReader TORTAZOReader;

        private long _Address;

        /// <summary>
        /// Single delegate behind both the event accessors and SetCallBack; calling SetCallBack
        /// discards any handlers added through the event.
        /// </summary>
        private OnSectionPreload _SectionPreload;

        // Required by MobiBackupCE.Engine.Sections.FileSectionPool.TryParseSectionID(fsSection)
        private int _InternalId = 1;

        private PATTERN _SearchPattern;

        private fsReport _UserReport;

        private long _NextAddress;

        private long _SectionAddr;

        private string _SectionName;

        private System.Collections.ArrayList _Layer1Index;

        private long _SectionSize;

        private SuspendableThread _CEThreadHandler;

        /// <summary>
        /// Stays null unless a caller assigns it.
        /// </summary>
        private ManualProgressParameter _ProgressParameters = null;

        public event OnSectionPreload SectionPreloadEvent
        {
            // Synchronized locks on this instance, so add and remove cannot interleave with each
            // other; ExecutePreload does not take that lock.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                this._SectionPreload += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                this._SectionPreload -= value;
            }
        }


        public void ExecutePreload(string CallBackInfo)
        {
            // Does nothing when no handler is registered; the report passed is the one taken from
            // the wrapper at construction.
            if (this._SectionPreload != null)
            {
                this._SectionPreload(_UserReport, CallBackInfo);
            }
        }

        public FileSystemSection(string sectionName, GlobalFormWrapper globalForms)
        {
            this._SectionName = sectionName;

            // Mutates the wrapper's shared report, so each new section reassigns its ProgressBar
            // and IOErrorDlg from the wrapper's current forms, including null ones. Throws if
            // globalForms or its UserReport is null.
            this._UserReport = globalForms.UserReport;
            this._UserReport.ProgressBar = globalForms.ProgressForm;
            this._UserReport.IOErrorDlg = globalForms.IOErrorForm;

            DirManager = new DirectoryLayerManagement();
            DirManager.UserReport = this._UserReport;
            this.TORTAZOWriter = globalForms.FormatWriteProvider;
            this.TORTAZOReader = globalForms.FormatReadProvider;

            // -1 marks an address that has not been assigned yet.
            _Address = -1;
        }


        #region Property Accessors

        public fsDirectoryManager DirectoryManager
        {
            get 
            {
                return DirManager;
            }
        
            // These setters throw unconditionally; the manager and both providers are fixed at
            // construction.
            set { throw new Exception("Not supported."); }
        }

        public ArchivIOWriter WriteIO
        {
            get { return TORTAZOWriter; }

            set { throw new Exception("Not supported."); }
        }

        public ArchivIOReader ReadIO
        {
            get { return TORTAZOReader; }

            set { throw new Exception("Not supported."); }
        }

        public int InternalId
        {
            get { return _InternalId; }
            // Defaults to 1, and FileSystemPIMSection sets 2; GetIdentification returns the same
            // value.
            set { _InternalId = value; }
        }

        /// <summary>
        /// Filled by TORTAZOSectionLoad.Load()
        /// </summary>
        /// <returns></returns>
        public int GetIdentification()
        {
            return _InternalId;
        }

        public long Address
        {
            get { return _Address; }
            set { _Address = value; }
        }

        public PATTERN SearchPattern
        {
            get { return _SearchPattern; }
            set { _SearchPattern = value; }
        }

        public fsReport UserReport
        {
            get { return _UserReport; }
        }

        /// <summary>
        /// Relative Address after last item. Gets need for Sections previs and next.
        /// </summary>
        public long NextAddress
        {
            get { return _NextAddress; }
            set { _NextAddress = value; }
        }

        /// <summary>
        /// Position of current Section in byte from beginning of Archive.
        /// </summary>
        public long SectionAdress
        {
            get { return _SectionAddr; }
            set { _SectionAddr = value; }
        }

        public string SectionName
        {
            get { return _SectionName; }
            set { _SectionName = value; }
        }

        public System.Collections.ArrayList Layer1Index
        {
            get { return _Layer1Index; }
            set { _Layer1Index = value; }
        }

        public long SectionSize
        {
            get { return _SectionSize; }
            set { _SectionSize = value; }
        }

        public SuspendableThread CEThreadHandler
        {
            get { return _CEThreadHandler; }
            set { _CEThreadHandler = value; }
        }

        /// <summary>
        /// Special patameter for additional information written by progress bar
        /// as SectionText.
        /// </summary>
        public ManualProgressParameter ProgressParameters
        {
            get { return _ProgressParameters; }
            set { _ProgressParameters = value; }
        }
        #endregion

        // External event handler.
        public void SetCallBack(OnSectionPreload AEvent)
        {
            this._SectionPreload = AEvent;
        } 
    }
}
