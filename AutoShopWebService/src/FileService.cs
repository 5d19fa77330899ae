/*
 * Provides JSON POST endpoints for file attachments: updating metadata, deleting a file and
 * listing a vehicle's files. Every endpoint validates the session first. The two endpoints that
 * change files also require write permission through the returned Session object, then delegate
 * the work to the FileHandler sent in the request body.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Net.Mail;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Data.OleDb;
using Microsoft.WindowsAPICodePack.Shell;
using Microsoft.WindowsAPICodePack.Shell.PropertySystem;

namespace AutoShopWebService
{
    public class FileService : IFileService
    {
        #region IFileService Members

        [WebInvoke( Method = "POST",
                    BodyStyle = WebMessageBodyStyle.WrappedRequest,
                    ResponseFormat = WebMessageFormat.Json,
                    UriTemplate = "updatefilemetadata")]
        public long UpdateFileMetadata(FileHandler fileHandler)
        {
            Session session = Session.Validate();
            // Write permission is checked before UpdateMetadata runs, and the same session is
            // passed along to it.
            session.ValidateAction(Globals.WritePermission);
            return fileHandler.UpdateMetadata(session);
        }


        [WebInvoke( Method = "POST",
                    BodyStyle = WebMessageBodyStyle.WrappedRequest,
                    ResponseFormat = WebMessageFormat.Json,
                    UriTemplate = "deletefile" )]
        public bool DeleteFile(FileHandler fileHandler)
        {
            Session session = Session.Validate();
            session.ValidateAction(Globals.WritePermission);

            fileHandler.Delete();
            // True is returned whenever Delete returns normally; the result carries no other
            // information.
            return true;
        }

        [WebInvoke(Method = "POST",
                    BodyStyle = WebMessageBodyStyle.WrappedRequest,
                    ResponseFormat = WebMessageFormat.Json,
                    UriTemplate = "filesbyvehicle")]
        public List<FileHandler> GetFileListByVehicle(string vehicleId)
        {
            Session.Validate();

            List<FileHandler> fhs = new List<FileHandler>();
            // When the vehicle has a main image, it goes first in the list as a FileHandler built
            // from the vehicle id alone, ahead of the attachments.
            if (Vehicle.VehicleHasMainImage(vehicleId))
            {
                fhs.Add(new FileHandler(vehicleId));
            }
            // Attachments are looked up by the vehicle reference prefix joined to the id, e.g. id
            // 123 gives the reference AU123; a null or empty result leaves the list as it is.
            List<FileHandler> attachmentHandlers = FileHandler.GetFilesByReference(Globals.VehicleReferencePrefix + vehicleId);
            if (attachmentHandlers != null && attachmentHandlers.Count > 0)
            {
                fhs.AddRange(attachmentHandlers);
            }
            return fhs;
        }


        #endregion
    }

}
