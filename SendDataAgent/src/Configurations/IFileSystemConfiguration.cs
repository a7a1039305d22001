/*
 * Exposes the storage folder name that result files are written under.
 */
namespace SendDataAgent.Configurations
{
    public interface IFileSystemConfiguration : Interfaces.IFileSystemConfiguration
    {
        string ArmazenamentoDeArquivos { get; }
    }
}
