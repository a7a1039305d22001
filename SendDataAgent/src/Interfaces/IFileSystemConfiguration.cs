/*
 * Supplies one string setting, ArmazenamentoDeArquivos, which is read-only to this interface's
 * consumers.
 */
namespace SendDataAgent.Interfaces;
public interface IFileSystemConfiguration
{
    string ArmazenamentoDeArquivos { get; }
}
