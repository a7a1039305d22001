/*
 * Converts Excel workbooks to pipe-delimited text files, one per input with data. Each file's
 * first worksheet becomes a DataTable of cell text whose row 1 supplies unique column names,
 * padded with Header_n placeholders; that table is written with a header record to a new
 * Guid-named .txt file in local storage. Tables without rows or columns produce no output, so the
 * result can be shorter than the input.
 */
using System.Data;
using System.Globalization;
using CsvHelper;
using CsvHelper.Configuration;
using OfficeOpenXml;
using SendDataAgent.Services.Hosted.FileCompressor;

namespace SendDataAgent.Services.Hosted.ExcelProcessing;

public class ExcelRunnerService : IExcelRunnerService
{
    private readonly IFileProcessingLocalHandlerService _fileProcessingLocalHandlerService;

    public ExcelRunnerService(IFileProcessingLocalHandlerService fileProcessingLocalHandlerService)
    {
        _fileProcessingLocalHandlerService = fileProcessingLocalHandlerService;
    }

    public List<FileInfo> ReadExcelFilesAndConvertToCsv(
        List<FileInfo> files, 
        string tabMask, 
        CancellationToken cancellationToken)
    {
        return files
            .Select((file) => _getFileDataTable(file, tabMask))
            .Select((fileTable) => _generateCsvFromDatatable(fileTable, cancellationToken))
            .Where((csvFile) => csvFile != null)
            .ToList()!;
    }

    private DataTable _getFileDataTable(FileInfo internalFilePath, string tabMask)
    {
        // The package is disposed on return, after the DataTable has copied the cell text.
        using var excelPackage = new ExcelPackage(internalFilePath);
        return _excelPackageToDataTable(excelPackage);
    }

    private FileInfo? _generateCsvFromDatatable(DataTable dataTable, CancellationToken cancellationToken)
    {
        if(dataTable.Rows.Count == 0 || dataTable.Columns.Count == 0)
        {
            return null;
        }
        // Output is named by a fresh Guid regardless of the source name, so outputs cannot be
        // matched to inputs by name.
        var outputFilePath = $"{_fileProcessingLocalHandlerService.GetFileStorageDirectory()}/{Guid.NewGuid()}.txt";

        if (!Directory.Exists(_fileProcessingLocalHandlerService.GetFileStorageDirectory()))
        {
            Directory.CreateDirectory(_fileProcessingLocalHandlerService.GetFileStorageDirectory());
        }


        using (var streamWiter = File.CreateText(outputFilePath))

        {
            // Fields are separated by |, with the writer configured for the pt-BR culture.
            var csvConfig = new CsvConfiguration(new CultureInfo("pt-BR")) { Delimiter = "|" };
            var csvWriter = new CsvWriter(streamWiter, csvConfig);
            
            for (var i = 0; i < dataTable.Columns.Count; i++)
            {
                csvWriter.WriteField(dataTable.Columns[i].ColumnName);
            }

            csvWriter.NextRecord();
            foreach (DataRow dataRow in dataTable.Rows)
            {
                foreach (DataColumn dataColumn in dataTable.Columns)
                {
                    csvWriter.WriteField(dataRow[dataColumn]);
                    // Cancellation stops the export; the partial file is not returned.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        throw new OperationCanceledException(cancellationToken);
                    }
                }
                csvWriter.NextRecord();
            }
        }
        
        
        return new FileInfo(outputFilePath);
    }

    private static DataTable _excelPackageToDataTable(ExcelPackage excelPackage)
    {
        var tableData = new DataTable();
        // A workbook with no worksheets is an error, while an empty first worksheet yields an
        // empty table that is later skipped.
        if (excelPackage.Workbook.Worksheets.Count == 0)
        {
            
            throw new Exception("A planilha informada, foi encontrada porem esta vazia.");
        }
        var worksheet = excelPackage.Workbook.Worksheets.First();
        
        if (worksheet.Dimension == null)
        {
            return tableData;
        }
        
        var columnNamesWithRepeats = new List<string>();
        
        // openRow is the next 1-based column expected in the header row, despite its name.
        var openRow = 1;
        
        foreach (var cell in worksheet.Cells[1, 1, 1, worksheet.Dimension.End.Column])
        {
            var columnName = cell.Text.Trim();
            
            // If enumeration jumps past blank header cells, each skipped column gets a Header_n
            // name; a header in column 3 after column 1 adds Header_2 first.
            while(cell.Start.Column != openRow)
            {
                columnNamesWithRepeats.Add("Header_"+openRow);
                tableData.Columns.Add("Header_"+openRow);
                openRow++;
            }
            
            
            columnNamesWithRepeats.Add(columnName);
            
            // Counts occurrences of this trimmed text so far, so headers Id, Id become Id and
            // Id_2.
            var count = columnNamesWithRepeats.Count(x => x.Equals(columnName));

            if (count > 1)
            {
                columnName += "_" + count;
            }
            // DataTable names ignore case, and a header may already hold a generated name.
            while (tableData.Columns.Contains(columnName))
            {
                // With headers Id, Id_2, Id, the third gets count 2, finds Id_2 taken, and becomes
                // Id_3.
                columnName = cell.Text.Trim() + "_" + ++count;
            }
            
            tableData.Columns.Add(columnName);
            openRow++;
            
        }

        // Data columns after the last header cell get placeholder names too.
        while (openRow <= worksheet.Dimension.End.Column)
        {
            tableData.Columns.Add("Header_" + openRow);
            openRow++;
        }

        // Data starts at row 2; every row up to the last used row is added, even if all its cells
        // are empty.
        for (var rowNum = 2; rowNum <= worksheet.Dimension.End.Row; rowNum++)
        {
            var wsRow = worksheet.Cells[rowNum,1, rowNum, worksheet.Dimension.End.Column];
            var row = tableData.NewRow();
            foreach (var cell in wsRow)
            {
                // Excel columns are 1-based and DataTable indexes 0-based; cells not enumerated
                // stay DBNull.
                row[cell.Start.Column-1] = cell.Text;
            }
            tableData.Rows.Add(row);
        }
        
        return tableData;
    }
}
