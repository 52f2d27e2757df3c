// Stand-in for OpenNETCF.Desktop.Communication.RAPI, the ActiveSync connection to a Windows Mobile device.
// The device is the local folder named by the environment variable MOBIBACKUP_DEVICE; device paths
// (\My Documents\backup\x.tortazo) map onto that folder, and each call does real file work there.
using System;
using System.IO;

namespace OpenNETCF.Desktop.Communication
{
    public enum SystemFolders { Personal }

    public class RAPI
    {
        public enum RAPIFileTime { Created, Accessed, Updated }

        internal static string DeviceFolder
        {
            get { return Environment.GetEnvironmentVariable("MOBIBACKUP_DEVICE") ?? string.Empty; }
        }

        internal static string Local(string deviceFile)
        {
            return Path.Combine(DeviceFolder, deviceFile.Replace('\\', '/').TrimStart('/'));
        }

        public bool DevicePresent
        {
            get { return DeviceFolder.Length > 0 && Directory.Exists(DeviceFolder); }
        }

        public void Connect()
        {
            if (!DevicePresent) throw new IOException("No device connected.");
        }

        // File names of the device files that match a pattern such as \My Documents\backup\*.tortazo.
        public string[] EnumFiles(string fileName)
        {
            string dir = Path.GetDirectoryName(Local(fileName));
            if (!Directory.Exists(dir)) return new string[0];
            return Array.ConvertAll(Directory.GetFiles(dir, Path.GetFileName(Local(fileName))), Path.GetFileName);
        }

        public long GetDeviceFileSize(string fileName)
        {
            return new FileInfo(Local(fileName)).Length;
        }

        public void CopyFileFromDevice(string localFile, string deviceFile)
        {
            File.Copy(Local(deviceFile), localFile, true);
        }

        public void CopyFileToDevice(string localFile, string deviceFile)
        {
            File.Copy(localFile, Local(deviceFile), true);
        }

        public void DeleteDeviceFile(string fileName)
        {
            if (!File.Exists(Local(fileName))) throw new FileNotFoundException("Device file not found.", fileName);
            File.Delete(Local(fileName));
        }

        public bool DeviceFileExists(string fileName)
        {
            return File.Exists(Local(fileName));
        }

        public void CreateDeviceDirectory(string path)
        {
            Directory.CreateDirectory(Local(path));
        }

        public void SetDeviceFileTime(string fileName, RAPIFileTime whichTime, DateTime time)
        {
            if (whichTime == RAPIFileTime.Created) File.SetCreationTime(Local(fileName), time);
            else if (whichTime == RAPIFileTime.Accessed) File.SetLastAccessTime(Local(fileName), time);
            else File.SetLastWriteTime(Local(fileName), time);
        }

        // Records the started program and its parameter in processes.log in the device folder.
        public void CreateProcess(string applicationName, string commandLine)
        {
            File.AppendAllText(Path.Combine(DeviceFolder, "processes.log"), applicationName + " " + commandLine + Environment.NewLine);
        }

        public string GetDeviceSystemFolderPath(SystemFolders folder)
        {
            return "\\My Documents";
        }
    }
}
