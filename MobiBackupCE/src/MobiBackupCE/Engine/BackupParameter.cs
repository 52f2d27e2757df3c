using System;
using System.Windows.Forms;
using TORTAZO.Elements;
using MobiBackupCE.Engine.Core;
using MobiBackupCE.Engine.Sections;

namespace MobiBackupCE.Engine
{
    /// <summary>
    /// Bereitstellauff für die notwendigen Parameter beim Sichern der Daten
    /// eines Datenträgers im UpDwon Archiv.
    /// </summary>
    public class BackupParameter
    {
        PATTERN _pattern;
        fsSection _section;

        public OnProtocol ProtocolCall;
        public EventHandler FinishAddSectionCall;
        public Control fromCaller;
        GlobalFormWrapper _Globals;

        /// <summary>
        /// Überladener Konstruktor
        /// </summary>
        public BackupParameter(fsSection section, PATTERN pattern)
        {
            _pattern = pattern;
            _section = section;
        }

        /// <summary>
        /// Gibt den Filter an der auf einen Datenträger angewendet werden soll um
        /// eine Auflistung von Directory und SubDirectory Objekten zu erhalten.
        /// </summary>
        public TORTAZO.Elements.PATTERN StrPattern
        {
            get { return _pattern; }
            set { _pattern = value; }
        }

        /// <summary>
        /// Enthält als Ergebnis die Section mit allen SubDirectory Objekten.
        /// Diese gewonnen Ressourcen können gespeichert und wiederhergestellt werden
        /// </summary>
        public fsSection Section
        {
            set { _section = value; }
            get { return _section; }
        }
        public GlobalFormWrapper GlobalRessources
        {
            get { return _Globals; }
            set { _Globals = value; }
        }
    }
}
