using SendDataAgent.Services.IntegrationTasks.DataBaseProccesing.Dto;
using System.Data.Common;
using System.Threading.Tasks;

namespace SendDataAgent.Services.IntegrationTasks.DataBaseProccesing
{
    /// <summary>
    /// Represents a service that handles a database connection and processes a query result set.
    /// </summary>
    public interface IDatabaseProcessingService
    {
        /// <summary>
        /// Executes the query on the database and process the result set in a csv file.
        /// </summary>
        /// <param name="dataBaseExecutionParams"></param>
        /// <returns></returns>
        Task Execute(DatabaseExecutionParams dataBaseExecutionParams);
    }
}
