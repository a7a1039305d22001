using System;

namespace SendDataAgent.Configurations.Interfaces
{
    /// <summary>
    /// Cosmos Agents Configurations
    /// </summary>
    public interface ICosmosConfiguration
    {
        /// <summary>
        /// Cosmos portal endpoint
        /// </summary>
        string EnderecoWebApiPortal { get; }

        /// <summary>
        /// Cosmos V2 API version
        /// </summary>
        string ApiVersion { get; }

        /// <summary>
        /// Settable delegate, invoked on each read, so the version string can change between calls.
        /// </summary>
        Func<string> GetAgentVersion { get; set; }

        /// <summary>
        /// Settable delegate taking one string; its result is computed per call, never cached here.
        /// </summary>
        Func<string, string> GetFingerPrint { get; set; }
    }
}
