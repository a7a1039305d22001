/*
 * Holds mutable user and company credentials: two tokens and a company id.
 */
namespace SendDataAgent.Interfaces;

public interface IUserConfiguration
{
    string Token { get; set; }
    string CompanyToken { get; set; }

    int CompanyId { get; set; }
}
