using System;
using MobiBackupCE.Engine.Abstracts;
using TORTAZO.IO;
using TORTAZO.Elements;
using System.Threading;

namespace MobiBackupCE
{

	/// <summary>
	/// Preload Delegate
	/// </summary>
	public delegate void OnGetSectionInstance(ref SectionInstanceArgs e);
	/// <summary>
	/// Delegate for GUI
	/// </summary>
	public delegate void OnProtocol(System.EventArgs e);

    /// <summary>
    /// Implement this interface if you want to show user interfaces between file current 
    /// </summary>
    public interface fsGUIDialog
    {
		/// <summary>
		/// Starts the dialog non modal
		/// </summary>
		/// <param name="param">Pass InitParameters</param>
		void StartGUIService(object param);

		/// <summary>
		/// Sets up the Progress 
		/// </summary>
		/// <param name="args">Interface parameters</param>
		void NotifyGUIService(fsGUIInterfaceEventArgs args);

		/// <summary>
		/// Opens form as modal and waits for user dlg
		/// </summary>
		/// <param name="args"></param>
		void NotifyGUIServiceBidirectional(ref fsGUIInterfaceEventArgs args);

		/// <summary>
		/// Closes the progress bar
		/// </summary>
		void CloseGUIService();

        /// <summary>
        /// Implement the "CANCEL"-Event in your GUI (reset/set it to signal the corresponding process to stop
        /// e.g. during an I/O operation)
        /// </summary>
        AutoResetEvent GetCancelEvent();

    }

    /// <summary>
    /// Reporting interface for protocol and progress notifications
    /// </summary>
    public interface fsReport
	{
		/// <summary>
		/// Standard error notifications for scheduler
		/// </summary>
		void ProtocolMessage(string message, Exception error);

		/// <summary>
		/// Holt das globale Protokoll
		/// </summary>
		/// <returns></returns>
		string GetProtocol();

		/// <summary>
		/// Info
		/// </summary>
		/// <param name="typ"></param>
		void SetProcessType(fsGUIDialog typ);

        /// <summary>
        /// Passes typ and initial parameters
        /// </summary>
        /// <param name="typ"></param>
        /// <param name="InitParameters"></param>
        void SetProcessType(fsGUIDialog typ, ManualProgressParameter InitParameters);

		/// <summary>
		/// Von dlg zu dlg
		/// </summary>
		/// <param name="typ"></param>
		void UpdateProcessType(fsGUIDialog typ);
		
		/// <summary>
		/// Beende Prozess
		/// </summary>
		void EndProcess();

        /// <summary>
        /// User Schnittstelle
        /// </summary>
        void Notify(object o, int max, int position);

        /// <summary>
        /// Base notifier for progressbar and files
        /// Note that the files are not passed throw the bidirectional channel
        /// </summary>
        /// <param name="args"></param>
        void NotifyBidirectionl(ref fsGUIInterfaceEventArgs args);

        /// <summary>
        /// Eventhandler to notify cancelevent
        /// you can use this if you want to cancel a long time operation
        /// </summary>
        AutoResetEvent WasCanceled { get; }

		/// <summary>
		/// Holt die Referenz auf den User Interface
		/// </summary>
        fsGUIDialog ProgressBar { get; set;}


        /// <summary>
        /// ErrorBuffer to be used if errors occours on I/O operations
        /// </summary>
        fsGUIDialog IOErrorDlg { get; set;}

	
        NotifyerSpecialObject PauseCallBackNotifier { get; set; }


		/// <summary>
		/// Sets to protocol to empty
		/// </summary>
		void Clear();

	}


}
