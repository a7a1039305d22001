using System.IO;
using System.Threading.Tasks;

namespace SendDataAgent.Services.Hosted.ExcelProcessing
{
    /// <summary>
    /// Represents an excel processing service, capable to scan an excel document and process each tab separatedly in a csv file.
    /// </summary>
    public interface IExcelProcessingService
    {
        /// <summary>
        /// Reads a file and process all comma ',' tabbed '\t' and line splitted content to csv file.
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        Task<(bool, string, FileInfo)> ReadFile(string filePath
            , string TabMask);
    }
}
