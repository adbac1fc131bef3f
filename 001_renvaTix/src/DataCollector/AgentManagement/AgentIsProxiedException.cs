using System;
using renvaTix.Enums;
using renvaTix.ErrorHandling;

namespace renvaTix.DataCollector.AgentManagement
{
	/// <summary>
	/// The host is served through a proxy, so the agent may not be deployed to it.
	/// </summary>
	public class AgentIsProxiedException : AllatorApplicationException
	{
		public AgentIsProxiedException(string host, AgentType agentType, AgentOperation operation)
			: base(String.Format("{0} of the {1} refused: host {2} is not marked as deployable.", operation, InfrastructureDependentObject.AgentTypeToString(agentType), host))
		{
		}
	}
}
