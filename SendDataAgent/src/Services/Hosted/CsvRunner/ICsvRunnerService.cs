/*
 * Contract for checking CSV files and re-encoding them to UTF-8, returning the files to read and
 * whether conversion happened.
 */
using SendDataAgent.Services.IntegrationTasks.DataBaseProccesing.Dto;
using static SendDataAgent.Services.IntegrationTasks.DataBaseProccesing.Dto.JobExecutionRequest;

namespace SendDataAgent.Services.Hosted.CsvRunner;

public interface ICsvRunnerService
{
    public (List<FileInfo> files, bool converted) ReadCsvFiles(List<FileInfo> files, EncodingType encodingType);
}
