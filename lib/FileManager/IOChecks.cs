using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using logmanager;

namespace FileManager
{
    public static class IOChecks
    {
        /// <summary>
        /// Off Windows a Windows path's backslashes are tried as separators too, as mono's file
        /// streams read them (MONO_IOMAP) while its File.Exists does not.
        /// </summary>
        public static bool FileExists(string path)
        {
            return File.Exists(path) || (Path.DirectorySeparatorChar == '/' && path != null && File.Exists(path.Replace('\\', '/')));
        }

        /// <summary>
        /// Drops control characters and characters outside printable ASCII, keeping line breaks
        /// and tabs, so console output of other programs can be parsed.
        /// </summary>
        public static string RemoveNonUnicode(string text)
        {
            if (text == null)
                return "";
            return new string(text.Where(c => c == '\n' || c == '\r' || c == '\t' || (c >= ' ' && c < 127)).ToArray());
        }

        /// <summary>
        /// A path as the registry keeps it, e.g. "\"C:\\App\\app.exe\",0", made a plain file path.
        /// </summary>
        public static string CleanFilePath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;
            int comma = path.LastIndexOf(',');
            if (comma > 0 && int.TryParse(path.Substring(comma + 1).Trim(), out _))
                path = path.Substring(0, comma);
            return path.Trim().Trim('"');
        }

        /// <summary>
        /// -1 when no such file exists, 1 when it was deleted, 2 when access was denied (a
        /// privileged process may delete it), 0 on any other failure.
        /// </summary>
        public static int isDeleteFile(string path)
        {
            if (!File.Exists(path))
                return -1;
            try
            {
                File.Delete(path);
                return 1;
            }
            catch (UnauthorizedAccessException)
            {
                return 2;
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", "Could not delete " + path + ": " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// -1 when no such folder exists, 1 when it was deleted with its content, 0 on failure.
        /// </summary>
        public static int isDeleteFolder(string path)
        {
            if (!Directory.Exists(path))
                return -1;
            try
            {
                Directory.Delete(path, true);
                return 1;
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", "Could not delete folder " + path + ": " + ex.Message);
                return 0;
            }
        }

        public static bool DeleteFile(string path)
        {
            return isDeleteFile(path) == 1;
        }
    }

    public static class FileWriteRead
    {
        public static bool WriteToFile(string path, string content)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, content);
                return true;
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", "Could not write " + path + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The file's text, or "" when it cannot be read.
        /// </summary>
        public static string ReadFromFile(string path)
        {
            try
            {
                return File.ReadAllText(path);
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", "Could not read " + path + ": " + ex.Message);
                return "";
            }
        }
    }

    public static class FolderOperations
    {
        /// <summary>
        /// Creates the folder; a public folder gives all users full control, so that the service
        /// and every user can write what they share there.
        /// </summary>
        public static bool CreateFolder(string path, bool isPublicFolder = false)
        {
            try
            {
                var folder = Directory.CreateDirectory(path);
                if (isPublicFolder && Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    var security = folder.GetAccessControl();
                    security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                        FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None, AccessControlType.Allow));
                    folder.SetAccessControl(security);
                }
                return true;
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", "Could not create folder " + path + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The folder's creation date as yyyyMMdd, the form of the registry's InstallDate; null
        /// when the folder does not exist.
        /// </summary>
        public static string GetFolderCreationDate(string path)
        {
            return Directory.Exists(path) ? Directory.GetCreationTime(path).ToString("yyyyMMdd") : null;
        }
    }
}
