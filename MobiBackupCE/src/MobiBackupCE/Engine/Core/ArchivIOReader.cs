using System.Collections;
using TORTAZO.Elements;
using MobiBackupCE.Engine.IO;
using MobiBackupCE.Engine.Abstracts;
using MobiBackupCE.Engine.Threads;
 
namespace MobiBackupCE.Engine.Core
{
	/// <summary>
	/// Description r Archiv Operationen
	/// </summary>
	public interface ArchivIOReader
	{
		/// <summary>
		/// Liest das Basis Archiv ein
		/// </summary>
		ArchivBaseClass ArchiveBase 
		{
			get;
			set;
		}

		/// <summary>
		/// User Report
		/// </summary>
		fsReport UserReport
		{
			set;
		}

		void Refresh();

		/// <summary>
		/// Ladet alle Segmente, die in DIRPATTERN bestimmt worden sind
		/// Am Einsprungpunkt DIRECTORY
		/// </summary>
		ArrayList Select(DIRPATTERN dirpattern, fsSection Section);

		/// <summary>
		/// Selektiert ab read - count
		/// </summary>
		ArrayList SelectRoot(fsSection section);

		/// <summary>
		/// Selektiert alle Entrys aus entrypoint entsprechend pattern
		/// </summary>
		ArrayList SelectAllFilesFromDirectory(DIRECTORY entrypoint);

		/// <summary>
		/// Restauriert alle in fsSegment enthaltenen ITEMS
		/// </summary>
		bool RestoreFromDirectory(DIRECTORY entrypoint, fsSection sectionProvider, DESTINATION destination, RestoreThread CEThreadHandler);


        /// <summary>
        /// Liest die Tortazo, die an Abs.Position 'position' liegt
        /// </summary>
        /// <param name="position"></param>
        /// <returns></returns>
        DIRECTORY ReadDirectory(long position);

        /// <summary>
        /// Schreib Signatur aktuallisieren
        /// Liest das nächte ITEM vom Stream
        /// Pointer selbst verwalten, dann die Möglichkeit die folgende Datei zu ignorieren
        /// </summary>
		ITEM ReadFileInfoNext();

        /// <summary>
        /// Liest das Item an Abs.Position 'StartPos'
        /// </summary>
        /// <param name="StartPos"></param>
        /// <returns></returns>
		ITEM ReadFileInfo(long StartPos);

        DIRECTORY GetPrevoiusDirectory(DIRECTORY dir);

		/// <summary>
		/// Liest die Binary von archiv
		/// </summary>
		void ReadBinary(ITEM ReadItem, fsSection section, DESTINATION destination, RestoreThread CEThreadHandler);

	}
}
