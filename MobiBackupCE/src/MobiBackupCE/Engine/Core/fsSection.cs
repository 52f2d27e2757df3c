using System.IO;
using System.Collections;
using TORTAZO.Elements;
using TORTAZO.IO;
using MobiBackupCE.Engine.IO;
using MobiBackupCE.Engine.Abstracts;

namespace MobiBackupCE.Engine.Core
{
	#region fsStorable

    /// <summary>
	/// Interfaces für den Zugriff auf Archiv Informationen
	/// fsStorable
	/// 
	/// fsWriteable
	/// fsReadable
	/// </summary>
	public interface fsSection
	{

		string SectionName
		{
			get;
			set;
		}

        long SectionSize
        {
            get;
            set;
        }

        /// <summary>
        /// Puts user report to UserReports
        /// </summary>
        void ExecutePreload(string CallBackInfo);

		/// <summary>
		/// Klinkt Preload Event in ein
		/// </summary>
		/// <param name="AEvent"></param>
		void SetCallBack(OnSectionPreload AEvent);

		/// <summary>
        /// Stellt die Directory Schnittstelle bereit
		/// </summary>
		fsDirectoryManager DirectoryManager
		{
			get;
			set;
		}

		/// <summary>
		/// Schreib Informationen in das Archiv
		/// </summary>
		ArchivIOWriter WriteIO // Dont need readstream here ... at all
		{
			get;
			set;
		}

		/// <summary>
		/// Lese..
		/// </summary>
		ArchivIOReader ReadIO
		{
			get;
			set;
		}
	
		/// <summary>
		/// Holt oder legt fest wo der Storable liegt
		/// </summary>
		long Address
		{
			get;
			set;
		}

        /// <summary>
        /// Nächste Adresse
        /// </summary>
        long NextAddress
        {
            get;
            set;
        }
      
        /// <summary>
        /// Stellt das Suchformat bereit
        /// </summary>
        PATTERN SearchPattern
        {
            get;
            set;
        }

        /// <summary>
        /// Liefer eine eindeutige ID
        /// </summary>
        /// <returns></returns>
        int GetIdentification();

		/// <summary>
		/// User Report
		/// </summary>
		fsReport UserReport
		{
			get;
		}


		/// <summary>
		/// Absolute Adresse des Eintrittspunktes
		/// </summary>
		long SectionAdress
		{
			get;
			set;
		}
		
		/// <summary>
		/// Liefert einen Layer1 Zeiger
		/// </summary>
		ArrayList Layer1Index
		{
			set;
			get;
		}

        /// <summary>
        /// Eventhandler for Pause, Resume and Cancel commands
        /// You can use this property in your readsection/writesection functions
        /// to catch theses events.
        /// </summary>
        SuspendableThread CEThreadHandler { get; set; }

        /// <summary>
        /// Set Manual mode parameters
        /// </summary>
        ManualProgressParameter ProgressParameters { set; get; }

	}

	#endregion

	#region fsSignature

	/// <summary>
	/// Interface für die Archiv Signatur
	/// </summary>
	public interface fsSignature
	{
		/// <summary>
		/// Aktualisiert den TORTAZO - Header
		/// </summary>
		void UpdateHeader();

		/// <summary>
		/// Schliesst den Header ab
		/// </summary>
		void Closeup();

		/// <summary>
		/// Signatur einlesen
		/// </summary>
		void ReadHeader();

        /// <summary>
        /// TORTAZO Signatur zurücksetzen
        /// </summary>
        void SetArchivIO(ArchivBaseClass archivbase);

        void Validate();

    }

	#endregion

}
