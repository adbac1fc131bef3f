// STAND-IN: this class stands in for the agent-control layer, which installs, uninstalls,
// upgrades, checks and purges agent services on remote machines. It commands no machine: it
// keeps the Agents table as that layer would after each call. A server's start-up registers it
// with AgentManager.SetDelegates("Legacy", typeof(LegacyAgentControl)).
using System;
using renvaTix.ADO;
using renvaTix.DataCollector.AgentManagement.Tables;
using renvaTix.Enums;

namespace AgentControl
{
	public static class LegacyAgentControl
	{
		private static bool IsInstalled(AgentType agentType, string host)
		{
			using (Agents agents = new Agents())
			{
				agents.Criteria = "type = @p0 AND agents_machine = @p1 AND is_purged = 0";
				agents.Query((int)agentType, host);
				return agents.RecordCount > 0;
			}
		}

		/// <summary>
		/// Records the agent with a new service guid; an agent purged before is installed again.
		/// </summary>
		public static AgentOperationSuccessReason LegacyInstallAgentMethod(AgentType agentType, string serverName, int port, string userName, string password, int timeout)
		{
			if (password == null)
				throw new UnauthorizedAccessException(String.Format("No password was given for {0} on {1}.", userName, serverName));
			if (IsInstalled(agentType, serverName))
				return AgentOperationSuccessReason.AgentAlreadyInstalled;
			NNonQuery.Execute("INSERT INTO Agents (type, agents_machine, listen_port, user_name, platform, service_guid)"
				+ " VALUES (@p0, @p1, @p2, @p3, COALESCE((SELECT platform_type FROM Machines WHERE machine_name = @p1), 0), @p4)"
				+ " ON DUPLICATE KEY UPDATE listen_port = @p2, user_name = @p3, service_guid = @p4, is_purged = 0",
				(int)agentType, serverName, port, userName, Guid.NewGuid().ToString());
			return AgentOperationSuccessReason.Success;
		}

		public static AgentOperationSuccessReason LegacyUninstallAgentMethod(AgentType agentType, string serverName, int port, string userName, string password, int timeout)
		{
			return IsInstalled(agentType, serverName) ? AgentOperationSuccessReason.Success : AgentOperationSuccessReason.AgentAlreadyUninstalled;
		}

		public static AgentOperationSuccessReason LegacyUpgradeAgentMethod(AgentType agentType, string agent, int port, string userName, string password, int timeout)
		{
			if (!IsInstalled(agentType, agent))
				throw new InvalidOperationException(String.Format("No {0} is installed on {1}.", agentType, agent));
			return AgentOperationSuccessReason.Success;
		}

		/// <summary>
		/// Answers for the service with the guid, installed and not purged.
		/// </summary>
		public static AgentOperationSuccessReason LegacyPerformHealthCheckMethod(AgentType agentType, ref Guid guid, PlatformType platform, string agent)
		{
			using (Agents agents = new Agents())
			{
				agents.Criteria = "service_guid = @p0 AND is_purged = 0";
				agents.Query(guid.ToString());
				if (agents.RecordCount == 0)
					throw new InvalidOperationException(String.Format("The agent service {0} on {1} does not answer.", guid, agent));
			}
			return AgentOperationSuccessReason.Success;
		}

		public static AgentOperationSuccessReason LegacyPurgeAgentMethod(AgentType agentType, string agent)
		{
			return AgentOperationSuccessReason.Success;
		}
	}
}
