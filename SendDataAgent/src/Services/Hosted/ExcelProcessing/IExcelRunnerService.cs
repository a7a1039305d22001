/*
 * Contract for turning Excel files into delimited text files, honoring cancellation.
 */
namespace SendDataAgent.Services.Hosted.ExcelProcessing;

public interface IExcelRunnerService
{
    public List<FileInfo> ReadExcelFilesAndConvertToCsv(
        List<FileInfo> files, 
        string tabMask, 
        CancellationToken cancellationToken);
}
