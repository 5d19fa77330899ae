/*
 * Declares a WCF contract for streamed file transfer: upload takes a raw Stream and returns a
 * long, while downloads take a FileHandler and return a Stream. InspectionFileHandler and
 * VehicleFileHandler are registered with the serializer.
 */
using System.ServiceModel;
using System.IO;

namespace AutoShopWebService
{
    [ServiceKnownType(typeof(InspectionFileHandler))]
    [ServiceKnownType(typeof(VehicleFileHandler))]
    [ServiceContract]
    public interface IFileStreamingService
    {
        [OperationContract]
        long UploadFile(Stream stream);
        
        [OperationContract]
        Stream DownloadFile(FileHandler fileHandler);

        [OperationContract]
        Stream DownloadFileThumbnail(FileHandler fileHandler);
    }
}
