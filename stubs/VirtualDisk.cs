// Stand-in for attaching a VHD as a drive through Windows' virtdisk.dll, which this machine
// lacks: built in place of SecureFolder/src/VirtualDisk.cs off Windows. Attaching copies the
// VHD's NTFS volume (read through DiscUtils) into the folder "S:" below the current folder, where
// mono looks for a path on drive S:, and detaching writes that folder back into the volume, so
// what was put into the attached drive is in the VHD after detach and attach again.
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using DiscUtils;
using DiscUtils.Ntfs;

namespace SecureFolder
{
    public class VirtualDisk
    {
        private readonly string _path;
        private bool _open, _attached;

        public VirtualDisk(string path)
        {
            _path = path;
        }

        private static string MountPoint => Path.Combine(Environment.CurrentDirectory, "S:");

        public void Open()
        {
            if (!File.Exists(_path))
                throw new Win32Exception(2);
            _open = true;
        }

        private NtfsFileSystem OpenVolume(DiscUtils.Vhd.Disk disk)
        {
            return new NtfsFileSystem(new VolumeManager(disk).GetLogicalVolumes()[0].Open());
        }

        public void Attach(VirtualDiskAttachOptions options)
        {
            if (!_open)
                throw new Win32Exception(6);
            using (var disk = new DiscUtils.Vhd.Disk(_path, FileAccess.Read))
            using (var ntfs = OpenVolume(disk))
            {
                Directory.CreateDirectory(MountPoint);
                foreach (var dir in ntfs.GetDirectories("", "*", SearchOption.AllDirectories))
                    if (!dir.StartsWith("$") && !dir.StartsWith("System Volume Information"))
                        Directory.CreateDirectory(Path.Combine(MountPoint, dir.Replace('\\', '/')));
                foreach (var file in ntfs.GetFiles("", "*", SearchOption.AllDirectories))
                {
                    if (file.StartsWith("$") || file.StartsWith("System Volume Information"))
                        continue;
                    using (var source = ntfs.OpenFile(file, FileMode.Open, FileAccess.Read))
                    using (var target = File.Create(Path.Combine(MountPoint, file.Replace('\\', '/'))))
                        source.CopyTo(target);
                }
            }
            _attached = true;
        }

        public void Detach()
        {
            if (!_attached)
                throw new Win32Exception(21);
            using (var disk = new DiscUtils.Vhd.Disk(_path, FileAccess.ReadWrite))
            using (var ntfs = OpenVolume(disk))
            {
                foreach (var entry in ntfs.GetFileSystemEntries("").ToList())
                {
                    if (entry.StartsWith("$") || entry.StartsWith("System Volume Information"))
                        continue;
                    if (ntfs.DirectoryExists(entry))
                        ntfs.DeleteDirectory(entry, true);
                    else
                        ntfs.DeleteFile(entry);
                }
                foreach (var dir in Directory.GetDirectories(MountPoint, "*", SearchOption.AllDirectories))
                    ntfs.CreateDirectory(dir.Substring(MountPoint.Length + 1).Replace('/', '\\'));
                foreach (var file in Directory.GetFiles(MountPoint, "*", SearchOption.AllDirectories))
                    using (var source = File.OpenRead(file))
                    using (var target = ntfs.OpenFile(file.Substring(MountPoint.Length + 1).Replace('/', '\\'), FileMode.Create, FileAccess.Write))
                        source.CopyTo(target);
            }
            Directory.Delete(MountPoint, true);
            _attached = false;
        }

        /// <summary>The folder standing for the drive while attached; throws when it is not attached.</summary>
        public string GetAttachedPath()
        {
            if (!_attached)
                throw new Win32Exception(21);
            return MountPoint;
        }

        public void Close()
        {
            _open = false;
        }
    }
}
