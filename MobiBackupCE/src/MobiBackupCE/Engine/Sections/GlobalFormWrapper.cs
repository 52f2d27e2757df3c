/*
 * Bundles the objects that sections share: one report instance, a writer and a reader for the
 * archive format, and progress and error-dialog wrappers. The constructor creates a MemoryNotify
 * report and hands it to both format providers so all three report to the same place. The form
 * wrappers stay null until set, and FileSystemSection copies whatever is present when it is
 * constructed.
 */
#region Using Directives


using MobiBackupCE;
using MobiBackupCE.Engine.Core;
using MobiBackupCE.Engine.Sections;
using MobiBackupCE.Engine;
#endregion Using Directives



namespace MobiBackupCE.Engine.Sections
{
    // Wrapper classes for Dialogs and Forms.
    public class GlobalFormWrapper
    {
        // Notify objects of the threads: the user interrupted, the paths section was added or restored.
        public const int INTERCEPT_USER = 100;
        public const int GLOBAL_PATHS_ADDFINISH = 101;
        public const int GLOBAL_PATHS_RESTOREFINISH = 102;

        private ProgressFormWrapper _ProgressForm;

        private IOErrorFormWrapper _IOErrorForm;

        /// <summary>
        /// Reporting class used by the library.
        /// </summary>
        private fsReport _UserReport;

        /// <summary>
        /// The underlying format.
        /// </summary>
        private ArchivIOWriter _FormatWriteProvider;

        private ArchivIOReader _FormatReadProvider;

        public GlobalFormWrapper()
        {
            _UserReport = new MemoryNotify();
            _FormatWriteProvider = new MobiBackupCE.Engine.IO.TORTAZOArchiveIOWriter();
            // Replacing UserReport later through its setter does not update the providers, which
            // keep this original report.
            _FormatWriteProvider.UserReport = this._UserReport;
            _FormatReadProvider = new MobiBackupCE.Engine.IO.TORTAZOArchiveIOReader();
            _FormatReadProvider.UserReport = this._UserReport;
        }

        #region Properties

        public ProgressFormWrapper ProgressForm
        {
            get { return _ProgressForm; }
            set { _ProgressForm = value; }
        }

        public IOErrorFormWrapper IOErrorForm
        {
            get { return _IOErrorForm; }
            set { _IOErrorForm = value; }
        }

        public fsReport UserReport
        {
            get { return _UserReport; }
            set { _UserReport = value; }
        }

        public ArchivIOWriter FormatWriteProvider
        {
            get { return _FormatWriteProvider; }
            set { _FormatWriteProvider = value; }
        }

        public ArchivIOReader FormatReadProvider
        {
            get { return _FormatReadProvider; }
            set { _FormatReadProvider = value; }
        }

        #endregion 

    }

}
