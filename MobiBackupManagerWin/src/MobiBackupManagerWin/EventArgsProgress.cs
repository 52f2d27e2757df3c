/*
 * Defines the event arguments DeviceInteraction passes to the form. EventArgsProgress carries a
 * position, a maximum and a file label. EventArgsInterrupt carries an error or a name conflict to
 * the handler and brings the handler's answer back in Skip and Abort. Both are mutable, so a
 * handler writes into the same object that the worker reads afterwards.
 */
using System;

namespace MobiBackupManagerWin
{    
    public class EventArgsProgress : EventArgs
    {
        private int _pos;
        private int _max;
        private string _filename;

        /// <summary>
        /// DeviceInteraction sends -1 of -1 with a label when a file starts, i of n when it
        /// finishes, and 1 of 1 with an empty name at the end of a run.
        /// </summary>
        public EventArgsProgress(int p, int m, string filename)
        {
            _pos = p;
            _max = m;
            _filename = filename;
        }

        /// <summary>
        /// Current position in maximum value (i.e '3' of '10'
        /// </summary>
        public int Pos
        {
            get { return _pos; }
            set { _pos = value; }
        }
        /// <summary>
        /// Maximum value of the object in 'Pos'
        /// </summary>
        public int Max
        {
            get { return _max; }
            set { _max = value; }
        }

        /// <summary>
        /// The current file name (in the queue)
        /// </summary>
        public string FileName
        {
            get { return _filename; }
            set { _filename = value; }
        }
    }
    public class EventArgsInterrupt : EventArgs
    {
        private DeviceInteraction.InterAction _Action;
        private bool _Skip;
        private bool _Abort;
        private Exception _err;
        private string _FileName;

        /// <summary>
        /// Used for name conflicts, where Err stays null and Action and FileName are set
        /// afterwards.
        /// </summary>
        public EventArgsInterrupt()
        {
        }
        /// <summary>
        /// Used for errors, where FileName stays null and Err holds the caught exception.
        /// </summary>
        public EventArgsInterrupt(bool skip, bool abort, DeviceInteraction.InterAction action, Exception error)
        {
            this._Skip = skip;
            this._Abort = abort;
            this._err = error;
            this._Action = action;
        }

        public DeviceInteraction.InterAction Action
        {
            get { return _Action; }
            set { _Action = value; }
        }

        public bool Skip
        {
            get { return _Skip; }
            set { _Skip = value; }
        }

        public bool Abort
        {
            get { return _Abort; }
            set { _Abort = value; }
        }

        public Exception Err
        {
            get { return _err; }
            set { _err = value; }
        }

        public string FileName
        {
            get { return _FileName; }
            set { _FileName = value; }
        }
    }
}
