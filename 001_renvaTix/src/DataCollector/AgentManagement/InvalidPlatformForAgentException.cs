/*
 * An exception whose message names the operation, the agent type's display name and the host, for
 * example "… of the server agent refused: the platform of host h cannot run it."
 */
using System;
using renvaTix.Enums;
using renvaTix.ErrorHandling;

namespace renvaTix.DataCollector.AgentManagement
{
	/// <summary>
	/// The host's platform cannot run the agent.
	/// </summary>
	public class InvalidPlatformForAgentException : AllatorApplicationException
	{
		public InvalidPlatformForAgentException(string host, AgentType agentType, AgentOperation operation)
			: base(String.Format("{0} of the {1} refused: the platform of host {2} cannot run it.", operation, InfrastructureDependentObject.AgentTypeToString(agentType), host))
		{
		}
	}
}
