/*
 * Calls the agent's services directly, with no portal and no database. The tests cover password
 * encryption keyed by company id, CSV encoding conversion, rejection of binary files, and turning
 * an Excel sheet into a pipe-separated text file. Each file test works in a temporary folder of
 * its own.
 */
using System.Text;
using OfficeOpenXml;
using SendDataAgent.Configurations.Interfaces;
using SendDataAgent.Services.Hosted.Cryptography;
using SendDataAgent.Services.Hosted.CsvRunner;
using SendDataAgent.Services.Hosted.ExcelProcessing;
using SendDataAgent.Services.Hosted.FileCompressor;
using Xunit;
using static SendDataAgent.Services.IntegrationTasks.DataBaseProccesing.Dto.JobExecutionRequest;

namespace SendDataAgent.Tests;

/// <summary>
/// The rules the file and database jobs rest on: password decryption and file conversions.
/// </summary>
public class FileConversionTests
{
    /// <summary>
    /// Supplies the storage folder name that the Excel service chain needs for its output.
    /// </summary>
    private class Storage : IFileSystemConfiguration
    {
        public string ArmazenamentoDeArquivos => "ArquivosTeste";
    }

    [Fact]
    public void Password_encrypted_with_the_company_id_decrypts_only_with_it()
    {
        var crypto = new CryptographyService();
        // The key is the company id as a string; decrypting with another id ("8") must throw a
        // CryptographicException.
        var encrypted = crypto.encryptToMD5("7", "s3nh@ do banco");

        Assert.NotEqual("s3nh@ do banco", encrypted);
        Assert.Equal("s3nh@ do banco", crypto.decryptFromMD5("7", encrypted));
        Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(() => crypto.decryptFromMD5("8", encrypted));
    }

    [Fact]
    public void Ucs2_csv_becomes_utf8_and_utf8_stays_as_it_is()
    {
        var folder = Directory.CreateTempSubdirectory("agent-csv").FullName;
        const string text = "nome|cidade\nJoão|São Paulo\n";
        var ucs2 = new FileInfo(Path.Combine(folder, "ucs2.csv"));
        File.WriteAllText(ucs2.FullName, text, Encoding.Unicode);
        var utf8 = new FileInfo(Path.Combine(folder, "utf8.csv"));
        File.WriteAllText(utf8.FullName, text, Encoding.UTF8);
        var csv = new CsvRunnerService();

        // Returns the resulting files together with a flag that tells whether any file was
        // rewritten.
        var (files, converted) = csv.ReadCsvFiles(new List<FileInfo> { ucs2 }, EncodingType.UCS2);

        Assert.True(converted);
        var bytes = File.ReadAllBytes(Assert.Single(files).FullName);
        // UTF-16 stores each ASCII character with a zero byte, so no zero byte at all shows that
        // the file was rewritten as UTF-8. Trimming U+FEFF allows for an optional BOM.
        Assert.DoesNotContain((byte)0, bytes);
        Assert.Equal(text, new UTF8Encoding(false).GetString(bytes).TrimStart('\uFEFF'));
        var (same, sameConverted) = csv.ReadCsvFiles(new List<FileInfo> { utf8 }, EncodingType.UTF8);
        Assert.False(sameConverted);
        // A file that is already UTF-8 comes back as the very same FileInfo object, with the flag
        // false.
        Assert.Same(utf8, Assert.Single(same));
    }

    [Fact]
    public void Binary_file_rejects_the_whole_csv_batch()
    {
        var folder = Directory.CreateTempSubdirectory("agent-csv").FullName;
        var text = Path.Combine(folder, "ok.csv");
        File.WriteAllText(text, "a|b\n");
        var binary = Path.Combine(folder, "imagem.csv");
        // The zero bytes mark this file as binary. The whole batch then throws, naming the file,
        // and the folder afterwards holds just the two original files.
        File.WriteAllBytes(binary, new byte[] { 0x89, 0x50, 0x00, 0x00, 0x1A });

        var error = Assert.ThrowsAny<Exception>(() => new CsvRunnerService().ReadCsvFiles(new List<FileInfo> { new(text), new(binary) }, EncodingType.UCS2));

        Assert.Contains("imagem.csv", error.Message);
        Assert.Equal(new[] { "imagem.csv", "ok.csv" }, Directory.GetFiles(folder).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task Excel_sheet_becomes_a_pipe_text_file_with_filled_and_unique_headers()
    {
        var folder = Directory.CreateTempSubdirectory("agent-excel").FullName;
        var workbook = new FileInfo(Path.Combine(folder, "planilha.xlsx"));
        using (var package = new ExcelPackage())
        {
            var sheet = package.Workbook.Worksheets.Add("Plan1");
            // Columns B and E have no header, and D repeats "Id". The expected output names an
            // empty header Header_ followed by its column number (B gives Header_2, E gives
            // Header_5) and renames the repeat to Id_2. Empty cell B2 becomes an empty field.
            sheet.Cells["A1"].Value = "Id";
            sheet.Cells["C1"].Value = "Nome";
            sheet.Cells["D1"].Value = "Id";
            sheet.Cells["A2"].Value = 1;
            sheet.Cells["C2"].Value = "ana";
            sheet.Cells["D2"].Value = 2;
            sheet.Cells["E2"].Value = "sem cabeçalho";
            package.SaveAs(workbook);
        }
        var notExcel = Path.Combine(folder, "texto.xlsx");
        File.WriteAllText(notExcel, "isto não é uma planilha");
        var excel = new ExcelProcessingService(new ExcelRunnerService(new FileProcessingLocalHandlerService(null, null, new Storage(), Serilog.Log.Logger)));

        var (success, _, file) = await excel.ReadFile(workbook.FullName, "*");
        // A file that is not a workbook yields false, a message naming the file, and no output
        // file, rather than an exception.
        var (badSuccess, badMessage, badFile) = await excel.ReadFile(notExcel, "*");

        Assert.True(success);
        Assert.Equal("Id|Header_2|Nome|Id_2|Header_5\r\n1||ana|2|sem cabeçalho\r\n", File.ReadAllText(file.FullName));
        Assert.False(badSuccess);
        Assert.Contains("texto.xlsx", badMessage);
        Assert.Null(badFile);
    }
}
