/*
 * Asynchronous contract that runs a database operation described by DatabaseExecutionParams.
 */
namespace SendDataAgent.Services.DataBaseProccesing;

using System.Threading.Tasks;

public interface IDatabaseProcessingService
{
    Task Execute(DatabaseExecutionParams dataBaseExecutionParams);
}
