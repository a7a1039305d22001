using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CsvHelper;
using CsvHelper.Configuration;
using OfficeOpenXml;
using SendDataAgent.Exceptions;
using SendDataAgent.Extensions;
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
        private readonly IFileProcessingWebHandlerService _fileProcessingWebHandlerService;
        private readonly IFileProcessingLocalHandlerService _fileProcessingLocalHandlerService;
        private readonly ISignalrConnectionClient _signalrConnectionClient;
        private readonly ILogger _logger;

        private FileExecutionParams _executionParameters;

        public FileProcessingService(IExcelProcessingService excelProcessingService, IFileProcessingWebHandlerService fileProcessingWebHandlerService, IFileProcessingLocalHandlerService fileProcessingLocalHandlerService, ISignalrConnectionClient signalrConnectionClient, ILogger logger)
        {
            _excelProcessingService = excelProcessingService;
            _fileProcessingWebHandlerService = fileProcessingWebHandlerService;
            _fileProcessingLocalHandlerService = fileProcessingLocalHandlerService;
            _signalrConnectionClient = signalrConnectionClient;
            _logger = logger;
        }

        public async Task Execute(FileExecutionParams request)
        {
            _executionParameters = request;
            CheckAndLogCancelation();

            var files = await _handleFileSeek(request.JobExecutionRequest.RootFilePath, request.JobExecutionRequest.FileMask, request.JobExecutionRequest.IsRecursive);
            if (files == null || files.Count == 0)
                return;

            CheckAndLogCancelation();
            var (fileInfos, generateFileNames, deleteFilesAfterCompression) = await _handleFileRead(request.JobExecutionRequest.FileType, files, request.JobExecutionRequest.TabMask);
            if (fileInfos == null || fileInfos.Count == 0)
                return;

            CheckAndLogCancelation();
            var (zipFile, txtFiles) = await _handleFileCompression(fileInfos, generateFileNames, deleteFilesAfterCompression);

            CheckAndLogCancelation();
            await _handleFileTransmission(zipFile, txtFiles);

            CheckAndLogCancelation();
            await _handleCloseProcess();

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
            var rootDirectoryInfo = new DirectoryInfo(rootPath);

            if (!rootDirectoryInfo.Exists)
            {
                string message = $"O Diretório configurado ({rootPath}) não existe no ambiente de Execução do Agente.";
                _logger.Error(message);
                throw new IntegrationTaskProcessingException(message);
            }

            var files = rootDirectoryInfo.GetFiles(fileMask, (isRecursive == true ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
           .ToList().Where(f => f.Attributes.HasFlag(FileAttributes.Archive)).Take(100).ToList();


            await _signalrConnectionClient.SendStatus(_createLog($"Encontrados {files.Count} arquivo(s) com a mascara configurada"));
            if (files != null && files.Count != 0)
            {

                return files;
            }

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
                throw new IntegrationTaskProcessingException($"Não foi possivel enviar os dados para o servidor - tarefa {_executionParameters.JobExecutionRequest.JobId} - execução {_executionParameters.JobExecutionRequest.JobExecution} {ex.Message}", ex);
            }
        }

        private async Task<(FileInfo CompressedFile, List<string> TxtFiles)> _handleFileCompression(List<FileInfo> files, bool generateFileNames, bool deleteFilesAfterCompression)
        {
            var filename = System.Guid.NewGuid().ToString() + ".zip";
            await _signalrConnectionClient.SendStatus(_createLog($"Iniciando a compressão dos arquivo(s)."));

            var (zipFileSuccess, zipFileMessage, zipFile, txtFiles) = await _fileProcessingLocalHandlerService.CompressResultSet(files, _executionParameters.CancellationToken, new CompressResultSetOptions { zipName = filename, generateFileNames = generateFileNames, keepOriginalFile = !deleteFilesAfterCompression });
            if (!zipFileSuccess)
            {
                throw new IntegrationTaskProcessingException(zipFileMessage);
            }
            await _signalrConnectionClient.SendStatus(_createLog($"Compressão dos arquivo(s) finalizada."));

            return (zipFile, txtFiles);
        }

        private async Task<(List<FileInfo>, bool, bool)> _handleFileRead(int type, List<FileInfo> files, string tabMask)
        {
            var generateFileNames = false;
            var deleteFilesAfterCompression = false;
            List<FileInfo> result = null;

            switch (type)
            {
                case (int)JobExcutionFileType.Excel:
                    result = _readExcelFilesAndConvertToCsv(files, tabMask);
                    generateFileNames = false; // Excel Files will already have names
                    deleteFilesAfterCompression = true;
                    break;
                case (int)JobExcutionFileType.Csv:
                    (result, deleteFilesAfterCompression) = _readCsvFiles(files);
                    generateFileNames = true; // CSV Files will not have names, we must generate something
                    break;
                default:
                    throw new IntegrationTaskProcessingException("Tipo de arquivo ainda não suportado");
            }

            await _signalrConnectionClient.SendStatus(_createLog($"Dos {files.Count} arquivo(s) encontrados, foi possivel extrair dados de {result.Count} arquivo(s)."));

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


        private (List<FileInfo>, bool) _readCsvFiles(List<FileInfo> files)
        {
            List<FileInfo> result = new List<FileInfo>();

            var binaryFilesNames = files.Where(x => x.IsBinary(IsBinaryChecking.Text)).Select(x => x.Name).ToList();
            if (binaryFilesNames.Any())
            {
                throw new System.Exception("Foram Detectados arquivos em um formato não suportado na leitura de CSV, os arquivos " + string.Join(", ", binaryFilesNames) + " foi indentificado como binario");
            }

            if (_executionParameters.JobExecutionRequest.Encoding == EncodingType.Default || _executionParameters.JobExecutionRequest.Encoding == EncodingType.UTF8)
            {
                return (files, false);
            }

            var inputEncoding = _getSystemEncoding(_executionParameters.JobExecutionRequest.Encoding);

            foreach (FileInfo file in files)
            {
                string fileTempPath = file.Directory.FullName + "/" + file.Name + $"_converted" + file.Extension;
                using (StreamReader inputStream = new StreamReader(file.FullName, inputEncoding))
                {
                    using (StreamWriter outputStream = new StreamWriter(fileTempPath, false, Encoding.UTF8))
                    {
                        char[] buffer = new char[4096];
                        int bytesRead = 0;
                        while ((bytesRead = inputStream.Read(buffer, 0, buffer.Length)) != 0)
                        {
                            outputStream.Write(buffer, 0, bytesRead);
                        }
                    }
                }
                result.Add(new FileInfo(fileTempPath));
            }

            return (result, true);
        }

        private async Task _handleCloseProcess()
        {
            var (sucess, message) = await _fileProcessingWebHandlerService.CloseSendAgentProcessAsync(_executionParameters.JobExecutionRequest.JobExecution, _executionParameters.CancellationToken);
            if (!sucess)
            {
                throw new IntegrationTaskProcessingException($"Não foi possivel enviar o sinal de fechamento para o servidor - tarefa {_executionParameters.JobExecutionRequest.JobId} - execução {_executionParameters.JobExecutionRequest.JobExecution} {message}");
            }
        }

        private Encoding _getSystemEncoding(EncodingType encodingType)
        {
            switch (encodingType)
            {
                case EncodingType.ASCII:
                    break;
                case EncodingType.UTF8:
                    break;
                case EncodingType.UCS2:
                    return Encoding.UTF32;
                case EncodingType.UTF8_BIN:
                    break;
                default:
                    break;
            }
            return Encoding.UTF8;
        }
        private void CheckAndLogCancelation()
        {
            string message = $"Requisitado o cancelamento da tarefa";
            if (_executionParameters.CancellationToken.IsCancellationRequested)
            {
                _logger.Information(message);
                throw new IntegrationTaskProcessingException(message);
            }
        }

        private DataTable _getFileDataTable(FileInfo internalFilePath, string tabMask)
        {
            using (ExcelPackage excelPackage = new ExcelPackage(internalFilePath))
            {
                return _excelPackageToDataTable(excelPackage);
            }
        }

        private List<FileInfo> _readExcelFilesAndConvertToCsv(List<FileInfo> files, string tabMask)
        {
            List<FileInfo> result = new List<FileInfo>();

            foreach (FileInfo file in files)
            {
                DataTable dataTablesFound = _getFileDataTable(file, tabMask);
                var csvOutputFile = _generateCsvFromDatatable(dataTablesFound);
                if (csvOutputFile != null)
                {
                    result.Add(csvOutputFile);
                }
            }

            return result;
        }

        private FileInfo _generateCsvFromDatatable(DataTable dataTable)
        {
            if (dataTable.Rows.Count == 0 || dataTable.Columns.Count == 0)
            {
                return null;
            }
            var path = string.Format("{0}/{1}.txt", _fileProcessingLocalHandlerService.GetFileStorageDirectory(), System.Guid.NewGuid());
            if (!Directory.Exists(_fileProcessingLocalHandlerService.GetFileStorageDirectory()))
            {
                Directory.CreateDirectory(_fileProcessingLocalHandlerService.GetFileStorageDirectory());
            }

            using (StreamWriter streamWriter = File.CreateText(path))
            {
                var config = new CsvConfiguration(new CultureInfo("pt-BR"))
                {
                    Delimiter = "|",
                };

                CsvWriter csvWriter = new CsvWriter(streamWriter, config);

                for (int i = 0; i < dataTable.Columns.Count; i++)
                {
                    csvWriter.WriteField(dataTable.Columns[i].ColumnName);
                }
                csvWriter.NextRecord();

                foreach (DataRow row in dataTable.Rows)
                {
                    foreach (DataColumn dataColumn in dataTable.Columns)
                    {
                        csvWriter.WriteField(row[dataColumn]);
                        if (_executionParameters.CancellationToken.IsCancellationRequested)
                            break;
                    }
                    csvWriter.NextRecord();
                }
            }
            return new FileInfo(path);
        }

        private SendDataAgentAttemptLog _createLog(string msg)
        {
            return new SendDataAgentAttemptLog
            {
                JobExecutionId = _executionParameters.JobExecutionRequest.JobExecution,
                AgentLogText = msg
            };
        }

        private static DataTable _excelPackageToDataTable(ExcelPackage excelPackage)
        {
            var result = new DataTable();

            if (excelPackage.Workbook.Worksheets.Count == 0)
            {
                throw new System.Exception("A planilha informada, foi encontrada porem esta vazia.");
            }

            ExcelWorksheet firstWorkSheet = excelPackage.Workbook.Worksheets.First();

            if (firstWorkSheet.Dimension == null)
            {
                return result;
            }

            List<string> headers = new List<string>();
            int cellCounter = 1;
            foreach (var firstRowCell in firstWorkSheet.Cells[1, 1, 1, firstWorkSheet.Dimension.End.Column])
            {
                string columnName = firstRowCell.Text.Trim();
                if (firstRowCell.Start.Column != cellCounter)
                {
                    headers.Add($"Header_{cellCounter}");
                    result.Columns.Add($"Header_{cellCounter}");
                    cellCounter++;
                }

                headers.Add(columnName);

                var duplicates = headers.Count(x => x.Equals(columnName));
                if (duplicates > 1)
                {
                    columnName = $"{columnName}_{duplicates}";
                }

                result.Columns.Add(columnName);
                cellCounter++;
            }

            for (var rowsStartCounter = 2; rowsStartCounter <= firstWorkSheet.Dimension.End.Row; rowsStartCounter++)
            {
                ExcelRange wsRow = firstWorkSheet.Cells[rowsStartCounter, 1, rowsStartCounter, firstWorkSheet.Dimension.End.Column];
                DataRow dataRow = result.NewRow();
                foreach (var cell in wsRow)
                {
                    dataRow[cell.Start.Column - 1] = cell.Text;
                }

                result.Rows.Add(dataRow);
            }

            return result;
        }

        private void _markFileAsArchived(FileInfo file)
        {
            FileAttributes attributes = File.GetAttributes(file.FullName);
            attributes = _removeAttribute(attributes, FileAttributes.Archive);
            File.SetAttributes(file.FullName, attributes);
        }

        private static FileAttributes _removeAttribute(FileAttributes attributes, FileAttributes attributesToRemove)
            => attributes & ~attributesToRemove;

    }
}
