using TORTAZO.Elements;
using MobiBackupCE.Engine.Abstracts;
using System.Collections;

namespace MobiBackupCE.Engine.Core
{
	/// <summary>
	/// Dateiverzeichnis Manager
	/// </summary>
	public interface fsDirectoryManager
    {

        long Archive(PATTERN searchbase, ref long OriginalSize, SuspendableThread CEThreadHandler, ref bool wasCanceld);


        /// <summary>
        /// Holt die erste Schicht
        /// </summary>
        /// <returns></returns>
        DIRECTORY GetFirstDirectory(PATTERN searchbase);

        /// <summary>
        /// Holt die nächste Schicht
        /// </summary>
        /// <returns></returns>
        DIRECTORY GetNextDirectory();

        /// <summary>
        /// Stells Archiv Schnittstelle bereit
        /// </summary>
        /// <param name="io"></param>
        void SetArchiveIO(ArchivIOWriter io);

		/// <summary>
		/// Report
		/// </summary>
		fsReport UserReport
		{
			get;
			set;
		}

		/// <summary>
		/// Reads the array list including the addresses of the layer 1 dir entries
		/// </summary>
		ArrayList LayerIndex
		{
			get;
		}
	}
}
