using System;
using TORTAZO.IO;
using TORTAZO.Elements;

namespace MobiBackupCE.Engine.Core
{
	/// <summary>
	/// Delegate defined for pre loadening information from storeables
	/// </summary>
	public delegate void OnSectionPreload (fsReport AUserReport, string CallBackInfo);

	/// <summary>
	/// Interface für Archiv Operationen
	/// * Keine direkte Verbindung zum UserReport
	/// </summary>
	public interface fsArchiv
	{
		/// <summary>
		/// Close down the current archiv
		/// </summary>
		void CloseArchiv();

		/// <summary>
		/// Adds a store able to archiv
		/// </summary>
		/// <param name="section"></param>
		/// <param name="searchoptions"></param>
		/// <returns></returns>
		bool AddSection(fsSection section, PATTERN searchoptions);

		/// <summary>
		/// Sets sections to be writen to archiv
		/// </summary>
		/// <param name="Isignature"></param>
		void SetSignature(fsSignature Isignature);

	    /// <summary>
	    /// Holt ein User Protokoll aus allen Sections
	    /// </summary>
	    /// <returns></returns>
	    string GetUserReportOfAllSections();
    }
}
