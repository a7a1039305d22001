/*
 * Describes a remote command as the server returns it; RemoteCommandProcessingService deserializes
 * it, decrypts the password and passes ExecutionProperties on as the command's parameters.
 */
using System.Collections.Generic;

namespace SendDataAgent.Services.IntegrationTasks.RemoteCommandProcessing.DTO
{
    public class RemoteExecutionDTO
    {
        public string Command { get; set; }
        public int DbType { get; set; }
        public string User { get; set; }
        public string EncryptedPassword { get; set; }
        public string DatabaseLocation { get; set; }
        public int ServicePort { get; set; }
        public string InitialCatalog { get; set; }
        public Dictionary<string, object> ExecutionProperties { get; set; }
    }
}
