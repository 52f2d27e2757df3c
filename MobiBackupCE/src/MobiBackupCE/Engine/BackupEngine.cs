using System;
using System.Collections;
using System.Text;
using System.IO;

using TORTAZO.IO;
using TORTAZO.Elements;

using MobiBackupCE.Engine.Core;
using MobiBackupCE.Engine.IO;
using System.Runtime.CompilerServices;

namespace MobiBackupCE.Engine
{
    /// <summary>
    /// Klasse um Archive vom Type fsArchiv zu deserialisieren und zu serialisieren.
    /// </summary>
    public class BackupEngine:ArchivBaseClass,fsArchiv
    {
        private fsSignature _Signature;
        private OnGetSectionInstance _GetSectionInstance;
        public event OnGetSectionInstance GetSectionInstance {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add {
                _GetSectionInstance += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove {
                _GetSectionInstance -= value;
            }
        }

        /// <summary>
        /// Ctor
        /// </summary>
        public BackupEngine(string FileName, ArchivBaseClass.Operation operation, 
            ArchivBaseClass.Compression compressmode, BackupSignature signature, ARCHIVE_HEADER header)
            : base(FileName, operation, compressmode)
        {

            _Signature = signature;
            Header = header;
        }

        public void ReOpenOrCreate()
        {
            if (_ArchiveFile.Length > 0)
            {
                ReOpened = true;
                OpenArchiv();
            }
            else
            {
                CreateArchiv(Header);
            }
        }

        private long LastSectionAddress = -1;
        private bool ReOpened = false;

        #region Interfaces
        /// <summary>
        /// Diese Methode übernimmt das korrekte öffnen des Archiv. Je nach eingestellten
        /// Signature ist es möglich verschiedene Archive zu öffnen.
        /// </summary>
        private void OpenArchiv()
        {
            try
            {
                _Signature.SetArchivIO(this);

                // Validating Archive map
                try
                {
                    string code = Header.SecurityCode;
                    _Signature.ReadHeader();

                    // proof header validity
                    if (!Header.SecurityCode.Equals(string.Empty) &&
                        !Header.SecurityCode.Equals(code))
                    {
                        throw new ValidationException("Header validation failed.");
                    }
                }
                catch (Exception e)
                {
                    if (e is ArchiveException)
                    {
                        throw new ArchiveException("Archive has no signature. Error x9 (" + e.Message + ")", e);
                    }
                    else
                        throw e;
                }

                // In einem 2. Schritt werden die weiteren Abschnitte des Archiv gelesen
                _Signature.Validate();
                ReadDataSectionIndexStream();
            }
            catch (Exception e)
            {
                if (e is ValidationException)
                {
                    CloseArchiv();
                }
                
                throw new ArchiveException("Open File Error: " + e.Message, e);
            }
        }

        /// <summary>
        /// Liefert die gelesene Section mit angegebenen Index.
        /// Die Datensections liefern die eigentlichen Ressourcen aus dem Archiv.
        /// </summary>
        /// <param name="Index">Position der geforderten Datensection im Archiv.</param>
        /// <returns>Referenz auf Datensection.</returns>
        public fsSection GetSection(int Index)
        {
            if (Sections.Count > Index)
            {
                return (fsSection)Sections[Index];
            }
            else
                return null;
        }

        public void Commit(fsSection section)
        {
            // Der erste Datensection Index wird an der definierten Stelle geschrieben
            if (Header.Checksum.CountSections == 0)
            {
                long _position = WriteDataSectionIndex(section);
                Header.SetDataSectionIndexEntryPoint(_position);
                LastSectionAddress = _position;
                Header.LastIndexRef = _position;
                
                section.SectionAdress = _position;
            }
            else
            {
                // Der Filepointer wird am Ende der Datensection auf die Ausgangpostion gesetzt.
                // Nun wird der aktuelle Datensection Index ans Ende des Archiv geschrieben.
                section.SectionAdress = WriteDataSectionIndex(section);
                Header.LastIndexRef = section.SectionAdress;
                
                fsSection l_LastSection = (fsSection)this.Sections[this.Sections.Count - 2];
                l_LastSection.NextAddress = Header.LastIndexRef;

                // Der vorhergehende Datensection Index hat einen Zeiger auf den soeben geschriebenen erhalten und 
                // muss daher aktualisiert werden.
                // Wird nicht zwingend benötigt da die Section an bekannter Stelle im File steht.
                if (l_LastSection != null)
                {
                    UpdateDataSectionIndex(l_LastSection.SectionAdress, l_LastSection);
                }

                LastSectionAddress = Header.LastIndexRef;
            }

            // Am Ende der Datensection werden Index - Metadaten geschrieben
            section.WriteIO.WriteLayerIndex(section.DirectoryManager.LayerIndex);

            // Schreibe Sectionstatistik in Archiv zurück
            Header.Checksum.ChkSize.UnCompressed += section.SectionSize;

            // Beim ersten Schreibvorgang wird der Header auf FileAdress 0 geschrieben.
            _Signature.Closeup();
        }

        /// <summary>
        /// Diese Operation muss immer verwendet werden um ein Archiv freizugeben.
        /// Schreibvorgänge auf ein Archiv werden erst nach dem Schließen wirksam.
        /// Nach CloserIO sind alle Operation auf diesen Archiv ausgeschalten.
        /// </summary>
        public void CloseArchiv()
        {
            if (!this.ResultFile.CanRead)
                return;

            try
            {
                // Am Ende den Dateihandler freigeben.
                ResultFile.Close();

                if(this.Sections.Count.Equals(0) && this.ReOpened == false)
                {
                     FileInfo fi = new FileInfo(this.ResultFile.Name);
                     fi.Delete();
                }
            }
            catch (Exception e)
            {
                throw new ArchiveException("CloseArchive: " + e.Message, e);
            }
        }
        #endregion
        /// <summary>
        /// Erstellt ein neues Archiv 
        /// </summary>
        protected void CreateArchiv(ABSTRACT_HEADER header)
        {
            try
            {
                Header = header;

                _Signature.SetArchivIO(this);

                // Schreibe das Archiv Grundgerüst in den Filestream
                _Signature.UpdateHeader();

                // Daten auf Datenträger schreiben
                ResultFile.Flush();
            }
            catch (System.Exception e)
            {
                throw new ArchiveException("Create Archive: " + e.Message, e);
            }
        }

        /// <summary>
        /// Jede neue MBFramework-Datensection muss dem Archiv hinzugefügt werden um die nachfolgenden operationen im Context des Archiv aufrufen zu können.
        /// Das anzulegende fsSection - Objekt der DirectoryManager und das Optionsobjekt sind bindend. Bei nicht verwendeten DirectoryManager wird ein Throw ausgelöst.
        /// </summary>
        /// <param name="section">Referenz auf fsSection - Objekt</param>
        /// <param name="searchoptions">Optionsobjekt.</param>
        /// <exception cref="ArchiveException">Sollte ein Fehler beim Ermitteln der Dateien auftreten wird diese Fehlermeldung ausgelöst.</exception>
        public bool AddSection(fsSection section, PATTERN searchoptions)
        {
            bool l_IsCancelRequest = false;
            try
            {
                if (section.DirectoryManager != null)
                {
                    try
                    {
                        section.DirectoryManager.SetArchiveIO(section.WriteIO);
                        section.WriteIO.ArchiveBase = this;
                    }
                    catch
                    {
                        throw new ArchiveException("AddSection was unable to set ArchiveIO interface.", null);
                    }

                    long size = 0;
                    section.Address = section.DirectoryManager.Archive(searchoptions, ref size, section.CEThreadHandler, ref l_IsCancelRequest);
                    section.SectionSize = size;
                    
                    try
                    {
                        section.SearchPattern = searchoptions;
                        
                        this.Sections.Add(section);
                        this.SectionPointers.Add((long)0);
                    }
                    catch
                    {
                        throw new ArchiveException("AddSection failed to address a section.", null);
                    }
                }
                else
                {
                    throw new ArchiveException("AddSection not DirectoryManager was assigned.", null);
                }
            }
            catch { throw; }

            return l_IsCancelRequest;
        }

        #region internal functions
        // Datensection Index und Index-Stream verwalten
        private static string Recover_DataSectionIndex = "%%RECOV::SECTIONINDEX";

        /// <summary>
        /// Schreibt den Datensection Index an die letzte Position im Archivfile.
        /// </summary>
        private long WriteDataSectionIndex(fsSection section)
        {
            this.JumptoEOF();
            long _position = ResultFile.Position;
        
            // Archiv - Signatur schreiben
            _write.Write((byte)0x04);
        
            // Identifikation
            _write.Write(section.GetIdentification());
            _write.Write(section.Address);
            _write.Write(section.NextAddress);
            _write.Write(section.SectionSize);
            
            int SelectLength = Encoding.Default.GetByteCount(section.SearchPattern.DirectoryName);
            _write.Write(SelectLength);
            _write.Write(Encoding.Default.GetBytes(section.SearchPattern.DirectoryName));
            
            SelectLength = Encoding.Default.GetByteCount(section.SectionName);
            _write.Write(SelectLength);
            _write.Write(Encoding.Default.GetBytes(section.SectionName));
            
            ResultFile.Flush();

            return _position;
        }

        private void UpdateDataSectionIndex(long filePosition, fsSection section)
        {
            // hinschwimmen
            Int64 l_Delta = (filePosition - ResultFile.Position);
            if (ResultFile.Seek(l_Delta, SeekOrigin.Current) == filePosition)
            {
                // Validating
                if (_read.PeekChar() != 0x04)
                {
                    int workaround = 0;
                    while (_read.PeekChar() != 0x04)
                    {
                        workaround++;
                        if (workaround > 3) break;
                    }
                }

                if (_read.ReadByte().Equals((byte)0x04))
                {
                    // Identifikation
                    _write.Write(section.GetIdentification());
                    _write.Write(section.Address);
                    _write.Write(section.NextAddress);
                    _write.Write(section.SectionSize);

                    int SelectLength = Encoding.Default.GetByteCount(section.SearchPattern.DirectoryName);
                    _write.Write(SelectLength);
                    _write.Write(Encoding.Default.GetBytes(section.SearchPattern.DirectoryName));

                    SelectLength = Encoding.Default.GetByteCount(section.SectionName);
                    _write.Write(SelectLength);
                    _write.Write(Encoding.Default.GetBytes(section.SectionName));

                    // Archiv absichern
                    _Signature.UpdateHeader();

                    ResultFile.Flush();
                }
            }
        }

        private int ReadIndexLength(int itemSize)
        {
            int length = _read.ReadInt32();
            if (length < 0 || (long)length * itemSize > ResultFile.Length - ResultFile.Position)
            {
                throw new Exception("Archive corrupt. Section index length is out of range. See Error x9.");
            }
            return length;
        }

        private void ReadDataSectionIndexStream()
        {
            if (ResultFile.Seek(Header.IndexRef, SeekOrigin.Begin) != Header.IndexRef)
            {
                throw new Exception("Archive is empty. No section was found in the archive file. See Error x9.");
            }

            // in der Variablen _position wird die aktuelle Position des Filepointers abgelegt.
            Int64 _position = Header.IndexRef;

            // läuft im Archiv auf die Datensection Indices und liest diese, um die Rességuallien zu addressieren
            for (int x = 0; x < Header.Checksum.CountSections; x++)
            {
                if (ResultFile.Seek(_position, SeekOrigin.Begin) == _position)
                {
                    /* workaround */
                    if (_read.PeekChar() != 0x04)
                    {
                        int inc = 0;
                        while (_read.PeekChar() != 0x04)
                        {
                            inc++;
                            if (inc > 3) break;
                        }
                    }

                    int i;
                    // lesen von Datensection Index 
                    byte identif = _read.ReadByte();
                    if (identif.Equals((byte)0x04))
                    {
                        // Lesen der Metadaten für die fsSection
                        Int32 sectionId = _read.ReadInt32();
                        // ermöglicht diese Datensection zu einer zweiten zu verketten
                        long __SectionIndexAddr = _position;
                        _position = -1;

                        // Datenaddressen lesen
                        long __SectionAddr = _read.ReadInt64();
                        _position = _read.ReadInt64();
                        long __SectionSize = _read.ReadInt64();

                        int _strLenght = ReadIndexLength(1);
                        byte[] directoryNameBytes = new byte[_strLenght];

                        _read.Read(directoryNameBytes, 0, _strLenght);

                        _strLenght = ReadIndexLength(1);
                        byte[] sectionNameBytes = new byte[_strLenght];

                        _read.Read(sectionNameBytes, 0, _strLenght);

                        System.Collections.ArrayList _l1Index = new ArrayList();

                        if (_read.ReadByte().Equals((byte)0x07))
                        {
                            _strLenght = ReadIndexLength(8);
                            for (i = 0; i < _strLenght; i++)
                            {
                                _l1Index.Add(_read.ReadInt64());
                            }
                        }
                        else
                        {
                            _l1Index = null;
                        }

                        if (_GetSectionInstance != null)
                        {
                            SectionInstanceArgs setting = new SectionInstanceArgs();
                            setting.SectionId = sectionId;

                            _GetSectionInstance(ref setting);

                            setting.Section.SectionAdress = __SectionIndexAddr;

                            setting.Section.ReadIO.ArchiveBase = this;

                            setting.Section.Address = __SectionAddr;
                            setting.Section.NextAddress = _position;

                            setting.Section.SearchPattern = new TORTAZO.Elements.PATTERN(System.Text.Encoding.Default.GetString(directoryNameBytes, 0, directoryNameBytes.Length));
                            setting.Section.SectionName = System.Text.Encoding.Default.GetString(sectionNameBytes, 0, sectionNameBytes.Length);

                            setting.Section.Layer1Index = _l1Index;
                            setting.Section.SectionSize = __SectionSize;

                            Sections.Add(setting.Section);
                        }
                        else
                        {
                            throw new Exception("Unkown section identification. Maybe this archive was created with a newer version.");
                        }
                    }

                    if (_position.Equals((long)0))
                        return;
                } 
                else
                {
                    if (x == 0 || this.Sections.Count == 0)
                    {
                        throw new Exception("Archive is empty. No section was found in the archive file. See Error x9.");
                    }
                    else
                    {
                        throw new Exception("Archive corrupt. Section address is out of range. See Error x9.");
                    }
                }
            }
        }
        #endregion

        #region Helper
        /// <summary>
        /// Fügt die Protokolle aller Sections zusammen.
        /// </summary>
        public string GetUserReportOfAllSections()
        {
            string txt = string.Empty;
            foreach (fsSection section in Sections)
            {
                txt += section.UserReport.GetProtocol();
            }

            return txt;
        }
        #endregion
        public void SetSignature(fsSignature Isignature)
        {
            this._Signature = Isignature;
        }
    }
}
