namespace SendDataAgent.Services.Hosted.ExcelProcessing
{
    public partial class ExcelProcessingService
    {
        private readonly IExcelRunnerService _excelRunnerService;

        public ExcelProcessingService(IExcelRunnerService excelRunnerService)
        {
            _excelRunnerService = excelRunnerService;
        }

        /// <summary>
        /// Converts the first sheet of the workbook to a '|' text file; a sheet with no data gives
        /// a null file. A workbook that can't be read comes back as false with the reason.
        /// </summary>
        public Task<(bool, string, FileInfo)> ReadFile(string filePath, string TabMask)
        {
            try
            {
                var files = _excelRunnerService.ReadExcelFilesAndConvertToCsv(new List<FileInfo> { new FileInfo(filePath) }, TabMask, CancellationToken.None);
                return Task.FromResult<(bool, string, FileInfo)>((true, null, files.FirstOrDefault()));
            }
            catch (Exception e)
            {
                return Task.FromResult<(bool, string, FileInfo)>((false, $"Não foi possivel ler a planilha {filePath} - {e.Message}", null));
            }
        }
    }
}
