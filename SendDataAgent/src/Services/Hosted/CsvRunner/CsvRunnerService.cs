/*
 * Prepares CSV inputs for reading: rejects any binary file, passes UTF8 or DEFAULT files through
 * unchanged, and otherwise rewrites each file as UTF-8 beside the original. The returned flag says
 * whether the list holds new converted copies instead of the inputs.
 */
using SendDataAgent.Extensions;
using SendDataAgent.Services.IntegrationTasks.DataBaseProccesing.Dto;
using System.Text;

using static SendDataAgent.Services.IntegrationTasks.DataBaseProccesing.Dto.JobExecutionRequest;

namespace SendDataAgent.Services.Hosted.CsvRunner;

public class CsvRunnerService : ICsvRunnerService
{
    public (List<FileInfo> files, bool converted) ReadCsvFiles(List<FileInfo> files, EncodingType encodingType)
    {
        var convertedFiles = new List<FileInfo>();

        var binaries = files.Where(x => x.IsBinary()).Select(x=> x.Name).ToList();

        // One binary file aborts the whole batch before any conversion starts.
        if (binaries.Any()) throw new Exception("Foram Detectados arquivos em um formato não suportado na leitura de CSV, " +
            "os arquivos " + string.Join(", ", binaries) + " foi indentificado como binario");


        if (encodingType == EncodingType.UTF8 || encodingType == EncodingType.DEFAULT) 
            return (files, false);

        var systemDecodingType = _getSystemEncoding(encodingType);

        foreach (var file in files)
        {
            // For data.csv this gives data.csv_converted.csv in the same directory; an existing
            // file of that name is overwritten.
            var newFilePath = file.Directory!.FullName + "/" + file.Name + "_converted" + file.Extension;

            using (var reader = new StreamReader(file.FullName, systemDecodingType))
            using (var writer = new StreamWriter(newFilePath, false, Encoding.UTF8)) 
            {
                // Copies in 4096-character chunks, so each file is decoded and re-encoded without
                // loading it whole.
                var buffer = new char[4096];
                int charsRead;
                while ((charsRead = reader.Read(buffer, 0, buffer.Length)) > 0)
                {
                    writer.Write(buffer, 0, charsRead);
                }
            }

            convertedFiles.Add(new FileInfo(newFilePath));
        }

        return (convertedFiles, true);
    }


    /// <summary>
    /// Only UCS2 maps to something other than UTF-8; it becomes UTF-16 little-endian.
    /// </summary>
    private Encoding _getSystemEncoding(EncodingType encodingType)
    {
        return encodingType switch
        {
            EncodingType.DEFAULT or EncodingType.UTF8 => Encoding.UTF8,
            EncodingType.UCS2 => Encoding.Unicode,
            _ => Encoding.UTF8,
        };
    }
}
