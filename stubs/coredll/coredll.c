/* Stand-in for the device OS library coredll.dll: only GetDiskFreeSpaceEx, which
   DiskManagement calls. Answers this machine's real free space through statvfs.
   Built as libcoredll.so beside each program (Directory.Build.targets); Mono loads it for "coredll.dll". */
#include <string.h>
#include <sys/statvfs.h>

int GetDiskFreeSpaceEx(const char *directory, long long *freeBytesAvailableToCaller,
                       long long *totalNumberOfBytes, long long *totalNumberOfFreeBytes)
{
    struct statvfs fs;
    char path[4096];
    strncpy(path, directory, sizeof(path) - 1);
    path[sizeof(path) - 1] = 0;
    for (char *c = path; *c; c++)
        if (*c == '\\')
            *c = '/'; /* device paths use backslashes */
    if (statvfs(path, &fs) != 0)
        return 0;
    *freeBytesAvailableToCaller = (long long)fs.f_bavail * fs.f_frsize;
    *totalNumberOfBytes = (long long)fs.f_blocks * fs.f_frsize;
    *totalNumberOfFreeBytes = (long long)fs.f_bfree * fs.f_frsize;
    return 1;
}
