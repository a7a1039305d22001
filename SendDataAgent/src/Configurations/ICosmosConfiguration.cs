/*
 * Exposes the portal web API address and the API version to consumers.
 */
namespace SendDataAgent.Configurations
{
    public interface ICosmosConfiguration : Interfaces.ICosmosConfiguration
    {
        string EnderecoWebApiPortal { get; }
        string ApiVersion { get; }
    }
}
