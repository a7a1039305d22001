/*
 * Describes one job sent for execution: its identity, extraction command and parameters, schedule
 * window, database connection details and file-source settings. DatabaseProcessingService uses
 * JobExecution as the id on every status, EndTime as the deadline, and passes the connection
 * fields to the database runner. It decrypts EncryptedPassword with the company id first.
 */
using System;
using System.Collections.Generic;

namespace SendDataAgent.Services.IntegrationTasks.DataBaseProccesing.Dto
{
    public class JobExecutionRequest
    {
        public enum ExecutionRequestType
        {
            Database = 1,
            File = 2
        }

        public enum EncodingType
        {
            DEFAULT = 0,
            UTF8 = 1,
            UCS2 = 2
        }

        public enum JobExcutionFileType
        {
            Excel = 1,
            Csv = 2
        }

        public int JobId { get; set; }
        public string JobExecution { get; set; }
        public string ExtractionCommnadText { get; set; }
        public Dictionary<string, object> Parameters { get; set; }
        /// <summary>
        /// Plain integers rather than the nested enums; DbType goes to the runner unchanged.
        /// </summary>
        public int DbType { get; set; }
        public int FileType { get; set; }
        public DateTimeOffset StartTime { get; set; }
        /// <summary>
        /// Null means no deadline; when set and already past, the run is skipped.
        /// </summary>
        public DateTimeOffset? EndTime { get; set; }
        public bool Active { get; set; }

        public string User { get; set; }
        public string EncryptedPassword { get; set; }
        public string DatabaseLocation { get; set; }
        public int ServicePort { get; set; }
        public string InitialCatalog { get; set; }

        public ExecutionRequestType Type { get; set; }
        public string FileMask { get; set; }
        public bool IsRecursive { get; set; }
        public string TabMask { get; set; }
        public EncodingType Encoding { get; set; }
        public string RootFilePath { get; set; }
    }

}
