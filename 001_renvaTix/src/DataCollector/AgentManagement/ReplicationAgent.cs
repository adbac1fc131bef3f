/*
 * An Agent for replication, loaded just as its base loads.
 */
namespace renvaTix.DataCollector.AgentManagement
{
	public class ReplicationAgent : Agent
	{
		public ReplicationAgent(ObjectFactory owningFactory, Uri uri)
			: base(owningFactory, uri)
		{
		}
	}
}
