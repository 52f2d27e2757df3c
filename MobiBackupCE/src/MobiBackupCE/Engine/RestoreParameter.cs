using System;
using System.Collections.Generic;
using TORTAZO.Elements;
using MobiBackupCE.Engine.Core;
using System.Collections;
using System.Windows.Forms;
using MobiBackupCE.Engine.Sections;

namespace MobiBackupCE.Engine
{
    /// <summary>
    /// Diese Klasse wird verwendet um an die Backgroundhandler alle notwendigen Parameter
    /// für die Wiederherstellung aus den Archivsections zu geben.
    /// Für die EntryPointRestore wird auch nur eine Restoreitem in die Queue geschrieben.
    /// </summary>
    public class RestoreParameter
    {
        fsSection _Owner;
        DESTINATION _Dest;
        Queue _RestoreItems;
        public OnProtocol ProtocolCall;
        public Control fromCaller;
        long _CompleteProcess;
        DIRECTORY _EntryPoint;
        public EventHandler FinishRestoreCall;
        public fsReport UserReport;
        GlobalFormWrapper _Globals;
        public RestoreParameter(fsSection section, DESTINATION destination)
        {
            _Owner = section;
            _Dest = destination;
            _RestoreItems = new Queue();
        }
        public RestoreParameter()
        {
            _RestoreItems = new Queue();
        }

        /// <summary>
        /// Verweis auf die Datensection aus der die Wideherstellung der Resourcen
        /// erfolgen soll.
        /// </summary>
        public fsSection Owner
        {
            set { _Owner = value; }
            get { return _Owner; }
        }
        /// <summary>
        /// Frei wählbares Wiederherstellungsziel.
        /// Es kann eine NewDestination Variable gesetzt werden.
        /// </summary>
        public DESTINATION Destination
        {
            set { _Dest = value; }
            get { return _Dest; }
        }
        public Queue RestoreItems
        {
            get { return _RestoreItems; }
            set { _RestoreItems = value; }
        }
        /// <summary>
        /// Anzahl der insgesamten selektierten Datensätze
        /// </summary>
        public Int64 CompleteProcess
        {
            set { _CompleteProcess = value; }
            get { return _CompleteProcess; }
        }

        [Obsolete("Verwende anstatt RestoreItems")]
        public DIRECTORY EntryPoint
        {
            set { _EntryPoint = value; }
            get { return _EntryPoint; }
        }

        public GlobalFormWrapper GlobalRessources
        {
            get { return _Globals; }

            set { _Globals = value; }
        }
    }
    /// <summary>
    /// Verwendet von BackgroundBackupEngine.RestoreItem(..)
    /// </summary>
    public class RestoreItem
    {
        fsSection _Owner;
        DESTINATION _Dest;
        DIRECTORY root;

        public RestoreItem(fsSection section, DESTINATION destination)
        {
            _Owner = section;
            _Dest = destination;
        }
        /// <summary>
        /// Verweis auf die Datensection aus der die Wideherstellung der Resourcen
        /// erfolgen soll.
        /// </summary>
        public fsSection Owner
        {
            set { _Owner = value; }
            get { return _Owner; }
        }
        /// <summary>
        /// Frei wählbares Wiederherstellungsziel.
        /// Es kann eine NewDestination Variable gesetzt werden.
        /// </summary>
        public DESTINATION Destination
        {
            set { _Dest = value; }
            get { return _Dest; }
        }

        public DIRECTORY EntryPoint
        {
            get { return root; }
            set { root = value; }
        }
    }
}
