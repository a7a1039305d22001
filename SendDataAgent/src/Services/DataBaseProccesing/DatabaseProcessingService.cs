/*
 * Runs one database extraction job end to end. It skips the job when its end time has passed or
 * the portal says it should not run. Otherwise it executes the job's query against the client
 * database into a pipe-delimited text file, zips that file and deletes the text file, uploads and
 * confirms the zip, and finally sends a closing signal. Each stage reports progress through
 * EndPointOperations with stage numbers 1 to 5, and a failing stage logs, reports with a final
 * true argument and rethrows. Cancellation is checked between stages, and the run parameters sit
 * in a field that the private helpers read.
 */
using Microsoft.Data.SqlClient;
using SendDataAgent.Configurations;
using SendDataAgent.Extensions;
using Devart.Data.MySql;
using Devart.Data.Oracle;
using Devart.Data.PostgreSql;
using Newtonsoft.Json;
using Serilog;
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using SendDataAgent.Services.Portal;
using SendDataAgent.Database;
using SendDataAgent.Database.Abstract;
using System.Globalization;
using System.Data.Common;

namespace SendDataAgent.Services.DataBaseProccesing
{
    /// <summary>
    /// One instance holds the current run in _executionParameters, so two Execute calls overlapping
    /// on the same instance would overwrite each other's parameters.
    /// </summary>
    public class DatabaseProcessingService 
    {
        private readonly IFileSystemConfiguration _fileSystemConfiguration;
        private readonly ILogger _logger;
        /// <summary>
        /// Every portal call goes through this object: status reports, the run check, the upload,
        /// the confirmation and the closing signal.
        /// </summary>
        private EndPointOperations _operations;
        /// <summary>
        /// Set at the start of Execute; CheckAndLogCancelation, ExecuteJobOnClient,
        /// CompressResultSet and SendFileToEndPoint read it instead of taking it as an argument.
        /// </summary>
        private DatabaseExecutionParams _executionParameters;

        public DatabaseProcessingService(ILogger logger, IFileSystemConfiguration fileSystemConfiguration, EndPointOperations operations)
        {
            _operations = operations;
            _fileSystemConfiguration = fileSystemConfiguration;
            _logger = logger;
        }

        /// <summary>
        /// Returns normally when the job is skipped as expired or not runnable. Any other stage
        /// failure is reported and rethrown, and a stop request seen between stages surfaces as an
        /// OperationCanceledException.
        /// </summary>
        public async Task Execute(DatabaseExecutionParams dataBaseExecutionParams)
        {
            FileInfo ResultSetFileLocation = null;
            FileInfo CompressedFileLocation = null;

            _executionParameters = dataBaseExecutionParams;

            //se a data para cancelamento for menor, log
            //remover da fila
            if ((DateTimeOffset.Now > _executionParameters.JobExecutionRequest.EndTime))
            {
                // A null EndTime makes the comparison false, so such jobs are never skipped here.
                // Example: with EndTime 10:00 and the time now 10:05, the job is skipped with a
                // stage 1 report and no exception.
                var mensagem = $"Tarefa agendada {_executionParameters.JobExecutionRequest.JobId} - execução {_executionParameters.JobExecutionRequest.JobExecution} será ignorada devido o horario agendado ja ter passado";
                await _operations.SendStatusToEndPointAsync(_executionParameters.jobExectutionAttempt, mensagem, 1, _executionParameters.CancellationToken,true);
                _logger.Information(mensagem);
                return;
            }


            try
            {
                // The result carries ShouldRun and the portal's Status, which goes into the
                // message below when the job must not run.
                var checkResult = await _operations.CheckIfJobShouldRunAsync(_executionParameters.JobExecutionRequest.JobExecution, _executionParameters.CancellationToken);
                // Reported whether or not the job is allowed to run.
                await _operations.SendStatusToEndPointAsync(_executionParameters.jobExectutionAttempt, $"Consulta de status da tarefa {_executionParameters.JobExecutionRequest.JobId} - execução {_executionParameters.JobExecutionRequest.JobExecution} finalizado", 1, _executionParameters.CancellationToken);
                //se estiver cancelada no portal, log
                //remover da fila
                if (!checkResult.ShouldRun)
                {
                    var mensagem = $"A execução da tarefa {_executionParameters.JobExecutionRequest.JobId} foi cancelada no portal - execução {_executionParameters.jobExectutionAttempt} ou esta com um status onde o agente não deve executar novamete - status {checkResult.Status}";
                    // Unlike the expiry case, this report omits the final true argument; the
                    // method then returns without error.
                    await _operations.SendStatusToEndPointAsync(_executionParameters.jobExectutionAttempt, mensagem, 1, _executionParameters.CancellationToken);
                    _logger.Information(mensagem);
                    return;
                }
            }
            catch (Exception e)
            {
                var mensagem = $"Não foi possivel obter os dados de status da tarefa agendada -tarefa {_executionParameters.JobExecutionRequest.JobId} - execução {_executionParameters.JobExecutionRequest.JobExecution} {e.Message}";
                _logger.Error(e, mensagem);
                // Failures of the check are reported under stage 1 with the final true argument,
                // then rethrown so the caller sees the original exception.
                await _operations.SendStatusToEndPointAsync(_executionParameters.jobExectutionAttempt, mensagem, 1, _executionParameters.CancellationToken,true);
                throw;
            }

            // If a stop was requested, this reports status 999 and throws
            // OperationCanceledException; the same check runs before each later stage.
            await CheckAndLogCancelation();
            try
            {
                // ExecuteJobOnClient wraps its errors, so e.Message below is the wrapper's text,
                // not the database error.
                ResultSetFileLocation = await ExecuteJobOnClient(_executionParameters.JobExecutionRequest);
                await _operations.SendStatusToEndPointAsync(_executionParameters.jobExectutionAttempt, "Execução dos comandos finalizada no cliente", 2, _executionParameters.CancellationToken);
            }
            catch (Exception e)
            {
                var mensagem = $"Não foi possivel executar a tarefa requisitada - tarefa {_executionParameters.JobExecutionRequest.JobId} - execução {_executionParameters.JobExecutionRequest.JobExecution} {e.Message}";
                _logger.Error(e, mensagem);
                await _operations.SendStatusToEndPointAsync(_executionParameters.jobExectutionAttempt, mensagem, 2, _executionParameters.CancellationToken,true);
                throw;
            }

            await CheckAndLogCancelation();
            try
            {
                // After this call the text file no longer exists, whether compression succeeded or
                // not.
                CompressedFileLocation = await CompressResultSet(ResultSetFileLocation);
                await _operations.SendStatusToEndPointAsync(_executionParameters.jobExectutionAttempt, "Compressão do arquivo finalizada", 3, _executionParameters.CancellationToken);
            }
            catch (Exception e)
            {
                var mensagem = $"Não foi possivel gerar o arquivo compactado - tarefa {_executionParameters.JobExecutionRequest.JobId} - execução {_executionParameters.JobExecutionRequest.JobExecution} {e.Message}";
                _logger.Error(e, mensagem);
                await _operations.SendStatusToEndPointAsync(_executionParameters.jobExectutionAttempt, mensagem, 3, _executionParameters.CancellationToken, true);
                throw;
            }

            await CheckAndLogCancelation();

            try
            {
                // The zip is uploaded, while the text file's name is sent with the confirmation.
                await SendFileToEndPoint(_executionParameters.jobExectutionAttempt, CompressedFileLocation, ResultSetFileLocation, _executionParameters.CancellationToken);
                await _operations.SendStatusToEndPointAsync(_executionParameters.jobExectutionAttempt, "Finalizado envio do arquivo pra a api", 4, _executionParameters.CancellationToken);
            }
            catch (Exception e)
            {
                var mensagem = $"Não foi possivel enviar o arquivo para o servidor - tarefa {_executionParameters.JobExecutionRequest.JobId} - execução {_executionParameters.JobExecutionRequest.JobExecution} {e.Message}";
                _logger.Error(e, mensagem);
                await _operations.SendStatusToEndPointAsync(_executionParameters.jobExectutionAttempt, mensagem, 4, _executionParameters.CancellationToken, true);
                throw;
            }

            await CheckAndLogCancelation();

            try
            {
                await _operations.CloseSendAgentProcessAsync(_executionParameters.jobExectutionAttempt, _executionParameters.CancellationToken);
                await _operations.SendStatusToEndPointAsync(_executionParameters.jobExectutionAttempt, "Sinal de finalização foi enviado com sucesso", 5, _executionParameters.CancellationToken);
            }
            catch (Exception e)
            {
                var mensagem = $"Não foi possivel enviar o sinal de fechamento para o servidor - tarefa {_executionParameters.JobExecutionRequest.JobId} - execução {_executionParameters.JobExecutionRequest.JobExecution} {e.Message}";
                _logger.Error(e, mensagem);
                await _operations.SendStatusToEndPointAsync(_executionParameters.jobExectutionAttempt, mensagem, 5, _executionParameters.CancellationToken, true);
                throw;
            }
        }

        /// <summary>
        /// Does nothing unless a stop was already requested; in that case it logs, reports status
        /// 999 and throws.
        /// </summary>
        private async Task CheckAndLogCancelation()
        {
            if (_executionParameters.CancellationToken.IsCancellationRequested)
            {
                _logger.Information("Requisitado o cancelamento da tarefa");
                await _operations.SendStatusToEndPointAsync(_executionParameters.jobExectutionAttempt, "Requisição de parada do serviço executado pelo sistema operacional", 999, _executionParameters.CancellationToken);
                _executionParameters.CancellationToken.ThrowIfCancellationRequested();
            }
        }

        /// <summary>
        /// Runs the job's query on the client database and streams every row into a new text file
        /// named JobExecution-guid.txt under the storage directory; execution 42, for example,
        /// gives 42-guid.txt. The connection is disposed when the method ends, and every error
        /// leaves wrapped in a plain Exception.
        /// </summary>
        private async Task<FileInfo> ExecuteJobOnClient(JobExecutionRequest Conf)
        {
            //Montagem do Arquivo de Armazenamento.
            string storagePath = $"{GetFileStorageDirectory()}/{Conf.JobExecution}-{Guid.NewGuid()}.txt";

            //Criação de conexões
            var connectionFactory = Conf.DbType switch
            {
                (int)TipoBancoEnum.SqlServer => (DbFactory)new SqlServerDbFactory(),
                (int)TipoBancoEnum.Oracle => new OracleDbFactory(),
                (int)TipoBancoEnum.MySql => new MysqlDbFactory(),
                (int)TipoBancoEnum.PostgreSQL => new PostgreSQLDbFactory(),
                _ => new SqlServerDbFactory()
            };

            // Any DbType outside the four TipoBancoEnum cases selected above falls back to the SQL
            // Server factory. The request's connection fields are copied into the struct that the
            // chosen factory turns into a connection string.
            var connectionData = new DbFactory.DbConnectionStringData
            {
                HostName = Conf.DatabaseLocation,
                InitialCatalog = Conf.InitialCatalog,
                Password = Conf.Password,
                ServicePort = Conf.ServicePort,
                User = Conf.User
            };
            // A using declaration, so the connection is disposed at the end of the method, after
            // the command's using block.
            using var _connection = connectionFactory.CreateConnection(connectionData);
            using (var _comand = connectionFactory.CreateCommand(Conf.ExtractionCommnadText))
            {
                _comand.Connection = _connection;
                // 0 removes the command timeout, so the provider never cuts off a long extraction.
                _comand.CommandTimeout = 0;

                //Passagem de Parâmetros
                if (Conf.Parameters != null)
                {
                    // Each dictionary entry becomes a parameter named by its key exactly as given;
                    // when Parameters is null the query runs without parameters.
                    foreach (var param in Conf.Parameters)
                    {
                        var newp = _comand.CreateParameter();
                        newp.ParameterName = param.Key;
                        newp.Value = param.Value;
                        _comand.Parameters.Add(newp);
                        _logger.Debug($"Adicionado Variável de nome {newp.ParameterName} de tipo:" + newp.DbType.ToString() + " com Valor:" + newp.Value?.ToString() + ".");
                    }
                }

                //Abertura de Conexáo com Banco de Dados (bloco para gerenciar erros de conexão)
                try
                {
                    // The run's token is passed, so a stop request can abort the open; like any
                    // other failure to open, it is rethrown wrapped below.
                    await _connection.OpenAsync(_executionParameters.CancellationToken);
                    _logger.Information("Conexão com Servidor de banco de dados efetuada com Sucesso.");
                }
                catch (Exception e)
                {

                    throw new Exception("Erro ao abrir conexão com Servidor de banco de dados", e);
                }

                //Execução do Script (bloco para gerenciar erros de SQL)
                try
                {
                    _logger.Information("Inicio de Execução do Script.");
                    int _lines = 0;
                    // Also takes the run's token; this using block disposes the reader after it is
                    // closed explicitly below.
                    using (var dataReader = await _comand.ExecuteReaderAsync(_executionParameters.CancellationToken))
                    {
                        //Grava Dados no Arquivo
                        _logger.Information("Inicio processo de Geração arquivo de Dados com retorno da Query.");

                        // Created only after the query has returned a reader, just before the file
                        // is opened; without it File.CreateText fails when the folder is missing.
                        if (!Directory.Exists(GetFileStorageDirectory()))
                        {
                            Directory.CreateDirectory(GetFileStorageDirectory());
                        }

                        using (StreamWriter Writter = File.CreateText(storagePath))
                        {
                            // The pt-BR culture formats numbers with a decimal comma, so 1234.5 is
                            // written as 1234,5; the pipe delimiter keeps that comma from being
                            // read as a field separator.
                            var csvConfig = new CsvHelper.Configuration.CsvConfiguration(new System.Globalization.CultureInfo("pt-BR"))
                            {
                                Delimiter = "|",
                            };

                            using (var csv = new CsvHelper.CsvWriter(Writter, csvConfig))
                            {

                                // The header is written when the first row arrives, so an empty
                                // result set produces an empty file with no header line.
                                var headerRecord = false;
                                while (dataReader.Read())
                                {
                                    //first line of every read as record
                                    if (!headerRecord)
                                    {
                                        for (int col = 0; col < dataReader.FieldCount; col++)
                                        {
                                            csv.WriteField(dataReader.GetName(col));
                                        }
                                        csv.NextRecord();
                                        headerRecord = true;
                                    }

                                    for (int col = 0; col < dataReader.FieldCount; col++)
                                    {
                                        // Values are written as the reader returns them, with
                                        // CsvHelper formatting them under the culture above.
                                        csv.WriteField(dataReader[col]);
                                    }
                                    csv.NextRecord();

                                    _lines++;
                                    // Stopping here leaves a partial file that is still returned
                                    // as the result; Execute's next cancellation check then ends
                                    // the run.
                                    if (_executionParameters.CancellationToken.IsCancellationRequested)
                                        break;
                                }
                            }
                        }

                        //Fecha DataReader
                        dataReader.Close();

                        FileInfo file = new FileInfo(storagePath);
                        // Decimal megabytes: 2,500,000 bytes gives 2.5, which is logged as 2.50MB.
                        var fileSizeMB = ((decimal)file.Length / 1000) / 1000;
                        _logger.Information("Arquivo de Dados Gerado com Sucesso (" + fileSizeMB.ToString("0.00") + "MB com " + _lines.ToString() + " linha(s)).");


                        return file;
                    }
                }
                catch (DbException exdb)
                {
                    // Database errors are wrapped here; the catch below does not see this rethrow,
                    // since catch blocks of one try do not chain.
                    throw new Exception("Erro ao Executar o Script no servidor de Dados.", exdb);

                }
                catch (Exception e)
                {
                    // Any other failure, including a cancellation raised while opening or reading,
                    // is wrapped as a plain Exception, so Execute reports it as a stage 2 failure.
                    throw new Exception("Erro ao Extrair dados do Servidor de Banco de Dados", e);
                }
            }
        }

        /// <summary>
        /// Zips the text file beside itself under the same name ending in .zip, so
        /// /app/data/42-abc.txt becomes /app/data/42-abc.zip, holding one entry named after the
        /// text file without its folder. The finally block deletes the text file whether zipping
        /// succeeded or failed.
        /// </summary>
        private async Task<FileInfo> CompressResultSet(FileInfo File)
        {
            _logger.Information("Inicio processo de Compactação do Arquivo de Dados.");

            try
            {

                // The token only keeps the zip work from starting if a stop was already requested;
                // once started, the work runs to completion.
                await Task.Run(() =>
                {
                    // ZipArchiveMode.Create makes a new archive file; the GUID in the name keeps
                    // it apart from the zips of earlier runs.
                    using (ZipArchive zip = ZipFile.Open(File.FullName.Replace(".txt", ".zip"), ZipArchiveMode.Create))
                    {
                        zip.CreateEntryFromFile(File.FullName, File.Name);
                    }
                }, _executionParameters.CancellationToken);
                

                // A fresh FileInfo is read after the archive is disposed, so Length reflects the
                // finished zip.
                FileInfo compressedFile = new FileInfo(File.FullName.Replace(".txt", ".zip"));
                var fileSizeMB = ((decimal)compressedFile.Length / 1000) / 1000;
                _logger.Information("Arquivo de Dados Compactado gerado com Sucesso (" + fileSizeMB.ToString("0.00") + "MB).");
                return compressedFile;
            }
            catch (Exception e)
            {
                throw new Exception("Erro ao Compactar dados a serem enviados ao Portal.", e);
            }
            finally
            {
                // Runs even when zipping failed, so a failed run leaves no text file behind.
                File.Delete();
            }

        }

        /// <summary>
        /// The upload returns an identifier, and the confirmation then ties it to the text file
        /// name and the attempt number.
        /// </summary>
        private async Task SendFileToEndPoint(int JobExectutionAttempt, FileInfo ZippedFile, FileInfo TextFile, CancellationToken cancellationToken)
        {
            var guuid = await _operations.TransmitFileAsync(ZippedFile, _executionParameters.CancellationToken);
            
            await _operations.ConfirmFileAsync(guuid, TextFile.Name, JobExectutionAttempt, _executionParameters.CancellationToken);
        }

        private string GetFileStorageDirectory()
        {
            // Relative to the process's current working directory, not the executable's folder;
            // used both for the file path and for the folder check.
            return Directory.GetCurrentDirectory() + "/" + _fileSystemConfiguration.ArmazenamentoDeArquivos;
        }
    }
}
