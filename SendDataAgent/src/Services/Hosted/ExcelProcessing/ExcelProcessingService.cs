namespace SendDataAgent.Services.Hosted.ExcelProcessing
{
    public partial class ExcelProcessingService : IExcelProcessingService
    {
    }
}
