/*
 * Runs batch file operations over an OpenNETCF RAPI connection: copying device files to the PC or
 * deleting them on the device, and copying desktop files to the device or deleting them locally. A
 * caller sets Connection, targetDir, files, the callbacks and InvokeInstance, then calls
 * GetFromDevice or GetFromDesktop. Each file gets a progress report before and after its work,
 * passed through InvokeInstance.Invoke, which runs the callback on the form's thread and waits for
 * it to return. Errors go to OnExcept, whose handler writes Skip and Abort into the argument to
 * choose retry, skip or stop. A final report of 1 of 1 is sent in finally.
 */
using System;

namespace MobiBackupManagerWin
{
    using OpenNETCF.Desktop.Communication;
    using System.IO;
    using System.Windows.Forms;
    using TORTAZO.Win.Engine;

    /// <summary>
    /// Receives progress. Pos and Max of -1 announce a file that is about to start, with its label
    /// in FileName.
    /// </summary>
    public delegate void OnProgressChanged(EventArgsProgress e);
    /// <summary>
    /// Receives errors and name conflicts. The handler answers by setting Skip and Abort on the
    /// argument object it is given.
    /// </summary>
    public delegate void OnInterrupt(EventArgsInterrupt e);

    public class DeviceInteraction
    {
        /// <summary>
        /// Conflict is only used as the Action in arguments sent to OnExcept. When it is passed as
        /// the operation, no file is touched, but progress is still reported.
        /// </summary>
        public enum InterAction { CopyFiles, DeleteFiles, Conflict};
        RAPI _Connection;

        public RAPI Connection
        {
            get { return _Connection; }
            set { _Connection = value; }
        }
        /// <summary>
        /// Target Directory
        /// </summary>
        public string targetDir = string.Empty;
        /// <summary>
        /// Callback as eventhandler
        /// </summary>
        public OnProgressChanged OnProgress;
        /// <summary>
        /// This handler is called synchronously, so the worker reads Skip and Abort only after the
        /// handler has returned.
        /// </summary>
        public OnInterrupt OnExcept;
        
        /// <summary>
        /// files to be processed
        /// </summary>
        public string[] files;

        /// <summary>
        /// refresh device listing
        /// </summary>
        public EventHandler OnRefresh;

        /// <summary>
        /// Form that invokes callback
        /// </summary>
        public Form InvokeInstance;

        /// <summary>
        /// This string represents the FullName of the most recently
        /// transfered file.
        /// </summary>
        public string LastTransferedFile = string.Empty;

        /// <summary>
        /// Determines if an error has occurred during the transfer
        /// </summary>
        public bool WasError = false;


        /// <summary>
        /// Works on device files. It copies each file into targetDir on the PC under a time-stamped
        /// name, or deletes it from the device. Here targetDir is a local path, and the folder is
        /// created if missing.
        /// </summary>
        public void GetFromDevice(InterAction operation)
        {
            this.WasError = false;
            try
            {
                DirectoryInfo target = new DirectoryInfo(this.targetDir);
                if (!target.Exists) target.Create();

                int i = 0;

                foreach (string file in this.files)
                {
                    i++;
                    while (true)
                    {
                        try
                        {
                            string unit;
                            // Picks the largest unit whose whole value is non-zero, truncating.
                            // For example, 3,500,000 bytes gives 3MB, 900,000 bytes gives 878kB,
                            // and 500 bytes gives 500B.
                            long bytes = Connection.GetDeviceFileSize(file);
                            long size = bytes / 1024 / 1024;
                            unit = string.Empty;
                            if (size > 0) unit = "MB";
                            else
                            {
                                size = bytes / 1024;
                                if (size > 0) unit = "kB";
                                else
                                {
                                    size = bytes;
                                    unit = "B";
                                }
                            }
                            // When InvokeInstance is null, every callback is silent, OnExcept
                            // included.
                            if (this.InvokeInstance != null) this.InvokeInstance.Invoke(OnProgress, new object[] { new EventArgsProgress(-1, -1, file + " (" + size.ToString() + unit + ")") });

                            switch (operation)
                            {
                                case InterAction.CopyFiles:
                                    FileInfo finfo = new FileInfo(file.Replace('\\', Path.DirectorySeparatorChar));

                                    // Only the file name is kept, not the device folder. Copies of
                                    // equally named files differ only by the time stamp.
                                    Connection.CopyFileFromDevice(Path.Combine(target.FullName, BackupRepository.GetPath(finfo)), file);
                                    break;
                                case InterAction.DeleteFiles:
                                    Connection.DeleteDeviceFile(file);
                                    break;
                                default:
                                    break;
                            }


                            // Reports i of files.Length once the file is done. The break then
                            // leaves the retry loop and moves to the next file.
                            if (this.InvokeInstance != null) this.InvokeInstance.Invoke(OnProgress, new object[] { new EventArgsProgress(i, files.Length, string.Empty) });
                            break;
                        }
                        catch (Exception e)
                        {
                            // Any failure sets WasError for the whole run, even when the file is
                            // later retried successfully or skipped.
                            this.WasError = true;
                            if (this.InvokeInstance != null)
                            {
                                EventArgsInterrupt args = new EventArgsInterrupt(false, false, operation, e);
                                this.InvokeInstance.Invoke(this.OnExcept, new object[] { args });
                                // Abort alone ends the run. Neither flag set retries the same file
                                // through the while loop. Skip, alone or together with Abort,
                                // moves on to the next file.
                                if (args.Abort && !args.Skip) return;
                                else if (!args.Skip && !args.Abort) continue;
                            }
                            // With no InvokeInstance there is nobody to ask, so the failed file is
                            // skipped.
                            break;
                        }
                    }
                }
            }
            finally
            {
                // This is sent after an abort as well. An exception thrown outside the per-file
                // try, such as from creating the folder, still propagates after this report.
                if (this.InvokeInstance != null) this.InvokeInstance.Invoke(OnProgress, new object[] { new EventArgsProgress(1, 1, string.Empty) });
            }
        }


        /// <summary>
        /// Works on desktop files. It copies each file into targetDir on the device, keeping its
        /// name, or deletes the local file. Here targetDir is a device path.
        /// </summary>
        public void GetFromDesktop(InterAction operation)
        {
            this.WasError = false;
            try
            {
                DirectoryInfo target = new DirectoryInfo(this.targetDir);
                try
                {
                    // Any failure creating the device folder is ignored here. If the folder is
                    // truly unusable, each copy fails and goes to OnExcept instead.
                    Connection.CreateDeviceDirectory(this.targetDir);
                }
                catch
                {
                }

                int i = 0;
                foreach (string file in this.files)
                {
                    i++;
                    while (true)
                    {
                        try
                        {
                            FileInfo local = new FileInfo(file);

                            long size = local.Length / 1024 / 1024;
                            string unit = string.Empty;
                            if (size > 0) unit = "MB";
                            else
                            {
                                size = local.Length / 1024;
                                if (size > 0) unit = "kB";
                                else
                                {
                                    size = local.Length;
                                    unit = "B";
                                }
                            }
                            if (this.InvokeInstance != null) this.InvokeInstance.Invoke(OnProgress, new object[] { new EventArgsProgress(-1, -1, local.Name + " (" + size.ToString() + unit + ")") });

                            TORTAZO.IO.ARCHIVE_HEADER header = null;
                            try
                            {
                                // A file that cannot be read as an archive is still copied. Only
                                // the device file times are then left unchanged.
                                header = SDK.GetHeaderFromTORTAZO(file);
                            }
                            catch
                            {
                                header = null;
                            }

                            string destFile = Path.Combine(targetDir, local.Name);
                            bool skipped = false;
                            switch (operation)
                            {
                                case InterAction.CopyFiles:

                                    // On a name clash the handler gets Action Conflict and the
                                    // file name. Skip keeps the device file and skips this one,
                                    // otherwise the device file is deleted first. With no
                                    // InvokeInstance the copy goes ahead onto the existing name.
                                    if (Connection.DeviceFileExists(destFile))
                                    {
                                        EventArgsInterrupt args;
                                        if (this.InvokeInstance != null)
                                        {
                                            args = new EventArgsInterrupt();
                                            args.Action = InterAction.Conflict;
                                            args.FileName = local.Name;
                                            this.InvokeInstance.Invoke(this.OnExcept, new object[] { args });
                                            if (!(args.Skip)) Connection.DeleteDeviceFile(destFile);
                                            else
                                            {
                                                skipped = true;
                                                // This break leaves only the switch. skipped then
                                                // suppresses the progress report for this file.
                                                break;
                                            }
                                        }
                                    }
                                    Connection.CopyFileToDevice(file, destFile);
                                    LastTransferedFile = destFile;
                                    if (header != null)
                                    {
                                        // All three device times are set to the archive's creation
                                        // time rather than the moment of copying.
                                        Connection.SetDeviceFileTime(destFile, RAPI.RAPIFileTime.Accessed, header.TimeStamp.Created);
                                        Connection.SetDeviceFileTime(destFile, RAPI.RAPIFileTime.Updated, header.TimeStamp.Created);
                                        Connection.SetDeviceFileTime(destFile, RAPI.RAPIFileTime.Created, header.TimeStamp.Created);
                                    }
                                    break;
                                case InterAction.DeleteFiles:
                                    // This deletes the file on the PC, not on the device.
                                    local.Delete();
                                    break;
                            }
                            if (!skipped && this.InvokeInstance != null) this.InvokeInstance.Invoke(OnProgress, new object[] { new EventArgsProgress(i, files.Length, string.Empty) });
                            break;
                        }
                        catch (Exception e)
                        {
                            WasError = true;
                            if (this.InvokeInstance != null)
                            {
                                EventArgsInterrupt args = new EventArgsInterrupt(false, false, operation, e);
                                this.InvokeInstance.Invoke(OnExcept, new object[] { args });
                                // Uses the same retry, skip and abort rules as GetFromDevice.
                                if (args.Abort && !args.Skip) return;
                                else if (!args.Skip && !args.Abort) continue;
                            }
                            break;
                        }
                    }
                }
            }
            finally
            {
                if (this.InvokeInstance != null) this.InvokeInstance.Invoke(this.OnProgress, new object[] { new EventArgsProgress(1, 1, string.Empty) });

            }
        }

        /// <summary>
        /// Triggers the execution of the application registered for the device
        /// </summary>
        public static bool RunOnDevice(string Parameter, RAPI connection)
        {
            // Returns false when the registry key is missing on the device. Otherwise it starts
            // the program named by the key's Run value with Parameter, closes the key and returns true.
            CERegistryKey key = CERegistry.CurrentUser.OpenSubKey("Software\\bribetia.mobile\\MB");

            if (key == null) return false;

            try
            {
                connection.CreateProcess(key.GetValue("Run").ToString(), Parameter);
            }
            finally
            {
                key.Close();
            }

            return true;
        }

        /// <summary>
        /// Determines a system folder path on the device.
        /// </summary>
        public static string GetDeviceMemoryPath(RAPI connection)
        {
            // Asks the device for its Personal system folder.
            return connection.GetDeviceSystemFolderPath(SystemFolders.Personal);
        }
        
    }
}
