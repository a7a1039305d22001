namespace SendDataAgent.Configurations.Interfaces
{
    /// <summary>
    /// Cosmos Agents Configurations
    /// </summary>
    public interface IUserConfiguration
    {
        /// <summary>
        /// Cosmos user's token
        /// </summary>
        string Token { get; set; }

        /// <summary>
        /// Cosmos company token
        /// </summary>
        string CompanyToken { get; set; }

        /// <summary>
        /// Cosmos company id
        /// </summary>
        int CompanyId { get; set; }
    }
}
