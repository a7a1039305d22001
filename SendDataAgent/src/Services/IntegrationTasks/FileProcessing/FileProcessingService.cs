/*
 * Picks files under a configured folder that still have the Archive attribute set, turns Excel
 * files into CSV or reads CSV files, zips the result, transmits the zip, closes the process on the
 * server, and then clears the Archive attribute on the source files so later runs skip them.
 * Execute stores the request in a field that every helper reads, so the helpers only work after
 * Execute has set it. Each stage reports failure by throwing IntegrationTaskProcessingException,
 * and cancellation is checked between stages the same way. When nothing is found or nothing can be
 * read, the server gets a no-file close and Execute returns early. Progress goes out over SignalR,
 * tagged with the job execution id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SendDataAgent.Exceptions;
using SendDataAgent.Services.Hosted.CsvRunner;
using SendDataAgent.Services.Hosted.ExcelProcessing;
using SendDataAgent.Services.Hosted.FileCompressor;
using SendDataAgent.Services.Hosted.FileCompressor.Dto;
using SendDataAgent.Services.Hosted.SignalR;
using SendDataAgent.Services.Hosted.SignalR.Dto;
using SendDataAgent.Services.IntegrationTasks.FileProcessing.Dto;
using SendDataAgent.Services.Portal;
using static SendDataAgent.Services.IntegrationTasks.DataBaseProccesing.Dto.JobExecutionRequest;
using Serilog;

namespace SendDataAgent.Services.IntegrationTasks.FileProcessing
{
    public class FileProcessingService : IFileProcessingService
    {
        private readonly IExcelProcessingService _excelProcessingService;
        private readonly ICsvRunnerService _csvRunnerService;
        private readonly IFileProcessingWebHandlerService _fileProcessingWebHandlerService;
        private readonly IFileProcessingLocalHandlerService _fileProcessingLocalHandlerService;
        private readonly ISignalrConnectionClient _signalrConnectionClient;
        private readonly ILogger _logger;

        /// <summary>
        /// Each Execute call overwrites this, and the helpers, CheckAndLogCancelation and
        /// _createLog all read the run's job ids and token from it.
        /// </summary>
        private FileExecutionParams _executionParameters;

        public FileProcessingService(IExcelProcessingService excelProcessingService, IFileProcessingWebHandlerService fileProcessingWebHandlerService, IFileProcessingLocalHandlerService fileProcessingLocalHandlerService, ISignalrConnectionClient signalrConnectionClient, ILogger logger, ICsvRunnerService csvRunnerService)
        {
            _excelProcessingService = excelProcessingService;
            _fileProcessingWebHandlerService = fileProcessingWebHandlerService;
            _fileProcessingLocalHandlerService = fileProcessingLocalHandlerService;
            _signalrConnectionClient = signalrConnectionClient;
            _logger = logger;
            _csvRunnerService = csvRunnerService;
        }

        public async Task Execute(FileExecutionParams request)
        {
            // This must come first, because the cancellation check and every helper read the field
            // rather than taking the request as an argument.
            _executionParameters = request;
            CheckAndLogCancelation();

            var files = await _handleFileSeek(request.JobExecutionRequest.RootFilePath, request.JobExecutionRequest.FileMask, request.JobExecutionRequest.IsRecursive);
            // A null result means _handleFileSeek has already sent the no-file close to the
            // server, so nothing is left to do.
            if (files == null || files.Count == 0)
                return;

            CheckAndLogCancelation();
            var (fileInfos, generateFileNames, deleteFilesAfterCompression) = await _handleFileRead(request.JobExecutionRequest.FileType, files, request.JobExecutionRequest.TabMask);
            // An empty list means _handleFileRead has already sent the no-file close.
            if (fileInfos == null || fileInfos.Count == 0)
                return;

            CheckAndLogCancelation();
            var (zipFile, txtFiles) = await _handleFileCompression(fileInfos, generateFileNames, deleteFilesAfterCompression);

            CheckAndLogCancelation();
            await _handleFileTransmission(zipFile, txtFiles);

            CheckAndLogCancelation();
            // The server is closed only after transmission succeeded, because any failure before
            // this point throws and skips it.
            await _handleCloseProcess();

            // Archiving comes last, so if any earlier stage throws, the source files keep their
            // Archive flag and the next run picks them up again.
            await _handleFileArchiving(files);
            _logger.Information("fim da operação de leitura de arquivos.");
        }

        private async Task _handleFileArchiving(List<FileInfo> files)
        {
            foreach (FileInfo file in files)
            {
                _markFileAsArchived(file);
            }
        }

        private async Task<List<FileInfo>> _handleFileSeek(string rootPath, string fileMask, bool isRecursive)
        {
            // A missing root folder is treated as a configuration error and throws, not as a run
            // with no files.
            var rootDirectoryInfo = new DirectoryInfo(rootPath);

            if (!rootDirectoryInfo.Exists)
            {
                string message = $"O Diretório configurado ({rootPath}) não existe no ambiente de Execução do Agente.";
                _logger.Error(message);
                throw new IntegrationTaskProcessingException(message);
            }

            // Only files that still have the Archive flag are taken, at most 100 per run. For
            // example, 250 matching files give 100 now, and the other 150 keep their flag for
            // later runs.
            var files = rootDirectoryInfo.GetFiles(fileMask, (isRecursive == true ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
           .ToList().Where(f => f.Attributes.HasFlag(FileAttributes.Archive)).Take(100).ToList();


            // This status is sent even when the count is zero, before the no-file close below.
            await _signalrConnectionClient.SendStatus(_createLog($"Encontrados {files.Count} arquivo(s) com a mascara configurada"));
            if (files != null && files.Count != 0)
            {

                return files;
            }

            // With no files, the server is told the run had nothing, and the null return makes
            // Execute stop.
            var (processCloseSuccess, processCloseMessage) = await _fileProcessingWebHandlerService.CloseSendAgentProcessNoFileAsync(_executionParameters.JobExecutionRequest.JobExecution, _executionParameters.CancellationToken);
            if (!processCloseSuccess)
            {
                throw new IntegrationTaskProcessingException(processCloseMessage);
            }
            return null;
        }

        private async Task _handleFileTransmission(FileInfo compressedFile, List<string> txtFiles)
        {
            try
            {
                // The zip is deleted right after the call returns, whether or not the transmission
                // succeeded.
                var (isTransmitSuccess, transmitError, transmitedBy) = await _fileProcessingLocalHandlerService.TransmitFileAndConfirm(_executionParameters.JobExecutionRequest.JobExecution, compressedFile, txtFiles, _executionParameters.CancellationToken);
                compressedFile.Delete();
                if (!isTransmitSuccess)
                {
                    throw new IntegrationTaskProcessingException(transmitError);
                }
                await _signalrConnectionClient.SendStatus(_createLog($"Finalizado envio dos dados para a api - utilizando o método {transmitedBy}"));
            }
            catch (Exception ex)
            {
                // This catch also wraps the exception thrown above, so every transmission failure
                // reaches the caller prefixed with the job id and the execution id.
                throw new IntegrationTaskProcessingException($"Não foi possivel enviar os dados para o servidor - tarefa {_executionParameters.JobExecutionRequest.JobId} - execução {_executionParameters.JobExecutionRequest.JobExecution} {ex.Message}", ex);
            }
        }

        private async Task<(FileInfo CompressedFile, List<string> TxtFiles)> _handleFileCompression(List<FileInfo> files, bool generateFileNames, bool deleteFilesAfterCompression)
        {
            // A GUID name keeps each run's zip from clashing with another one.
            var filename = System.Guid.NewGuid().ToString() + ".zip";
            await _signalrConnectionClient.SendStatus(_createLog($"Iniciando a compressão dos arquivo(s)."));

            // keepOriginalFile is the inverse of the read stage's delete flag. Excel-generated
            // CSVs are always removed, and for CSV input the reader decides.
            var (zipFileSuccess, zipFileMessage, zipFile, txtFiles) = await _fileProcessingLocalHandlerService.CompressResultSet(files, _executionParameters.CancellationToken, new CompressResultSetOptions { zipName = filename, generateFileNames = generateFileNames, keepOriginalFile = !deleteFilesAfterCompression });
            if (!zipFileSuccess)
            {
                throw new IntegrationTaskProcessingException(zipFileMessage);
            }
            await _signalrConnectionClient.SendStatus(_createLog($"Compressão dos arquivo(s) finalizada."));

            return (zipFile, txtFiles);
        }

        /// <summary>
        /// Returns the files to compress, whether the compressor must generate names for them, and
        /// whether it should delete them after zipping.
        /// </summary>
        private async Task<(List<FileInfo>, bool, bool)> _handleFileRead(int type, List<FileInfo> files, string tabMask)
        {
            var generateFileNames = false;
            var deleteFilesAfterCompression = false;
            List<FileInfo> result = null;

            switch (type)
            {
                case (int)JobExcutionFileType.Excel:
                    result = new List<FileInfo>();
                    foreach (var file in files)
                    {
                        // Each workbook is converted using tabMask. One failed conversion aborts
                        // the whole run, while a null file with no error is simply left out.
                        var (excelSuccess, excelMessage, csvFile) = await _excelProcessingService.ReadFile(file.FullName, tabMask);
                        if (!excelSuccess)
                            throw new IntegrationTaskProcessingException(excelMessage);
                        if (csvFile != null)
                            result.Add(csvFile);
                    }
                    generateFileNames = false; // Excel Files will already have names
                    deleteFilesAfterCompression = true;
                    break;
                case (int)JobExcutionFileType.Csv:
                    (result, deleteFilesAfterCompression) = _csvRunnerService.ReadCsvFiles(files, _executionParameters.JobExecutionRequest.Encoding);
                    generateFileNames = true; // CSV Files will not have names, we must generate something
                    break;
                default:
                    // Any file type other than Excel or Csv stops the run.
                    throw new IntegrationTaskProcessingException("Tipo de arquivo ainda não suportado");
            }

            await _signalrConnectionClient.SendStatus(_createLog($"Dos {files.Count} arquivo(s) encontrados, foi possivel extrair dados de {result.Count} arquivo(s)."));

            // When no data could be extracted, the no-file close is sent here, and the empty list
            // still returned makes Execute stop.
            if (result == null || result.Count == 0)
            {
                var (processCloseSuccess, processCloseMessage) = await _fileProcessingWebHandlerService.CloseSendAgentProcessNoFileAsync(_executionParameters.JobExecutionRequest.JobExecution, _executionParameters.CancellationToken);
                if (!processCloseSuccess)
                {
                    throw new IntegrationTaskProcessingException(processCloseMessage);
                }
            }

            return (result, generateFileNames, deleteFilesAfterCompression);
        }


        /// <summary>
        /// Sends the normal end-of-run close. A failure throws with the job and execution ids,
        /// which also prevents the archiving step.
        /// </summary>
        private async Task _handleCloseProcess()
        {
            var (sucess, message) = await _fileProcessingWebHandlerService.CloseSendAgentProcessAsync(_executionParameters.JobExecutionRequest.JobExecution, _executionParameters.CancellationToken);
            if (!sucess)
            {
                throw new IntegrationTaskProcessingException($"Não foi possivel enviar o sinal de fechamento para o servidor - tarefa {_executionParameters.JobExecutionRequest.JobId} - execução {_executionParameters.JobExecutionRequest.JobExecution} {message}");
            }
        }

        /// <summary>
        /// Throwing instead of returning a flag is what aborts Execute's sequence at whichever
        /// stage is next.
        /// </summary>
        private void CheckAndLogCancelation()
        {
            string message = $"Requisitado o cancelamento da tarefa";
            if (_executionParameters.CancellationToken.IsCancellationRequested)
            {
                _logger.Information(message);
                throw new IntegrationTaskProcessingException(message);
            }
        }

        private SendDataAgentAttemptLog _createLog(string msg)
        {
            return new SendDataAgentAttemptLog
            {
                JobExecutionId = _executionParameters.JobExecutionRequest.JobExecution,
                AgentLogText = msg
            };
        }

        private void _markFileAsArchived(FileInfo file)
        {
            // The attributes are read from disk again rather than from the FileInfo's cached
            // value, so only the Archive bit changes.
            FileAttributes attributes = File.GetAttributes(file.FullName);
            attributes = _removeAttribute(attributes, FileAttributes.Archive);
            File.SetAttributes(file.FullName, attributes);
        }

        /// <summary>
        /// Clears the given bits with a bitwise AND against their complement. For example,
        /// Archive|ReadOnly becomes ReadOnly.
        /// </summary>
        private static FileAttributes _removeAttribute(FileAttributes attributes, FileAttributes attributesToRemove)
            => attributes & ~attributesToRemove;

    }
}
