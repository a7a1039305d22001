/*
 * Deserialized description of one scheduled extraction: the query and its named parameters, the
 * database type code, the connection data and a time window. A null EndTime never makes the
 * processing service skip the run, and each database factory treats a ServicePort of 0 in its own
 * way.
 */
using System;
using System.Collections.Generic;

namespace SendDataAgent.Services.DataBaseProccesing
{
    public class JobExecutionRequest
    {
        public int JobId { get; set; }
        public int JobExecution { get; set; }
        public string ExtractionCommnadText { get; set; }
        public Dictionary<string, object> Parameters { get; set; }
        public int DbType { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset? EndTime { get; set; }
        public bool Active { get; set; }

        public string User { get; set; }

        public string Password { get; set; }

        public string DatabaseLocation { get; set; }

        public int ServicePort { get; set; }

        public string InitialCatalog { get; set; }
    }
}
