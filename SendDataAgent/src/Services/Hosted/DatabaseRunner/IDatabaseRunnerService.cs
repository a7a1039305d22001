/*
 * Declares one operation that runs a database command and reports success, a message and whether
 * rows came back; the reader callback is optional.
 */
using SendDataAgent.Services.Hosted.DatabaseRunner.DTO;
using System;
using System.Data.Common;
using System.Threading.Tasks;

namespace SendDataAgent.Services.Hosted.DatabaseRunner
{
    public interface IDatabaseRunnerService
    {
        Task<(bool Success, string Message, bool haveRows)> RunCommand(
            DatabaseRunnerCommandRequest request, 
            Func<DbDataReader, Task<bool>> OnCommandExecute = null);
    }
}
