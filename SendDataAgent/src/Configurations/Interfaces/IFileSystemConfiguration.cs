/*
 * Declares a single read-only string setting, ArmazenamentoDeArquivos, for its consumers.
 */
namespace SendDataAgent.Configurations.Interfaces
{
    public interface IFileSystemConfiguration
    {
        string ArmazenamentoDeArquivos { get; }
    }
}
