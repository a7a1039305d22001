/*
 * Runs one SQL command against one of several database engines and reports the outcome as a
 * (Success, Message, haveRows) tuple. The request's DbType selects a DbFactory, which builds the
 * provider-specific connection and command from the request's host, catalog, port and credentials.
 * Parameters are bound and the connection is opened. The command then either runs as a non-query
 * or, when a callback is given, hands its reader to the callback. The callback must consume the
 * rows before it returns, because the reader and the connection are disposed right after.
 * Connection, execution and callback failures come back as tuples rather than as exceptions.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SendDataAgent.Services.Hosted.DatabaseRunner.DTO;
using SendDataAgent.Services.Hosted.DatabaseRunner.Factories;
using SendDataAgent.Services.Hosted.DatabaseRunner.Factories.Abstract;
using System.Data;
using System.Data.Common;

namespace SendDataAgent.Services.Hosted.DatabaseRunner
{
    public class DatabaseRunnerService : IDatabaseRunnerService
    {

        private readonly Serilog.ILogger _logger;

        public DatabaseRunnerService(Serilog.ILogger logger)
        {
            _logger = logger;
        }

        public async Task<(bool Success, string Message, bool haveRows)> RunCommand(DatabaseRunnerCommandRequest request, Func<DbDataReader, Task<bool>> OnCommandExecute = null)
        {

            // A null request throws instead of returning a failure tuple like the checks that
            // follow.
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // A null or empty command fails early with haveRows false, before any factory or
            // connection is created.
            if (string.IsNullOrEmpty(request.Command))
            {
                return (false, "nenhum comando de extração de dados foi informado", false);
            }

            DbFactory factory;
       

            // Database type codes: 1 SQL Server, 2 Oracle, 3 PostgreSQL, 4 MySQL, 5 Firebird,
            // 6 ClickHouse. Any other value falls back to SQL Server.
            switch (request.DbType)
            {
                case 1:
                    factory = new SqlServerDbFactory();
                    break;
                case 2:
                    factory = new OracleDbFactory();
                    break;
                case 3:
                    factory = new PostgreSQLDbFactory();
                    break;
                case 4:
                    factory = new MysqlDbFactory();
                    break;
                case 5:
                    factory = new FireBirdDbFactory();
                    break;
                case 6:
                    factory = new ClickhouseFactory();
                    break;
                default:
                    factory = new SqlServerDbFactory();
                    break;
            }

            var connData = new DbFactory.DbConnectionStringData()
            {
                HostName = request.HostName,
                InitialCatalog = request.InitialCatalog,
                Password = request.Password,
                ServicePort = request.ServicePort,
                User = request.User
            };

            // Connection and command are disposed at the end of this block, including on the early
            // returns inside it.
            using (var _connection = factory.CreateConnection(connData))
            using (var _comand = factory.CreateCommand(request.Command))
            {

                _comand.Connection = _connection;
                _comand.CommandTimeout = request.CommandTimeout;

                if (request.Parameters != null)
                {
                    foreach (var item in request.Parameters)
                    {
                        var param = _comand.CreateParameter();
                        param.ParameterName = item.Key;
                        // ADO.NET treats DBNull.Value, not a null Value, as SQL NULL, so null
                        // dictionary values are converted here.
                        if (item.Value == null)
                        {
                            param.Value = DBNull.Value;
                        }
                        else
                        {
                            param.Value = item.Value;
                        }
                        _comand.Parameters.Add(param);

                        _logger.Debug("Adicionado Variável de nome " + param.ParameterName + " de tipo:" + param.DbType.ToString() + " com Valor:" + param.Value?.ToString() + ".");
                    }
                }

                try
                {
                    // The token is honored while connecting. A connection failure or a
                    // cancellation returns Success false with the exception message appended.
                    await _connection.OpenAsync(request.Token);
                    _logger.Information("Conexão com Servidor de banco de dados efetuada com Sucesso.");
                }
                catch (Exception ex)
                {
                    return (false, "Erro ao abrir conexão com Servidor de banco de dados - " + ex.Message, false);
                }

                try
                {
                    _logger.Information("Inicio de Execução do Script.");

                    if (OnCommandExecute == null)
                    {
                        // Without a callback the affected-row count is discarded and control falls
                        // through to the final return, so this path reports haveRows true.
                        await _comand.ExecuteNonQueryAsync(request.Token);
                    }
                    else
                    {

                        using (var dataReader = await _comand.ExecuteReaderAsync(request.Token))
                        {

                            // An empty result set is still a success, but the callback is never
                            // invoked and haveRows is false.
                            if (!dataReader.HasRows)
                            {
                                return (true, null, false);
                            }


                            // The callback's result decides haveRows: true falls through to (true,
                            // null, true), while false returns (true, null, false).
                            var readComplete = await OnCommandExecute.Invoke(dataReader);

                            dataReader.Close();

                            if (!readComplete)
                            {
                                return (true, null, false);
                            }

                        }

                    }

                }
                catch (DbException dbEx)
                {
                    // Provider errors derived from DbException are caught first and get their own
                    // message. Any other exception, including a cancellation or a non-database
                    // error thrown by the callback, lands in the general handler below.
                    return (false, "Erro ao Executar o Script no servidor de Dados - " + dbEx.Message, false);
                }
                catch (Exception ex)
                {

                    return (false, "Erro ao Extrair dados do Servidor de Banco de Dados - " + ex.Message, false);
                }

            }


            return (true, null, true);
        }
    }
}
