/*
 * Packs local files into a zip archive, uploads it, and confirms the upload so the server can
 * match it to a job execution. CompressResultSet writes every given file as an entry and records
 * each entry name in the same order. It then deletes the source files unless told to keep them.
 * TransmitFileAndConfirm sends the zip through the transfer service and passes the server-side
 * file name, the execution id and the entry names to the web handler for confirmation. The storage
 * directory is resolved against the process's current directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SendDataAgent.Configurations.Interfaces;
using SendDataAgent.Services.Hosted.FileCompressor.Dto;
using SendDataAgent.Services.Portal;
using SendDataAgent.Utils;
using System.IO.Compression;

namespace SendDataAgent.Services.Hosted.FileCompressor
{
    public class FileProcessingLocalHandlerService : IFileProcessingLocalHandlerService
    {
        private readonly IFileProcessingWebHandlerService _fileProcessingWebHandlerService;
        private readonly IFileTransferService _fileTransferService;
        private readonly IFileSystemConfiguration _fileSystemConfiguration;
        private readonly Serilog.ILogger _logger;

        public FileProcessingLocalHandlerService(IFileProcessingWebHandlerService fileProcessingWebHandlerService,
                IFileTransferService fileTransferService,
                IFileSystemConfiguration fileSystemConfiguration, Serilog.ILogger logger)
        {
            _fileProcessingWebHandlerService = fileProcessingWebHandlerService;
            _fileTransferService = fileTransferService;
            _fileSystemConfiguration = fileSystemConfiguration;
            _logger = logger;
        }

        public async Task<(bool Success, string Message, FileInfo? ZipFile, List<string> NestedFiles)> CompressResultSet(FileInfo file, CancellationToken token)
        {
            // The zip path is the text file's path with ".txt" replaced by ".zip", so
            // /data/out.txt becomes /data/out.zip. The originals are deleted because
            // keepOriginalFile defaults to false.
            return await CompressResultSet(new List<FileInfo> { file }, token, new CompressResultSetOptions() { zipName = file.FullName.Replace(".txt", ".zip") });
        }

        public async Task<(bool Success, string Message, FileInfo ZipFile, List<string> NestedFiles)> CompressResultSet(List<FileInfo> files, CancellationToken token, CompressResultSetOptions options)
        {
            _logger.Information("Inicio processo de Compactação dos Dados.");

            try
            {
                var NestedFiles = new List<string>();

                // The cancellation token only stops the work from starting; once zipping begins it
                // runs to completion or fails.
                await Task.Run(() =>
                {
                    // ZipFile.Open in Create mode fails if a file already exists at zipName, and
                    // that failure ends up as the failure tuple below.
                    using (ZipArchive zip = ZipFile.Open(options.zipName, ZipArchiveMode.Create))
                    {
                        foreach (var file in files)
                        {
                            var nestedFileName = file.Name;

                            // With generated names each entry becomes a new GUID plus the original
                            // extension, so two files with the same name can coexist in one
                            // archive.
                            if (options.generateFileNames)
                                nestedFileName = $"{Guid.NewGuid()}{file.Extension}";

                            NestedFiles.Add(nestedFileName);
                            zip.CreateEntryFromFile(file.FullName, nestedFileName);
                        }
                    }
                }, token);

                var zipInfo = new FileInfo(options.zipName);
                _logger.Information("Dados Compactados com Sucesso (" + zipInfo.Length.ToHumanSize() + ")");

                return (true, null, zipInfo, NestedFiles);
            }
            catch (Exception ex)
            {
                // On failure both the zip info and the entry list are null.
                return (false, "Erro ao Compactar dados a serem enviados ao Portal - " + ex.Message, null, null);
            }
            finally
            {
                // This runs after success and failure alike, so unless keepOriginalFile is set the
                // source files are gone even when zipping failed.
                if (options.keepOriginalFile == false)
                {
                    foreach (var file in files)
                    {
                        file.Delete();
                    }
                }
            }
        }

        public async Task<(bool Success, string Message, UploadMethodType? type)> TransmitFileAndConfirm(string jobExecutionId, FileInfo zipFile, FileInfo textFile, CancellationToken token)
        {
            return await TransmitFileAndConfirm(jobExecutionId, zipFile, new List<string> { textFile.Name }, token);
        }

        public async Task<(bool Success, string Message, UploadMethodType? type)> TransmitFileAndConfirm(string jobExecutionId, FileInfo zipFile, List<string> textFile, CancellationToken token)
        {

            _logger.Information("inicio do processo de envio de dados para api");
            var fileTransferResult = await _fileTransferService.TransmitFileAsync(zipFile, token);

            if (!fileTransferResult.success)
            {
                return (false, fileTransferResult.message, null);
            }


            (bool Success, string Message)? confirmFileHandlerResult = null;

            // Exactly one name uses the single-name confirmation; zero or several names use the
            // list form.
            if (textFile.Count == 1)
            {
                confirmFileHandlerResult = await _fileProcessingWebHandlerService.ConfirmFileAsync(fileTransferResult.serverfilename, jobExecutionId, textFile.First(), token);
            }
            else
            {
                confirmFileHandlerResult = await _fileProcessingWebHandlerService.ConfirmFileAsync(fileTransferResult.serverfilename, jobExecutionId, textFile, token);
            }

            // Only an explicit false counts as a rejected confirmation.
            if (confirmFileHandlerResult?.Success == false)
            {
                return (false, confirmFileHandlerResult?.Message, null);
            }


            return (true, null, fileTransferResult.method.Value);
        }


        public string GetFileStorageDirectory()
        {
            // This is plain concatenation with '/', so /app plus files gives /app/files.
            return Directory.GetCurrentDirectory() + '/' + _fileSystemConfiguration.ArmazenamentoDeArquivos;
        }

    }
}
