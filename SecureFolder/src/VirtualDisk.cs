/*
 * Wraps virtdisk.dll calls that open a VHD file by path, attach it as a drive, read its physical
 * drive path, detach it and release the handle. Open fills the shared _handle that Attach,
 * GetAttachedPath and Detach all pass to the native calls, so Open has to come first and Close
 * last. Every native result goes through Check, so a nonzero code surfaces as a Win32Exception.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace SecureFolder
{
    /// <summary>
    /// A VHD file attached as a drive through Windows' virtdisk.dll.
    /// </summary>
    public class VirtualDisk
    {
        /// <summary>
        /// Sequential layout keeps the field order that the native calls read; VirtualStorageType
        /// names the disk format and vendor that Open passes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct VirtualStorageType
        {
            public uint DeviceId;
            public Guid VendorId;
        }

        /// <summary>
        /// Both parameter structs are sent with Version 1, filling only the fields that version
        /// carries.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct OpenParameters
        {
            public int Version;
            public uint RWDepth;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct AttachParameters
        {
            public int Version;
            public uint Reserved;
        }

        private const uint StorageTypeVhd = 2;
        private const uint AccessAll = 0x003f0000;
        private static readonly Guid VendorMicrosoft = new Guid("EC984AEC-A0F9-47e9-901F-71415A66345B");

        [DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
        private static extern int OpenVirtualDisk(ref VirtualStorageType storageType, string path, uint accessMask, int flags, ref OpenParameters parameters, out SafeFileHandle handle);

        [DllImport("virtdisk.dll")]
        private static extern int AttachVirtualDisk(SafeFileHandle handle, IntPtr securityDescriptor, VirtualDiskAttachOptions flags, uint providerFlags, ref AttachParameters parameters, IntPtr overlapped);

        [DllImport("virtdisk.dll")]
        private static extern int DetachVirtualDisk(SafeFileHandle handle, int flags, uint providerFlags);

        [DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
        private static extern int GetVirtualDiskPhysicalPath(SafeFileHandle handle, ref int pathSize, StringBuilder path);

        private readonly string _path;
        private SafeFileHandle _handle;

        public VirtualDisk(string path)
        {
            _path = path;
        }

        /// <summary>
        /// The virtdisk functions return 0 on success and a Win32 error code otherwise, and
        /// Win32Exception turns that code into its system message.
        /// </summary>
        private static void Check(int result)
        {
            if (result != 0)
                throw new Win32Exception(result);
        }

        public void Open()
        {
            var type = new VirtualStorageType { DeviceId = StorageTypeVhd, VendorId = VendorMicrosoft };
            var parameters = new OpenParameters { Version = 1, RWDepth = 1 };
            // Opens with AccessAll and RWDepth 1; if this fails, Check throws before any attach
            // can use the handle.
            Check(OpenVirtualDisk(ref type, _path, AccessAll, 0, ref parameters, out _handle));
        }

        public void Attach(VirtualDiskAttachOptions options)
        {
            var parameters = new AttachParameters { Version = 1 };
            // No security descriptor and no overlapped structure are passed, so the call runs
            // synchronously with the caller's attach options.
            Check(AttachVirtualDisk(_handle, IntPtr.Zero, options, 0, ref parameters, IntPtr.Zero));
        }

        public void Detach()
        {
            Check(DetachVirtualDisk(_handle, 0, 0));
        }

        /// <summary>
        /// The physical drive path while attached; throws when it is not attached.
        /// </summary>
        public string GetAttachedPath()
        {
            // size goes in as the buffer capacity and may be updated by the native call; the
            // StringBuilder is allocated with the same 1024.
            int size = 1024;
            var path = new StringBuilder(size);
            Check(GetVirtualDiskPhysicalPath(_handle, ref size, path));
            return path.ToString();
        }

        public void Close()
        {
            // Disposing the SafeFileHandle releases the native handle, and nulling it lets Close
            // run again without error.
            _handle?.Dispose();
            _handle = null;
        }
    }
}
