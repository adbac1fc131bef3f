/*
 * An Agent for a server, loaded just as its base loads.
 */
namespace renvaTix.DataCollector.AgentManagement
{
	public class ServerAgent : Agent
	{
		public ServerAgent(ObjectFactory owningFactory, Uri uri)
			: base(owningFactory, uri)
		{
		}
	}
}
