/*
 * Declares settable token, company token, pool id, id, name and description; UserConfiguration
 * implements it and adds a company id.
 */
namespace SendDataAgent.Configurations
{
    public interface IUserConfiguration : Interfaces.IUserConfiguration
    {
        string Token { get; set; }
        string CompanyToken { get; set; }
        int AgentPoolId { get; set; }
        int Id { get; set; }
        string Name { get; set; }
        string Description { get; set; }
    }
}
