/*
 * Tests the vehicle-file and print services against the shared seeded data folder, each test
 * signing in from its own device. Files are uploaded in the devices' framed format, then listed,
 * downloaded, shown as a thumbnail, renamed and deleted through FileStreamingService and
 * FileService, and malformed uploads must fail with 400. For AutoPrintService, requests go into
 * "<order>.do" files in the data folder, and status is read back from the .do file or from an
 * "<order>.rc" result file.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel.Web;
using System.Text;
using System.Threading;
using AutoShopWebService;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// Joining the "Data" collection makes the DataFolder constructor run before any test here.
    /// </summary>
    [Collection("Data")]
    public class FileAndPrintTests
    {
        /// <summary>
        /// Encodes a blank image of the given size, so tests can tell uploads apart by their width.
        /// </summary>
        private static byte[] Jpeg(int width, int height)
        {
            using (Bitmap bitmap = new Bitmap(width, height))
            using (MemoryStream stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Jpeg);
                return stream.ToArray();
            }
        }

        /// <summary>An upload as the devices send it: the header length, a 15-byte field starting with '{', the JSON, one byte, the file.</summary>
        private static Stream Upload(string json, byte[] file)
        {
            MemoryStream stream = new MemoryStream();
            // Worked example: a 60-character JSON gives the prefix "76", which is 60 plus the
            // 15-byte field plus the one trailing byte. Its length counts characters, so it
            // matches the byte count only for ASCII JSON.
            byte[] header = Encoding.UTF8.GetBytes((json.Length + 16) + "{" + new string('0', 14) + json + "\u0001");
            stream.Write(header, 0, header.Length);
            stream.Write(file, 0, file.Length);
            // Rewound so the service reads the upload from the start.
            stream.Position = 0;
            return stream;
        }

        [Fact]
        public void VehicleFileIsUploadedListedDownloadedRenamedAndDeleted()
        {
            DataFolder.SignIn(duid: "files-1");
            byte[] image = Jpeg(600, 400);
            const string json = "{\"VehicleId\":\"SMIT002\",\"FileDescription\":\"Rear\",\"Ext\":\"JPG\",\"FileId\":20000}";
            FileStreamingService streaming = new FileStreamingService();
            long fileId = streaming.UploadFile(Upload(json, image));
            // Uploading the same JSON, with the same FileId, a second time must return the same
            // id.
            Assert.Equal(fileId, streaming.UploadFile(Upload(json, image)));

            FileService files = new FileService();
            // Single fails if the listing holds the file zero times or more than once.
            FileHandler rear = files.GetFileListByVehicle("SMIT002").Single(f => f.FileId == fileId);
            Assert.Equal("Rear", rear.FileDescription);

            MemoryStream download = (MemoryStream)streaming.DownloadFile(rear);
            // A download is an 8-byte Int64 that must be 0, followed by the file's bytes
            // unchanged.
            Assert.Equal(0L, BitConverter.ToInt64(download.ToArray(), 0));
            Assert.Equal(image, download.ToArray().Skip(8).ToArray());
            using (Image thumbnail = Image.FromStream(streaming.DownloadFileThumbnail(rear)))
                Assert.Equal(256, thumbnail.Width);

            rear.FileDescription = "Rear bumper";
            Assert.Equal(fileId, files.UpdateFileMetadata(rear));
            Assert.Equal("Rear bumper", files.GetFileListByVehicle("SMIT002").Single(f => f.FileId == fileId).FileDescription);
            Assert.True(files.DeleteFile(rear));
            Assert.DoesNotContain(files.GetFileListByVehicle("SMIT002"), f => f.FileId == fileId);

            // Files with a four-letter extension each get a name of their own.
            long first = streaming.UploadFile(Upload("{\"VehicleId\":\"SMIT002\",\"Ext\":\"JPEG\",\"FileId\":20010}", Jpeg(20, 10)));
            streaming.UploadFile(Upload("{\"VehicleId\":\"SMIT002\",\"Ext\":\"JPEG\",\"FileId\":20011}", Jpeg(10, 20)));
            // The first file is still 20 wide, so the second upload, 10 by 20, did not overwrite
            // it.
            using (Image firstImage = Image.FromStream(new MemoryStream(((MemoryStream)streaming.DownloadFile(files.GetFileListByVehicle("SMIT002").Single(f => f.FileId == first))).ToArray().Skip(8).ToArray())))
                Assert.Equal(20, firstImage.Width);
        }

        [Fact]
        public void UploadWithABadHeaderIs400()
        {
            DataFolder.SignIn(duid: "files-2");
            // The first upload is only the two bytes "12", too short to hold a header. The second
            // names a vehicle with no seeded Automobile row.
            Assert.Equal(HttpStatusCode.BadRequest, Assert.Throws<WebFaultException<WinMobileFault>>(() => new FileStreamingService().UploadFile(new MemoryStream(Encoding.UTF8.GetBytes("12")))).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, Assert.Throws<WebFaultException<WinMobileFault>>(() => new FileStreamingService().UploadFile(Upload("{\"VehicleId\":\"0000000\",\"Ext\":\"JPG\",\"FileId\":20001}", Jpeg(10, 10)))).StatusCode);
        }

        [Fact]
        public void PrintRequestsAreWrittenAndTheirStatusRead()
        {
            DataFolder.SignIn(duid: "print-1");
            AutoPrintService service = new AutoPrintService();
            // An order number of "-1" is rejected, and so is an email request with an empty
            // address.
            Assert.Equal(HttpStatusCode.BadRequest, Assert.Throws<WebFaultException<WinMobileFault>>(() => service.ProcessWO("-1", "print", "a@b.c", "")).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, Assert.Throws<WebFaultException<WinMobileFault>>(() => service.ProcessWO("000001000", "email", "", "")).StatusCode);

            Assert.Equal(5000, service.ProcessWO("000001000", "email", "a@b.c", "Your invoice"));
            string request = File.ReadAllText(Path.Combine(DataFolder.FullPath, "000001000.do"));
            Assert.Contains("EMAIL=a@b.c" + Environment.NewLine + "EMAILMSG=Your invoice", request);
            // While the .do file exists, CheckStatus returns the same value that ProcessWO
            // returned.
            Assert.Equal("5000", service.CheckStatus("000001000"));
            // A message of two lines stays on its one line of the request.
            service.ProcessWO("000001000", "email", "a@b.c", "Your car is ready.\r\nThanks, Tom");
            // The third line of the request holds the message, its CRLF replaced by a space.
            Assert.Equal("EMAILMSG=Your car is ready. Thanks, Tom", File.ReadAllLines(Path.Combine(DataFolder.FullPath, "000001000.do"))[2]);
            // A server that writes dates day first.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-GB");
            // ProcessWO must still succeed when the current culture writes dates day first. The
            // culture is restored in finally so later tests are not affected.
            try { Assert.Equal(5000, service.ProcessWO("000001000", "print", null, null)); }
            finally { Thread.CurrentThread.CurrentCulture = culture; }

            service.ProcessInspection("000001001", "print", 2, null, null);
            Assert.Contains("PRINTINSP" + Environment.NewLine + "INSPNUM=2", File.ReadAllText(Path.Combine(DataFolder.FullPath, "000001001.do")));

            // Once the .do file is gone, status comes from the .rc file: "SUCCESS" reads as an
            // empty string, and any other text is returned as it is.
            File.Delete(Path.Combine(DataFolder.FullPath, "000001000.do"));
            File.WriteAllText(Path.Combine(DataFolder.FullPath, "000001000.rc"), "SUCCESS");
            Assert.Equal("", service.CheckStatus("000001000"));
            File.WriteAllText(Path.Combine(DataFolder.FullPath, "000001000.rc"), "Printer offline");
            Assert.Equal("Printer offline", service.CheckStatus("000001000"));
        }
    }
}
