/*
 * Performs the disk side of attachments: reading, writing, copying and deleting files in the
 * attachments folder or the sys folder, plus JPEG thumbnails cached beside each file. Each
 * filename given to the internal methods is resolved through CombineWithinFolder, which rejects
 * names landing outside the chosen folder. Main vehicle images take their paths from Vehicle
 * instead and keep one backup copy when deleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.VisualBasic.FileIO;
using System.IO;
using System.Net;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using System.ServiceModel;
using Microsoft.WindowsAPICodePack.Shell;
using Microsoft.WindowsAPICodePack.Shell.PropertySystem;
using System.Drawing;
using System.Drawing.Imaging;

namespace AutoShopWebService
{
    public class FileWorker
    {
        internal static void GetFile(string filename, MemoryStream outStream, bool isWinworksSysFile)
        {
            string path = isWinworksSysFile ? Globals.WinworksSysPath : Globals.AttachmentsPath;
            string filePath = CombineWithinFolder(path, filename);
            GetFile(filePath, outStream);
        }
        /// <summary>
        /// The thumbnail path is the file path plus -t.jpg, so AU12.JPG gives AU12.JPG-t.jpg; it is
        /// regenerated when missing or older than the file, then copied into a new rewound
        /// MemoryStream.
        /// </summary>
        internal static Stream GetFileThumbnail(string filename, bool isWinworksSysFile)
        {
            string path = isWinworksSysFile ? Globals.WinworksSysPath : Globals.AttachmentsPath;
            string filePath = CombineWithinFolder(path, filename);
            MemoryStream outStream = null;
            if (!File.Exists(filePath)) throw new WebFaultException<WinMobileFault>(new WinMobileFault("File not found."), HttpStatusCode.NotFound);

            string thumbnailFilename = GetThumbnailFilename(filePath);
            if (!File.Exists(thumbnailFilename) || (File.GetLastWriteTime(filePath) > File.GetLastWriteTime(thumbnailFilename))) //update thumbnail shown on server
            {
                SaveNewThumbnail(filePath);
            }

            // If no thumbnail exists after the attempt, the request fails with 500.
            if (File.Exists(thumbnailFilename))
            {
                outStream = new MemoryStream();
                using (Stream stream = new FileStream(thumbnailFilename, FileMode.Open, FileAccess.Read))
                {
                    stream.CopyTo(outStream);
                }
                outStream.Position = 0;
                return outStream;
            }
            else
            {
                throw new WebFaultException<WinMobileFault>(new WinMobileFault("Thumbnail could not be generated."), HttpStatusCode.InternalServerError);
            }
        }
        internal static void GetMainVehicleImage(string vehicleId, MemoryStream outStream)
        {
            // A wrong-length id returns with outStream untouched rather than failing.
            if (vehicleId.Length != 7) return; //someone's using the old API
            string filePath = Vehicle.GetMainImageFilePath(vehicleId);
            GetFile(filePath, outStream);
        }
        internal static void SaveMainVehicleImage(string vehicleId, Stream stream)
        {
            if (!Directory.Exists(Globals.AttachmentsPath)) throw new WebFaultException<WinMobileFault>(new WinMobileFault("Attachments directory not found."), HttpStatusCode.NotFound);

            string filePath = Vehicle.GetMainImageFilePath(vehicleId);
            Save(filePath, stream);
        }
        /// <summary>
        /// Keeps one backup: any old backup is removed first, because File.Move fails when its
        /// destination exists, then the current image is moved onto the backup name. The thumbnail
        /// is removed so it is not served for a missing image.
        /// </summary>
        internal static void DeleteMainVehicleImage(string vehicleId)
        {
            string filePath = Vehicle.GetMainImageFilePath(vehicleId);
            string backupFilePath = Vehicle.GetMainImageBackupFilename(vehicleId);
            if (File.Exists(backupFilePath))
            {
                File.Delete(backupFilePath);
            }
            if (File.Exists(filePath))
            {
                File.Move(filePath, backupFilePath);
                File.Delete(filePath);
            }
            string thumbnailFilename = GetThumbnailFilename(filePath);
            if (File.Exists(thumbnailFilename))
            {
                File.Delete(thumbnailFilename);
            }
        }
        internal static void Delete(string filename, bool isWinworksSysFile)
        {
            // An item without a file has an empty name: there is nothing to delete.
            if (String.IsNullOrEmpty(filename)) return;
            string path = isWinworksSysFile ? Globals.WinworksSysPath : Globals.AttachmentsPath;
            string filePath = CombineWithinFolder(path, filename);
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
            string thumbnailFilename = GetThumbnailFilename(filePath);
            if (File.Exists(thumbnailFilename))
            {
                File.Delete(thumbnailFilename);
            }
        }
        internal static void Save(string filename, Stream inStream, bool isWinworksSysFile)
        {
            // The attachments folder is required even when writing to the sys folder.
            if (isWinworksSysFile && !Directory.Exists(Globals.WinworksSysPath)) throw new WebFaultException<WinMobileFault>(new WinMobileFault("Sys directory not found."), HttpStatusCode.NotFound);
            if (!Directory.Exists(Globals.AttachmentsPath)) throw new WebFaultException<WinMobileFault>(new WinMobileFault("Attachments directory not found."), HttpStatusCode.NotFound);

            string path = isWinworksSysFile ? Globals.WinworksSysPath : Globals.AttachmentsPath;
            string filePath = CombineWithinFolder(path, filename);
            Save(filePath, inStream);
        }
        /// <summary>
        /// Overwrites an existing destination; both names are confined to their own folders.
        /// </summary>
        internal static void CopyFile(string srcFilename, bool isSrcWinworksSysFile, string dstFilename, bool isDstWinworksSysFile)
        {
            string path = isSrcWinworksSysFile ? Globals.WinworksSysPath : Globals.AttachmentsPath;
            string srcFilepath = CombineWithinFolder(path, srcFilename);
            path = isDstWinworksSysFile ? Globals.WinworksSysPath : Globals.AttachmentsPath;
            string dstFilepath = CombineWithinFolder(path, dstFilename);
            System.IO.File.Copy(srcFilepath, dstFilepath, true);
        }

        //private stuff

        private static string CombineWithinFolder(string folder, string filename)
        {
            // Example: folder C:\att and name ..\x.txt resolve to C:\x.txt, which does not start
            // with C:\att\ and gets 400. The trailing separator keeps a sibling such as C:\att2
            // from passing as inside C:\att; case is ignored, and an empty folder means the
            // current directory.
            string baseFull = System.IO.Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            string fullPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(baseFull, filename));
            string prefix = baseFull.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()) ? baseFull : baseFull + System.IO.Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw new WebFaultException<WinMobileFault>(new WinMobileFault("Invalid file name."), HttpStatusCode.BadRequest);
            return fullPath;
        }
        private static void GetFile(string filePath, MemoryStream outStream)
        {
            // Missing files give 404; outStream is rewound after copying so callers read from the
            // start.
            if (!File.Exists(filePath)) throw new WebFaultException<WinMobileFault>(new WinMobileFault("File not found."), HttpStatusCode.NotFound);

            using (Stream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                stream.CopyTo(outStream);
            }
            outStream.Position = 0;
        }
        private static void SaveNewThumbnail(string filePath)
        {
            if (!File.Exists(filePath)) throw new WebFaultException<WinMobileFault>(new WinMobileFault("Thumbnail save failed."), HttpStatusCode.InternalServerError);

            SaveThumbnail(filePath);
        }
        private static void SaveThumbnail(string filePath)
        {
            // Takes the shell's thumbnail bitmap for the file and saves it as JPEG at quality 80
            // under the -t.jpg name.
            using (ShellFile shellFile = ShellFile.FromFilePath(filePath))
            using (Bitmap shellThumb = shellFile.Thumbnail.Bitmap)
            {
                ImageCodecInfo myImageCodecInfo = GetEncoderInfo("image/jpeg");
                EncoderParameter myEncoderParameter = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 80L);
                EncoderParameters myEncoderParameters = new EncoderParameters(1);
                myEncoderParameters.Param[0] = myEncoderParameter;
                shellThumb.Save(GetThumbnailFilename(filePath), myImageCodecInfo, myEncoderParameters);
            }
        }
        private static void Save(string filePath, Stream inStream)
        {
            // FileMode.Create truncates an existing file, so saving over a name replaces all of
            // its content.
            using (FileStream fs = new FileStream(filePath, FileMode.Create))
            {
                inStream.CopyTo(fs);
            }
        }
        private static string GetThumbnailFilename(string filename)
        {
            return filename + "-t.jpg";
        }
        /// <summary>
        /// Copies at most the given number of bytes in chunks of up to 32768, stopping early when
        /// input ends.
        /// </summary>
        private static void CopyStream(Stream input, Stream output, int bytes)
        {
            byte[] buffer = new byte[32768];
            int read;
            while (bytes > 0 &&
                   (read = input.Read(buffer, 0, Math.Min(buffer.Length, bytes))) > 0)
            {
                output.Write(buffer, 0, read);
                bytes -= read;
            }
        }
        /// <summary>
        /// Linear search of the installed encoders by MIME type; null when none matches.
        /// </summary>
        private static ImageCodecInfo GetEncoderInfo(string mimeType)
        {
            int j;
            ImageCodecInfo[] encoders;
            encoders = ImageCodecInfo.GetImageEncoders();
            for (j = 0; j < encoders.Length; ++j)
            {
                if (encoders[j].MimeType == mimeType)
                    return encoders[j];
            }
            return null;
        }
    }
}
