/*
 * Handles upload and download of file attachments over HTTP POST, with a FileHandler described in
 * JSON. An upload starts with a framed header: ASCII decimal length, a 15-byte block beginning
 * with '{', the FileHandler JSON and one trailing byte. The raw file bytes follow.
 * GetFileHandlerFromStream strips the header so that Save reads the rest of the same stream.
 * Downloads use the reverse framing: an 8-byte length and the handler JSON (or a zero length),
 * then the file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Web;
using System.Text;
using Microsoft.Win32;

namespace AutoShopWebService
{
    public class FileStreamingService : IFileStreamingService
    {
        //http://msdn.microsoft.com/en-us/library/dd203052.aspx
        //http://msdn.microsoft.com/en-us/library/bb924626.aspx
        [WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare,
            UriTemplate = "fileupload")]
        public long UploadFile(Stream stream)
        {
            // The session and permission checks run before any body bytes are read, so a rejected
            // caller never reaches parsing.
            Session session = Session.Validate();
            session.ValidateAction(Session.Action.UPLOAD);
            FileHandler fh = GetFileHandlerFromStream(stream);

            // The stream now sits just past the header, so Save sees only the file content.
            return fh.Save(stream, session.Duid, session);
        }

        [WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest,
            UriTemplate = "filedownload")]
        public Stream DownloadFile(FileHandler fileHandler)
        {
            Session.Validate();
            // The response is built in memory: the length-prefixed handler JSON comes first, and
            // GetFile appends the file bytes after it.
            MemoryStream stream = new MemoryStream();
            AddFileHandlerToStream(fileHandler, stream);
            fileHandler.GetFile(stream);
            return stream;
        }

        [WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest,
            UriTemplate = "filedownloadthumbnail")]
        public Stream DownloadFileThumbnail(FileHandler fileHandler)
        {
            Session.Validate();
            // Unlike DownloadFile, the thumbnail stream carries no length-prefixed header.
            return fileHandler.GetFileThumbnail();
        }

        private FileHandler GetFileHandlerFromStream(Stream stream)
        {
            char headerDelimiter = '{';
            int encodedHeaderLength = 15;
            int desktopClientTerminatingByte = 1; //When uploading from the GARSAVO the json data seems to have an unusual byte at the end
            List<byte> headerLengthByteList = new List<byte>();
            bool gettingHeaderLength = true;
            while (gettingHeaderLength)
            {
                int next = stream.ReadByte();
                if (next < 0)
                {
                    throw InvalidUploadHeader();
                }
                byte b = (byte)next;
                if (b == headerDelimiter)
                {
                    gettingHeaderLength = false;
                }
                else
                {
                    headerLengthByteList.Add(b);
                }
            }
            string headerLengthString = Encoding.UTF8.GetString(headerLengthByteList.ToArray());
            // The bytes before '{' are the decimal total header length; non-numeric text makes
            // int.Parse throw rather than produce the upload fault.
            int headerLength = int.Parse(headerLengthString);
            if (headerLength < (encodedHeaderLength + desktopClientTerminatingByte))
            {
                throw InvalidUploadHeader();
            }
            // Example: a header length of 116 leaves 116 - (15 + 1) = 100 bytes of JSON.
            int jsonLength = headerLength - (encodedHeaderLength + desktopClientTerminatingByte);
            // The '{' already consumed counts as the first of the 15 encoded header bytes, so only
            // 14 remain to skip.
            for (int i = 0; i < (encodedHeaderLength - 1); i++)
            {
                stream.ReadByte(); //Skip the rest of the encoded header length
            }

            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(FileHandler));
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] buffer = new byte[4096];
                int remaining = jsonLength;
                while (remaining > 0)
                {
                    // Read may return fewer bytes than requested, so the loop continues until
                    // exactly jsonLength bytes are buffered; an early end of stream is rejected.
                    int read = stream.Read(buffer, 0, Math.Min(buffer.Length, remaining));
                    if (read <= 0)
                    {
                        throw InvalidUploadHeader();
                    }
                    ms.Write(buffer, 0, read);
                    remaining -= read;
                }
                for (int i = 0; i < desktopClientTerminatingByte; i++)
                {
                    stream.ReadByte(); //Skip the 'desktop client' byte
                }
                ms.Position = 0;
                return (FileHandler)ser.ReadObject(ms);
            }
        }

        private static WebFaultException<WinMobileFault> InvalidUploadHeader()
        {
            return new WebFaultException<WinMobileFault>(new WinMobileFault("Uploaded file header not valid."), HttpStatusCode.BadRequest);
        }

        private void AddFileHandlerToStream(FileHandler fh, Stream stream)
        {
            // Handler JSON is sent only for files other than the main vehicle image, and only when
            // Refresh returns true; otherwise the client gets a zero length and no JSON.
            if ((!fh.IsMainVehicleImage) && fh.Refresh())
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(FileHandler));
                    ser.WriteObject(ms, fh);
                    // ms.Length is a long, so the prefix is 8 bytes in the machine's byte order,
                    // matching the 8-byte zero written in the other branch.
                    byte[] lengthArray = BitConverter.GetBytes(ms.Length);
                    stream.Write(lengthArray, 0, lengthArray.Length);
                    ms.Position = 0;
                    ms.CopyTo(stream);
                }
            }
            else
            {
                byte[] zeroArray = BitConverter.GetBytes(0L);
                stream.Write(zeroArray, 0, zeroArray.Length);
            }
        }
    }
}
