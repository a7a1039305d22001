/*
 * Command-line switches that CommandLineParser binds in HostService.Configure. All of them are
 * optional: the flags default to false and the tokens to null. Program checks only for the literal
 * "--configure", so "-f" alone does not select configuration mode.
 */
using CommandLine;

namespace SendDataAgent.Windows
{
    public class Options
    {
        [Option('f', "configure", Required = false, HelpText = "indica que o sistema esta no modo de configuração.", Default = false)]
        public bool configure { get; set; }

        [Option('v', "verbose", Required = false, HelpText = "mostra o log no console.", Default = false)]
        public bool verbose { get; set; }

        [Option('a', "agentToken", Required = false, HelpText = "token de agente.", Default = null)]
        public string agentToken { get; set; }

        [Option('c', "companyToken", Required = false, HelpText = "token de empresa.", Default = null)]
        public string companyToken { get; set; }
    }
}
