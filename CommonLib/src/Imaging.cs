using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using FileManager;

namespace CommonLib
{
    public static class Imaging
    {
        /// <summary>
        /// The image file as a data: URL, its type taken from the extension.
        /// </summary>
        public static string ImageToDataUrl(string path)
        {
            string extension = Path.GetExtension(path).TrimStart('.').ToLower();
            string mime = extension == "ico" ? "image/x-icon" : extension == "svg" ? "image/svg+xml" : "image/" + (extension == "jpg" ? "jpeg" : extension == "" ? "png" : extension);
            return $"data:{mime};base64,{Convert.ToBase64String(File.ReadAllBytes(path))}";
        }

        /// <summary>
        /// The icon of a program or icon file (a registry DisplayIcon value) as Base64 PNG; ""
        /// when there is none.
        /// </summary>
        public static string GetIconBase64(string iconPath)
        {
            try
            {
                string path = IOChecks.CleanFilePath(iconPath);
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    return "";
                using (var icon = Icon.ExtractAssociatedIcon(path))
                using (var bitmap = icon.ToBitmap())
                using (var stream = new MemoryStream())
                {
                    bitmap.Save(stream, ImageFormat.Png);
                    return Convert.ToBase64String(stream.ToArray());
                }
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
