/*
 * Runs one database extraction job from start to finish. It checks the scheduled end time, runs
 * the command, streams the rows to a pipe-delimited text file, compresses that file, transmits it
 * and sends a close signal to the portal. Execute stores the request in _executionParameters,
 * which every helper reads, so each helper relies on Execute having set it first. Progress goes
 * out through the SignalR client's SendStatus. Most stages wrap failures in
 * IntegrationTaskProcessingException. Between stages CheckAndLogCancelation throws when the token
 * is cancelled, so cancellation surfaces to the caller as an exception.
 */
using CsvHelper;
using CsvHelper.Configuration;
using Newtonsoft.Json.Linq;
using SendDataAgent.Configurations.Interfaces;
using SendDataAgent.Exceptions;
using SendDataAgent.Services.Hosted.Cryptography;
using SendDataAgent.Services.Hosted.DatabaseRunner;
using SendDataAgent.Services.Hosted.DatabaseRunner.DTO;
using SendDataAgent.Services.Hosted.FileCompressor;
using SendDataAgent.Services.Hosted.SignalR;
using SendDataAgent.Services.Hosted.SignalR.Dto;
using SendDataAgent.Services.IntegrationTasks.DataBaseProccesing.Dto;
using SendDataAgent.Services.Portal;
using SendDataAgent.Utils;
using Serilog;
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;

namespace SendDataAgent.Services.IntegrationTasks.DataBaseProccesing
{
    public class DatabaseProcessingService : IDatabaseProcessingService
    {
        private readonly ICryptographyService _cryptographyService;
        private readonly ISignalrConnectionClient _signalrConnectionClient;
        private readonly IFileSystemConfiguration _fileSystemConfiguration;
        private readonly IUserConfiguration _userConfiguration;
        private readonly ILogger _logger;
        private readonly IFileProcessingWebHandlerService _fileProcessingHandlerService;
        private readonly IDatabaseRunnerService _databaseRunnerService;
        private readonly IFileProcessingLocalHandlerService _fileProcessingLocalHandlerService;
        private readonly IFileTransferService _fileTransferService;

        /// <summary>
        /// Holds the request and token of the current run; Execute overwrites it on each call and
        /// every helper below reads it.
        /// </summary>
        private DatabaseExecutionParams _executionParameters;

        public DatabaseProcessingService(
            ILogger logger,
            IFileSystemConfiguration fileSystemConfiguration,
            IUserConfiguration userConfiguration,
            ICryptographyService cryptographyService,
            ISignalrConnectionClient signalrConnectionClient,
            IFileProcessingWebHandlerService fileProcessingWebHandlerService,
            IDatabaseRunnerService databaseRunnerService,
            IFileProcessingLocalHandlerService fileProcessingLocalHandlerService,
            IFileTransferService fileTransferService
        )
        {
            _logger = logger;
            _fileProcessingHandlerService = fileProcessingWebHandlerService;
            _databaseRunnerService = databaseRunnerService;
            _fileProcessingLocalHandlerService = fileProcessingLocalHandlerService;
            _fileTransferService = fileTransferService;
            _fileSystemConfiguration = fileSystemConfiguration;
            _userConfiguration = userConfiguration;
            _cryptographyService = cryptographyService;
            _signalrConnectionClient = signalrConnectionClient;
        }

        /// <summary>
        /// There are two quiet exits. An expired schedule returns after an error status has been
        /// sent. An empty result returns after the no-file close has been sent. Every other failure
        /// is thrown, and _handleCloseProcess runs only after transmission has succeeded.
        /// </summary>
        public async Task Execute(DatabaseExecutionParams dataBaseExecutionParams)
        {
            _executionParameters = dataBaseExecutionParams;

            // False means the deadline has passed; the hub has already been told and nothing else
            // runs.
            if (!await _handleExecutionValidation())
                return; //fluxo para quando o horario agendado ja passou

            CheckAndLogCancelation();

            // Null means the query returned no data rows; the portal was already closed with no
            // file inside _handleDatabaseExecution.
            var resultSetFileLocation = await _handleDatabaseExecution();

            if (resultSetFileLocation is null)
                return; //fluxo para quando não ha nenhum tipo de resultado da execução do banco

            CheckAndLogCancelation();

            var compressedResultSetFile = await _handleFileCompression(resultSetFileLocation);

            CheckAndLogCancelation();

            // Both files are passed: the compressed one to send, and the original text file.
            await _handleFileTrasmission(compressedResultSetFile, resultSetFileLocation);

            CheckAndLogCancelation();

            await _handleCloseProcess();

            _logger.Information("fim da operação de leitura de banco.");
        }

        /// <summary>
        /// EndTime null means no deadline, so the run proceeds. Example: EndTime 10:00 and now
        /// 10:05 gives an error status, an information log and false. Any failure, including a
        /// failed SendStatus, is rethrown as IntegrationTaskProcessingException.
        /// </summary>
        private async Task<bool> _handleExecutionValidation()
        {

            try
            {
                // DateTimeOffset comparison uses the actual instant, so different UTC offsets on
                // the two values do not skew the check.
                if (_executionParameters.JobExecutionRequest.EndTime.HasValue && DateTimeOffset.Now > _executionParameters.JobExecutionRequest.EndTime)
                {
                    var mensagem = $"Tarefa agendada {_executionParameters.JobExecutionRequest.JobId} - execução {_executionParameters.JobExecutionRequest.JobExecution} será ignorada devido o horario agendado ja ter passado";

                    //envia o status de erro para o portal
                    await _signalrConnectionClient.SendStatus(new SendDataAgentAttemptLog
                    {
                        JobExecutionId = _executionParameters.JobExecutionRequest.JobExecution,
                        AgentLogText = mensagem,
                        IsError = true
                    });

                    _logger.Information(mensagem);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                throw new IntegrationTaskProcessingException("Não foi possivel fazer a verificação de tempo da tarefa, nem enviar o sinal de finalização", ex);
            }
        }

        /// <summary>
        /// Returns the result file when rows exist. Otherwise it closes the execution as having no
        /// file and returns null. Every exception, including runner and close failures, is
        /// rewrapped here with the job id, execution id and the inner message.
        /// </summary>
        private async Task<FileInfo> _handleDatabaseExecution()
        {

            try
            {
                await _signalrConnectionClient.SendStatus(_createLog("Iniciando execução do comando de extraçáo no agente."));

                //apenas efetua a execução no banco e deixa os dados no disco
                var jobDatabaseExecutionResult = await _handleLocalExecution(_executionParameters.JobExecutionRequest);

                // caso tenha recebido a informação que nao retornou nenhum item
                if (jobDatabaseExecutionResult.AnyResult)
                {
                    await _signalrConnectionClient.SendStatus(_createLog("Execução dos comandos finalizada no cliente"));
                    return jobDatabaseExecutionResult.ResultSetFileLocation;
                }

                //caso não tenha retornado nada (nenhum dado) fecha o agente
                var (closeSuccess, closeErrorMessage) = await _fileProcessingHandlerService.CloseSendAgentProcessNoFileAsync(_executionParameters.JobExecutionRequest.JobExecution, _executionParameters.CancellationToken);

                // A failed no-file close is thrown as a plain Exception; the catch below turns it
                // into IntegrationTaskProcessingException.
                if (!closeSuccess)
                    throw new Exception(closeErrorMessage);

                return null;
            }
            catch (Exception ex)
            {
                // Example: execution "abc" of job 7 failing with "timeout" yields "... tarefa 7 -
                // execução abc timeout", plus " - [INTERNA] - ..." when there is an inner
                // exception.
                string message = $"Não foi possivel executar a tarefa requisitada - tarefa {_executionParameters.JobExecutionRequest.JobId} - execução {_executionParameters.JobExecutionRequest.JobExecution} {ex.Message}";

                //caso tenha inner exception exibe
                if (ex.InnerException != null)
                    message += $" - [INTERNA] - {ex.InnerException.Message}";

                throw new IntegrationTaskProcessingException(message, ex);
            }
        }

        /// <summary>
        /// Returns (success, anyResult, file). Success is always true when it returns, because a
        /// runner failure throws instead. The file is null whenever anyResult is false.
        /// </summary>
        private async Task<(bool Sucess, bool AnyResult, FileInfo ResultSetFileLocation)> _handleLocalExecution(JobExecutionRequest request)
        {

            // A fresh GUID after the execution id keeps repeated runs of the same execution from
            // writing to the same file.
            string storagePath = $"{_fileProcessingLocalHandlerService.GetFileStorageDirectory()}/{request.JobExecution}-{Guid.NewGuid()}.txt"; //caminho+nome+extenção do arquivo onde temporariamente ficaram os dados

            // Captured by the reader callback and incremented once per data row, so the header
            // line is not counted.
            int lines = 0;

            //extrai os dados enviando para colocar no disco
            var (sucess, errorMessage, hasRows) = await _databaseRunnerService.RunCommand(new DatabaseRunnerCommandRequest
            {
                //descriptografa a senha pelo md5 que esta em memoria na hora de efetuar a leitura
                Password = _cryptographyService.decryptFromMD5(_userConfiguration.CompanyId.ToString(), request.EncryptedPassword),
                Command = request.ExtractionCommnadText,
                DbType = request.DbType,
                HostName = request.DatabaseLocation,
                InitialCatalog = request.InitialCatalog,
                Parameters = request.Parameters, //parametros de usuario e senha caso informado.
                ServicePort = request.ServicePort,
                Token = _executionParameters.CancellationToken,
                User = request.User,

                CommandTimeout = 3600 //por ser uma leitura que pode ocorrer muitos dados -> coloca 1 hora de espera pelo final da consulta

            }, async (dataReader) =>
            {

                // Reader callback: writes the header and then every row to storagePath, and
                // returns whether at least one data row was read.
                _logger.Information("Inicio de Execução do Script.");
                bool anyRowRead = false;
                _logger.Information("Inicio processo de Geração dos Dados com retorno da Query.");

                //cira o diretorio para armazernar os dados
                if (!Directory.Exists($"{_fileProcessingLocalHandlerService.GetFileStorageDirectory()}"))
                {
                    // Created on demand so the first run on a machine does not fail when
                    // File.CreateText opens a path in a missing folder.
                    Directory.CreateDirectory($"{_fileProcessingLocalHandlerService.GetFileStorageDirectory()}");
                }


                //abre o arquivo que ficam os dados que foram extraidos
                using (var writer = File.CreateText(storagePath))
                {

                    // InvariantCulture keeps number and date formatting independent of the
                    // machine's regional settings, so the file reads the same on any host.
                    var Csvconfig = new CsvConfiguration(CultureInfo.InvariantCulture)
                    {
                        Delimiter = "|" //usa o | como delimitador do dado
                    };

                    // The writer is tied to the StreamWriter in the using block; buffered output
                    // is written when that writer is disposed.
                    var csvWriter = new CsvWriter(writer, Csvconfig);


                    // Escreve o cabeçalho na primeira posição do Arquivo - PRIMEIRA LINHA
                    for (var i = 0; i < dataReader.FieldCount; i++)
                    {
                        // Column names are written even when the query returns no rows, so an
                        // empty result still produces a one-line file.
                        csvWriter.WriteField(dataReader.GetName(i));
                    }

                    // Ends the header record so the first data row starts on the second line.
                    csvWriter.NextRecord(); //inicia nova escrita

                    // se na leitura, ira escrever cada linha - A PARTIR DA SEGUNDA LINHA
                    while (dataReader.Read())
                    {

                        // Set on every row; only the first assignment matters, and it marks that
                        // real data exists beyond the header.
                        anyRowRead = true; //identifica aqui que ocorreu leitura de algum registro

                        for (var i = 0; i < dataReader.FieldCount; i++)
                        {
                            // Writes the raw value object for the column, in column order,
                            // matching the header written above.
                            csvWriter.WriteField(dataReader[i]);
                        }

                        // Ends the current record so each data row is written on its own line of
                        // the file.
                        csvWriter.NextRecord();

                        lines++;

                        // Checked after a row is written, so that row stays in the file. Execute's
                        // next CheckAndLogCancelation then stops the pipeline before compression.
                        if (_executionParameters.CancellationToken.IsCancellationRequested)
                            break;
                    }


                }

                // Returned to the runner after the writer has been disposed, so the file is
                // complete on disk.
                return anyRowRead;
            });

            // A runner failure is thrown as a plain Exception carrying the runner's message, which
            // _handleDatabaseExecution wraps.
            if (sucess)
            {

                // With no rows the header-only file is deleted, so only files holding data are
                // left for compression.
                if (hasRows)
                {
                    var DataFileinfo = new FileInfo(storagePath);

                    // The same size and row count are logged locally and sent to the hub.
                    _logger.Information($"Dados Gerado com Sucesso ({DataFileinfo.Length.ToHumanSize()} com {lines.ToString()} linha(s))");
                    await _signalrConnectionClient.SendStatus(_createLog($"Dados Gerado com Sucesso ({DataFileinfo.Length.ToHumanSize()} com {lines.ToString()} linha(s))."));

                    return (true, true, DataFileinfo);
                }
                else
                {
                    //caso não haja nenhum dado no retorno -> exclui o arquivo
                    if (File.Exists(storagePath))
                        File.Delete(storagePath);

                    // (true, false, null) tells the caller to take the no-file close path.
                    return (true, false, null);
                }
            }
            else
            {
                throw new Exception(errorMessage);
            }

        }

        /// <summary>
        /// On a non-success result the exception is thrown inside the try, so the catch wraps it
        /// again. The final message then repeats the job and execution prefix.
        /// </summary>
        private async Task<FileInfo> _handleFileCompression(FileInfo resultSetFileLocation)
        {
            try
            {
                await _signalrConnectionClient.SendStatus(_createLog("Iniciando compressão dos dados"));

                // The result's Success flag decides the path: on success its ZipFile becomes the
                // return value, otherwise its Message goes into the error text.
                var result = await _fileProcessingLocalHandlerService.CompressResultSet(resultSetFileLocation, _executionParameters.CancellationToken);

                if (result.Success)
                {
                    await _signalrConnectionClient.SendStatus(_createLog($"Compressão dos dados finalizada ({result.ZipFile.Length.ToHumanSize()})"));

                    return result.ZipFile;
                }
                else throw new IntegrationTaskProcessingException($"Não foi possivel comprimir os dados - tarefa {_executionParameters.JobExecutionRequest.JobId} - execução {_executionParameters.JobExecutionRequest.JobExecution} {result.Message}");
            }
            catch (Exception ex)
            {
                throw new IntegrationTaskProcessingException($"Não foi possivel efetuar a compressão dos dados - tarefa {_executionParameters.JobExecutionRequest.JobId} - execução {_executionParameters.JobExecutionRequest.JobExecution} {ex.Message}", ex);
            }
        }

        /// <summary>
        /// The compressed file is deleted as soon as TransmitFileAndConfirm returns, whether or not
        /// it succeeded. If that call throws instead, the delete is skipped. The method name it
        /// reports is included in the final status.
        /// </summary>
        private async Task _handleFileTrasmission(FileInfo compressedFile, FileInfo resultSetFileLocation)
        {

            try
            {
                var (sucess, msg, method) = await _fileProcessingLocalHandlerService.TransmitFileAndConfirm(_executionParameters.JobExecutionRequest.JobExecution, compressedFile, resultSetFileLocation, _executionParameters.CancellationToken);

                //exclui o arquivo de armazenamento temporario, apos transmitido
                compressedFile.Delete();

                // A failed transmission is thrown here only after the compressed file has been
                // deleted; the catch below rewraps it with the job and execution ids.
                if (!sucess)
                    throw new IntegrationTaskProcessingException(msg);

                // Sent only after a successful transmission, so the hub sees this message only for
                // data that was confirmed.
                await _signalrConnectionClient.SendStatus(_createLog($"Finalizado envio dos dados para a api - utilizando o método {method}"));
            }
            catch (Exception ex)
            {
                throw new IntegrationTaskProcessingException($"Não foi possivel enviar os dados para o servidor - tarefa {_executionParameters.JobExecutionRequest.JobId} - execução {_executionParameters.JobExecutionRequest.JobExecution} {ex.Message}", ex);
            }

        }

        /// <summary>
        /// Final step of a run that produced data. A failed close throws
        /// IntegrationTaskProcessingException directly, without a surrounding catch.
        /// </summary>
        private async Task _handleCloseProcess()
        {
            var (closeSuccess, closeErrorMessage) = await _fileProcessingHandlerService.CloseSendAgentProcessAsync(_executionParameters.JobExecutionRequest.JobExecution, _executionParameters.CancellationToken);

            if (!closeSuccess)
                throw new IntegrationTaskProcessingException($"Não foi possivel enviar o sinal de fechamento para o servidor - tarefa {_executionParameters.JobExecutionRequest.JobId} - execução {_executionParameters.JobExecutionRequest.JobExecution} {closeErrorMessage}");
        }

        /// <summary>
        /// IsError keeps its default of false, so every log built here is a progress message; the
        /// only error status in this class is the one sent for an expired schedule.
        /// </summary>
        private SendDataAgentAttemptLog _createLog(string msg)
        {
            return new SendDataAgentAttemptLog()
            {
                JobExecutionId = _executionParameters.JobExecutionRequest.JobExecution,
                AgentLogText = msg
            };
        }

        /// <summary>
        /// Throws rather than returning, so a cancelled run ends Execute with
        /// IntegrationTaskProcessingException, and the later stages, including the close signal,
        /// never run.
        /// </summary>
        private void CheckAndLogCancelation()
        {
            string message = "Requisitado o cancelamento da tarefa";

            if (_executionParameters.CancellationToken.IsCancellationRequested)
            {
                _logger.Information(message);
                throw new IntegrationTaskProcessingException(message);
            }

        }


    }
}
