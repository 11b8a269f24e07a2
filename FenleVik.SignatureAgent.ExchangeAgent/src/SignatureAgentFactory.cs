/*
 * Gives Exchange's routing pipeline its agent: each CreateAgent call builds a new SignatureAgent,
 * which subscribes itself to categorized-message events, and traces the creation.
 */
using FenleVik.SignatureAgent.BusinessLogic;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;

namespace FenleVik.SignatureAgent.ExchangeAgent
{
    public class SignatureAgentFactory : RoutingAgentFactory
    {
        public override RoutingAgent CreateAgent(SmtpServer server)
        {
            var agent = new SignatureAgent();
            Tracing.TraceInformation("Created Signature Transport Agent in factory.");
            return agent;
        }
    }
}
