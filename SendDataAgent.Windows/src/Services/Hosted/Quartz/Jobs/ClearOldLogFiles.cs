/*
 * Deletes .db, .log and .txt files older than two days from the top level of the service
 * directory. Execute first builds the file list and ends the run if that throws. Each file is then
 * removed separately, so one failure does not stop the rest. Runs of this job never overlap.
 */
using Quartz;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace SendDataAgent.Windows.Services.Hosted.Quartz.Jobs
{
    [DisallowConcurrentExecution]
    public class ClearOldLogFiles : IJob
    {
        private readonly ILogger _logger;

        public ClearOldLogFiles(ILogger logger)
        {
            _logger = logger;
        }

        public async Task Execute(IJobExecutionContext context)
        {
            var file_matcher = new[] { ".db", ".log", ".txt" };
            var current_directory = WindowsService.ServiceDirectory();

            List<FileInfo> _file_list;

            try
            {
                _file_list = _getFileInfoList(file_matcher, current_directory);
            }
            catch (Exception e)
            {
                _logger.Information(e, "não foi possivel obter a lista de arquivos.");
                return;
            }

            _file_list.ForEach(file =>
            {
                _fileRemoval(file);
            });
        }

        private List<FileInfo> _getFileInfoList(string[] matcher, string directoryToSearch) 
        {
            var _file_list = Directory.EnumerateFiles(directoryToSearch, "*", SearchOption.TopDirectoryOnly)
                .Select(x => new FileInfo(x))
                .Where(x => matcher.Contains(x.Extension))
                .ToList();
              
            return _file_list;
        }     

        private void _fileRemoval(FileInfo file) 
        {
            try 
            {                
                // The age is taken from creation time, so a file created three days ago (3 > 2) is
                // deleted, but one exactly two days old is kept.
                if ((DateTimeOffset.Now - file.CreationTimeUtc).TotalDays > 2 && file.Exists) 
                {
                    _logger.Information("apagando arquivo {file}", file.FullName);
                    file.Delete();
                }
            }
            catch (Exception e) 
            {
                // The error is logged and swallowed, so the loop in Execute moves on to the next
                // file.
                _logger.Error(e, "Não foi possivel apagar o arquivo {file}", file);
            }
        }
    }
}
