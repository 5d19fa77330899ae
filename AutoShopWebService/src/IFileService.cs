using System.Collections.Generic;
using System.ServiceModel;

namespace AutoShopWebService
{
    /// <summary>
    /// Metadata and deletion for stored files; the file bytes go through IFileStreamingService.
    /// </summary>
    [ServiceContract]
    public interface IFileService
    {
        /// <summary>
        /// Updates/Adds new file metadata to the server.
        /// </summary>
        /// <param name="fileHandler"></param>
        /// <returns></returns>
        [OperationContract]
        long UpdateFileMetadata(FileHandler fileHandler);

        /// <summary>
        /// Delete file from server.
        /// </summary>
        /// <param name="fileHandler"></param>
        /// <returns></returns>
        [OperationContract]
        bool DeleteFile(FileHandler fileHandler);

        /// <summary>
        /// Gets list of files associated with the given vehicle.
        /// </summary>
        /// <param name="vehicleId">Vehicle ID</param>
        /// <returns></returns>
        [OperationContract]
        List<FileHandler> GetFileListByVehicle(string vehicleId);
    }
}
