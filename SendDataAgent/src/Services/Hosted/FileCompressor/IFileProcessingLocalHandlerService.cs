using SendDataAgent.Services.Hosted.FileCompressor.Dto;
using SendDataAgent.Services.Portal;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SendDataAgent.Services.Hosted.FileCompressor
{
    /// <summary>
    /// Represents a service capable to compress using lzma algorithm a given list of files and process index correlated to this list in a single txt file.
    /// </summary>
    public interface IFileProcessingLocalHandlerService
    {
        /// <summary>
        /// Compress a file to a zip file of results and a text file containing all the result documents list.
        /// </summary>
        /// <param name="file"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        Task<(bool Success, string Message, FileInfo ZipFile, List<string> NestedFiles)> CompressResultSet(FileInfo File, CancellationToken token);
        /// <summary>
        /// Retrieves the file storage directory.
        /// </summary>
        /// <returns></returns>
        string GetFileStorageDirectory();
        /// <summary>
        /// Compress a given list of files to a zip file of results and a text file containing all the result documents list using the given option parameters to process the file compression.
        /// </summary>
        /// <param name="files"></param>
        /// <param name="token"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        Task<(bool Success, string Message, FileInfo ZipFile, List<string> NestedFiles)> CompressResultSet(List<FileInfo> files, CancellationToken token, CompressResultSetOptions options);
        /// <summary>
        /// Transmit file
        /// </summary>
        /// <param name="jobExecutionId"></param>
        /// <param name="zipFile"></param>
        /// <param name="textFile"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        Task<(bool Success, string Message, UploadMethodType? type)> TransmitFileAndConfirm(string jobExecutionId, FileInfo zipFile, List<string> textFile, CancellationToken token);
        /// <summary>
        /// Transmit file
        /// </summary>
        /// <param name="jobExecutionId"></param>
        /// <param name="zipFile"></param>
        /// <param name="textFile"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        Task<(bool Success, string Message, UploadMethodType? type)> TransmitFileAndConfirm(string jobExecutionId, FileInfo zipFile, FileInfo textFile, CancellationToken token);
    }
}
