/*
 * Exposes the portal address and API version, plus settable delegates that supply the agent
 * version and fingerprint.
 */
namespace SendDataAgent.Interfaces;

using System;

public interface ICosmosConfiguration
{
    string EnderecoWebApiPortal { get; }
    string ApiVersion { get; }

    Func<string> GetAgentVersion { get; set; }
    Func<string, string> GetFingerPrint { get; set; }
}
