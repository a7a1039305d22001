using SendDataAgent.Configurations.Interfaces;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SendDataAgent.Services.Portal
{
    /// <summary>
    /// Promptly defines available transmission methods
    /// </summary>
    public enum UploadMethodType
    {
        TUS = 1,
        FileStorage = 2
    }
    /// <summary>
    /// Represents a service to transfer files to Cosmos Hub.
    /// </summary>
    public interface IFileTransferService
    {
        /// <summary>
        /// Transmit the file throughout one available method.
        /// </summary>
        /// <param name="file"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<(bool success, string message, string serverfilename, UploadMethodType? method)> TransmitFileAsync(FileInfo file, CancellationToken cancellationToken);
    }
}
