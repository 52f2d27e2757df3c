using System;
using TORTAZO.Elements;
using MobiBackupCE.Engine.IO;
using System.Collections;
 
namespace MobiBackupCE.Engine.Core
{

	/// <summary>
	/// Description r Archiv Operationen
	/// </summary>
    public interface ArchivIOWriter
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

		/// <summary>
		/// Neue Stream öffnen
		/// Neue Position festlegen
		/// </summary>
		void Refresh();

		/// <summary>
		/// Schreibt eine Datei in den Stream
        /// Byte Datei, compress
		/// </summary>
		/// <param name="towrite"></param>
		void WriteBinary(ref ITEM towrite);

		/// <summary>
		/// Schreibt Verzeichnis-Informationen
		/// </summary>
		/// <param name="directory"></param>
		long WriteDirectory(DIRECTORY directory);

        /// <summary>
        /// Importand: The RefernceSize param describes the length of
        /// the directory struct, not the length of the compressed directory
        /// size!
        /// </summary>
        /// <param name="directory"></param>
        /// <param name="fileposition"></param>
        void UpdateDirectory(DIRECTORY directory, long fileposition);

        /// <summary>
		/// Schreibt die TORTAZO Stream Information
		/// </summary>
        /// <param name="file"></param>
		void WriteFileInfo(ITEM file);
		
		/// <summary>
		/// Schreibt den Index des Ersten Layers
		/// </summary>
		/// <param name="LayerOneIndex"></param>
		void WriteLayerIndex(ArrayList LayerOneIndex);

	}
}
