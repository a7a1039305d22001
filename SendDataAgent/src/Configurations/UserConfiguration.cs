/*
 * Plain mutable holder for the user settings, with no validation; every member is an auto-property
 * with a public setter, and CompanyId is added beside the interface members.
 */
namespace SendDataAgent.Configurations
{
    public class UserConfiguration : IUserConfiguration
    {
        public string Token { get ; set ; }
        public string CompanyToken { get ; set; }
        public int AgentPoolId { get ; set; }
        public int Id { get ; set; }
        public string Name { get; set; }
        public string Description { get ; set ; }
        public int CompanyId { get; set; }
    }
}
