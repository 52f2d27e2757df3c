/*
 * Implements the report interface by keeping a text log in memory and forwarding progress to
 * whichever GUI dialog is current. ProtocolMessage appends entries terminated by '#', GetProtocol
 * returns the whole log, and Clear empties it. SetProcessType selects the current dialog and
 * starts it with the pause notifier. Notify and NotifyBidirectionl forward to that dialog only
 * while one is set, and EndProcess closes and releases it.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Text;

using TORTAZO.Elements;

using MobiBackupCE.Engine;
using MobiBackupCE.Engine.Core;

#endregion Using Directives

namespace MobiBackupCE
{
    public class MemoryNotify : fsReport
    {
        private StringBuilder Messages = new StringBuilder();
        private fsGUIDialog _CurrentGUI;
        private fsGUIDialog _ProgressBar;
        private NotifyerSpecialObject _PauseCallBackNotifier;
        private fsGUIDialog _IOErrorDlg;

        /// <summary>
        /// Example: message "copy" with an error whose message is "denied" appends "copy\r\n
        /// Exception = denied\r\n Stack =...#". A null message throws when error is set; with no
        /// error it appends just "#".
        /// </summary>
        public void ProtocolMessage(string message, Exception error)
        {
            if (error != null)
            {
                if (message.Equals(string.Empty))
                {
                    Messages.Append("Exception = " + error.Message + "\r\n Stack =" + error.StackTrace + "#");
                }
                else
                {
                    Messages.Append(message + "\r\n Exception = " + error.Message + "\r\n Stack =" + error.StackTrace + "#");
                }
            }
            else
            {
               Messages.Append(message + "#");
            }
           
        }

        public string GetProtocol()
        {
            return Messages.ToString();
        }

        public void Notify(object o, int max, int position)
        {
            if (_CurrentGUI != null)
            {
                // Notifications are silently dropped while no dialog is current.
                fsGUIInterfaceEventArgs e = new EventArgsNotify(this,o, max, position);
                _CurrentGUI.NotifyGUIService(e);
            }
        }

        public void NotifyBidirectionl(ref fsGUIInterfaceEventArgs args)
        {
            if (_CurrentGUI != null)
            {
                _CurrentGUI.NotifyGUIServiceBidirectional(ref args);
            }
        }

        public void SetProcessType(fsGUIDialog typ)
        {
            _CurrentGUI = typ;
            // Passes the pause notifier as it stands, possibly null; it must be assigned through
            // PauseCallBackNotifier before this is called.
            _CurrentGUI.StartGUIService(this._PauseCallBackNotifier);
        }

        public void SetProcessType(fsGUIDialog typ, ManualProgressParameter InitParameters)
        {
            _CurrentGUI = typ;
            // Throws if PauseCallBackNotifier was never assigned, because the parameters are
            // stored on it before the dialog starts.
            this._PauseCallBackNotifier.ProgressParameter = InitParameters;
            _CurrentGUI.StartGUIService(this._PauseCallBackNotifier);           
        }
        
        /// <summary>
        /// Update Progress Parameters
        /// </summary>
        /// <param name="typ"></param>
        public void UpdateProcessType(fsGUIDialog typ)
        {
            _CurrentGUI = typ;
            // Sends the value 99 with max and position 0 to the newly chosen dialog.
            this.Notify(99, 0, 0);
        }

        public void EndProcess()
        {
            // The catch only rethrows; if CloseGUIService throws, _CurrentGUI stays set.
            try
            {
                if (_CurrentGUI != null)
                {
                    _CurrentGUI.CloseGUIService();
                    _CurrentGUI = null;
                }
            }
            catch {
                throw;
            } 
        }


        #region Property Accessors

        public fsGUIDialog ProgressBar
        {
            get { return _ProgressBar; }
            set { _ProgressBar = value; }
        }

        public System.Threading.AutoResetEvent WasCanceled
        {
            get
            {
                // Returns null both when no dialog is current and when GetCancelEvent throws, so
                // callers must check for null.
                try
                {
                    if (_CurrentGUI != null)
                    {
                        return _CurrentGUI.GetCancelEvent();
                    }
                    else
                    {
                        return null;
                    }
                }
                catch {
                    return null;
                }
            }
        }

        public NotifyerSpecialObject PauseCallBackNotifier
        {
            get { return _PauseCallBackNotifier; }
            set { _PauseCallBackNotifier = value; }
        }

        public fsGUIDialog IOErrorDlg
        {
            get { return _IOErrorDlg; }
            set { _IOErrorDlg = value; }
        } 

        #endregion


        public void Clear()
        {
            // Removes all logged text while keeping the same builder instance.
            Messages.Remove(0, Messages.Length);
        }
    }
}
