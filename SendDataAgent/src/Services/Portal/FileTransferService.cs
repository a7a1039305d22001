/*
 * Uploads a local file to the portal, first with the tus resumable protocol through
 * TusDotNetClient. If that throws, it falls back to a single multipart POST limited to 100,000,000
 * bytes. TransmitFileAsync drives both steps and reports which one succeeded and the name the
 * server gave the file. The private helpers return an error flag that is true on failure, the
 * reverse of the success flag TransmitFileAsync returns. Both attempts send the company token as
 * bearer, the agent token and a fingerprint derived from it.
 */
using Microsoft.AspNetCore.Http.Connections.Client;
using SendDataAgent.Configurations.Interfaces;
using SendDataAgent.Utils;
using Serilog;
using System.Net.Http.Headers;
using TusDotNetClient;

namespace SendDataAgent.Services.Portal;
//TransmitirArquivo
public class FileTransferService: IFileTransferService
{  
  #region Dependencies
  private readonly ILogger _logger;
  private readonly ICosmosConfiguration _cosmosConfiguration;  
  private readonly IUserConfiguration _userConfiguration;  
  #endregion  
  
  #region Constructors
  public FileTransferService(ILogger logger,  ICosmosConfiguration cosmosConfiguration, IUserConfiguration userConfiguration)
  {
    _logger = logger;
    _cosmosConfiguration = cosmosConfiguration;
    _userConfiguration = userConfiguration;
  }
  #endregion
  
  /// <summary>
  /// On the tus path the server name is taken to be the local file name; only the fallback replaces
  /// it with the name the server returns. On success the message is null; on failure the name and
  /// method are null and both helpers' messages give way to a fixed text.
  /// </summary>
  public async Task<(bool success, string message, string serverfilename, UploadMethodType? method)> TransmitFileAsync(FileInfo file, CancellationToken cancellationToken)
  {
    var (webPostError, webPostMessage) = await WebPostFileAsync(methodUri: $"api/FileManagerChunked", file: file, cancellationToken);

    string serverfilename = file.Name;
    UploadMethodType method = UploadMethodType.TUS;

    if (webPostError)
    {
      var (fallbackError, FallbackErrorMessage, serverfilenamefallback) = await WebPostRequestAsyncFallback($"api/FileManager", file, cancellationToken);
      if (!fallbackError)
      {
        serverfilename = serverfilenamefallback;
        method = UploadMethodType.FileStorage;
      }
      else
      {
        return (false, "Não foi possivel fazer o upload arquivo", null, null);
      }
    }

    return (true, null, serverfilename, method);
  }
  
  private async Task<(bool fileUploadError, string? fileUploadErrorMessage)> WebPostFileAsync(string methodUri, FileInfo file, CancellationToken cancellationToken = default)
  {
    var endpoint = PathUtils.CombineAlternate(_cosmosConfiguration.EnderecoWebApiPortal, methodUri);

    List<(string, string)> metadata = new List<(string, string)> {
      ("filename", file.Name)
    };    
    
    var client = new TusClient(timeout: 120000);

    // Header names differ from WebRequestService: the agent token goes under DataAgentId, and the
    // configured API version is sent instead of the assembly version.
    client.AdditionalHeaders.Add("Authorization", "Bearer " + _userConfiguration.CompanyToken);
    client.AdditionalHeaders.Add("DataAgentId", _userConfiguration.Token);
    client.AdditionalHeaders.Add("api-version", _cosmosConfiguration.ApiVersion);
    client.AdditionalHeaders.Add("FingerPrint", _cosmosConfiguration.GetFingerPrint(_userConfiguration.Token));    
    
    _logger.Information("Gerados as Header do arquivo");

    var chunkSize = 5;

    try
    {
      // CreateAsync registers the upload with the filename metadata and returns the URL that the
      // chunked upload below must target.
      string fileUrl = await client.CreateAsync(endpoint, file, metadata.ToArray());
      _logger.Information("fileUrl gerado {fileurl}",fileUrl);

      // The stream is disposed when the upload finishes or throws; if the file cannot be opened,
      // the exception lands in the catch and TransmitFileAsync moves to the fallback.
      using (var filestream = System.IO.File.Open(file.FullName, FileMode.Open))
      {        
        var uploadOperation = client.UploadAsync(fileUrl, filestream, chunkSize, cancellationToken);
        // The handler is attached before the operation is awaited, so progress reports reach
        // UploadOperation_Progressed.
        uploadOperation.Progressed += this.UploadOperation_Progressed;
        
        var result = await uploadOperation;

        _logger.Information("resultado {result}",Newtonsoft.Json.JsonConvert.SerializeObject(result));
        // false means no error; every exception, cancellation included, becomes (true, message) in
        // the catch below.
        return (false, null);
      }
    }
    catch (Exception e)
    {
      _logger.Error(e, $"error endpoint operations");
      return (true, e.Message);
    }
  }
  
  private async Task<(bool error, string? message , string? serverFileName)> WebPostRequestAsyncFallback(string methodUri, FileInfo file, CancellationToken cancellationToken = default)
  {    
    // Joined by plain concatenation, not PathUtils.CombineAlternate, so the configured base
    // address is used exactly as stored.
    var endpoint = _cosmosConfiguration.EnderecoWebApiPortal + methodUri;

    // 100 * 1000000 is 100,000,000 bytes; a 150,000,000-byte file is refused here before any
    // connection is made.
    if (file.Length > (100 * 1000000))
    {
      return (true, $"o tamanho maximo de upload para arquivos no modo de fallback é 100mb", null);
    }

    try
    {
      using HttpClient client = new HttpClient();
      {
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _userConfiguration.CompanyToken);
        client.DefaultRequestHeaders.Add("AgentToken", _userConfiguration.Token);
        client.DefaultRequestHeaders.Add("FingerPrint", _cosmosConfiguration.GetFingerPrint(_userConfiguration.Token));
        client.Timeout = new TimeSpan(0, 5, 0);
        
        MultipartFormDataContent form = new MultipartFormDataContent();
      
        using FileStream fs = File.OpenRead(file.FullName);
      
        var streamContent = new StreamContent(fs);
        // The whole file is read into memory before posting, a size bounded by the check above.
        var fileContent = new ByteArrayContent(await streamContent.ReadAsByteArrayAsync());
        fileContent.Headers.ContentType = MediaTypeHeaderValue.Parse("multipart/form-data");
        form.Add(fileContent, "files", file.Name);
        
        var response = await client.PostAsync(endpoint, form, cancellationToken);
        var result = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
          return ( true, string.Format("Erro inesperado na conexao com o servidor - [MOTIVO] {0} - [STATUS CODE] {1} - [MENSAGEM RETORNADA] {2}",response.ReasonPhrase,response.StatusCode,result), null);
        }

        // The body is read as a JSON object keyed by the uploaded file name, e.g.
        // {"report.zip":"<server name>"}, and the value under the local name becomes the server
        // file name; a body that is not valid JSON throws and is reported by the catch below.
        dynamic cObject = Newtonsoft.Json.JsonConvert.DeserializeObject(result);
        var serverfilename = cObject[file.Name];
        
        return (false, null, (string)serverfilename);                    
      }
    }
    catch (Exception e)
    {
      return (true, "Não foi possivel fazer o upload do arquivo no modo de fallback - [INTERNA] - " + e.Message, null);
    }                                  
  }

  /// <summary>
  /// Matches the TusDotNetClient progress callback (bytes sent so far, total bytes) and only logs
  /// the pair.
  /// </summary>
  private void UploadOperation_Progressed(long bytesTransferred, long bytesTotal)
  {
    _logger.Information("Tranferencia de arquivo em andamento {tranferido} - {total}", bytesTransferred, bytesTotal);
  }
}
