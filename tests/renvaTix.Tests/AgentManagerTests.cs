/*
 * Tests AgentManager, taken from an ObjectFactory by its well-known URI, through deploying,
 * undeploying, upgrading, health checks, purging and grouping, using machines seeded into the
 * shared database. Results are checked in three ways: return values and exceptions, Trace text
 * captured by Db.Traced, and change broadcasts from the static
 * InfrastructureDependentObject.ObjectChanged event. Each broadcast is recorded as a "change id"
 * string. The constructor registers the "Legacy" agent control before creating the manager, and
 * Dispose unhooks the static event, so an instance stops recording once its test ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AgentControl;
using renvaTix.DataCollector;
using renvaTix.DataCollector.AgentManagement;
using renvaTix.Enums;
using renvaTix.Tasks;
using Xunit;

namespace renvaTix.Tests
{
	public class AgentManagerTests : IDisposable
	{
		private readonly ObjectFactory m_factory = new ObjectFactory();
		private readonly AgentManager m_manager;
		private readonly List<string> m_broadcasts = new List<string>();

		public AgentManagerTests()
		{
			Db.Reset();
			// Arguments are name, configured platform, found platform and the replication flag.
			// host2003 has only a configured platform, host2008 and host64 only found ones, and
			// only host64 allows replication agents.
			Db.Machine("host2003", (int)PlatformType.WindowsServer2003, 0, false);
			Db.Machine("host2008", 0, (int)PlatformType.WindowsServer2008, false);
			Db.Machine("host64", 0, (int)PlatformType.WindowsServer2008x64, true);
			Db.Machine("hostMixed", (int)PlatformType.WindowsServer2003x64, (int)PlatformType.WindowsServer2003, false);
			// Registers LegacyAgentControl under "Legacy". A legacy method with no registered
			// implementation throws NotImplementedException, as the last test shows.
			AgentManager.SetDelegates("Legacy", typeof(LegacyAgentControl));
			InfrastructureDependentObject.ObjectChanged += OnObjectChanged;
			m_manager = (AgentManager)m_factory.GetObject(AgentManager.WellKnownUri);
		}

		public void Dispose()
		{
			InfrastructureDependentObject.ObjectChanged -= OnObjectChanged;
		}

		/// <summary>
		/// Builds strings such as "Added " + id, which the assertions search for.
		/// </summary>
		private void OnObjectChanged(Uri id, ObjectChange change)
		{
			m_broadcasts.Add(change + " " + id);
		}

		/// <summary>
		/// Uses fixed credentials, port 4000 and false as the last argument, then reads the agent
		/// back by type and host.
		/// </summary>
		private Agent Deploy(AgentType type, string host)
		{
			m_manager.DeployAgent("admin", "secret", 4000, type, host, false);
			return (Agent)m_manager.GetAgent(type, host);
		}

		[Fact]
		public void DeployLeavesAServerAgentAndBroadcastsTheAdd()
		{
			string trace = Db.Traced(delegate { m_manager.DeployAgent("admin", "secret", 4000, AgentType.LegacyServerAgent, "host2003", false); });

			ServerAgent agent = Assert.IsType<ServerAgent>(m_manager.GetAgent(AgentType.LegacyServerAgent, "host2003"));
			Assert.True(m_manager.IsAgentDeployedToHost(AgentType.LegacyServerAgent, "host2003"));
			Assert.Equal(4000, agent.ListenPort);
			Assert.Contains("AgentManagement.DeployStarted: Deploying a server agent to host host2003 on port 4000 as admin.", trace);
			Assert.Contains("AgentManagement.DeploySucceeded: The server agent was deployed to host host2003.", trace);
			Assert.Contains("Added " + agent.Id, m_broadcasts);
		}

		[Fact]
		public void DeployIsRefusedBeforeInstalling()
		{
			string trace = Db.Traced(delegate
			{
				// unknownHost has no Machines row, so deploying is refused on platform. The
				// refusal is still journaled as DeployFailed, and no agent is recorded.
				Assert.Throws<InvalidPlatformForAgentException>(() => Deploy(AgentType.LegacyServerAgent, "unknownHost"));
			});
			Assert.Contains("AgentManagement.DeployFailed: Deploying a server agent to host unknownHost failed:", trace);
			Assert.False(m_manager.IsAgentDeployedToHost(AgentType.LegacyServerAgent, "unknownHost"));

			// host64 is x64, so it rejects the legacy server agent. host2003 lacks the replication
			// flag, so a replication agent there is refused as proxied.
			Assert.Throws<InvalidPlatformForAgentException>(() => Deploy(AgentType.LegacyServerAgent, "host64"));
			Assert.Throws<AgentIsProxiedException>(() => Deploy(AgentType.ReplAgent, "host2003"));
			trace = Db.Traced(delegate
			{
				// A null password with the last argument true fails as an argument error before
				// anything is traced, hence the empty trace.
				Assert.Throws<ArgumentException>(() => m_manager.DeployAgent("admin", null, 4000, AgentType.LegacyServerAgent, "host2003", true));
			});
			Assert.Equal("", trace);
		}

		[Fact]
		public void VaultedPasswordIsTakenWhenNoneIsGiven()
		{
			// With no password given and none vaulted yet, deploying fails as unauthorized.
			Assert.Throws<UnauthorizedAccessException>(() => m_manager.DeployAgent("admin", null, 4000, AgentType.LegacyServerAgent, "host2003", false));

			// Deploying with the last argument true vaults the admin credentials, which is why the
			// next call with a null password succeeds, even though it is for another host and
			// agent type.
			m_manager.DeployAgent("admin", "secret", 4000, AgentType.ReplAgent, "host64", true);
			m_manager.DeployAgent("admin", null, 4000, AgentType.LegacyServerAgent, "host2003", false);

			Assert.True(m_manager.IsAgentDeployedToHost(AgentType.LegacyServerAgent, "host2003"));
		}

		[Fact]
		public void DeployTaskDeploysAndAFailureInsideATaskIsOnlyJournaled()
		{
			// Runs tasks through a dispatcher built on the same factory, so the task reaches the
			// same manager.
			Dispatcher dispatcher = new Dispatcher(m_factory);
			Task task = m_manager.CreateDeployAgentTask("admin", "secret", 4000, AgentType.LegacyServerAgent, "host2003", false);

			dispatcher.Execute(task);

			Assert.Equal("Deploying a server agent to host host2003.", task.Description);
			Assert.True(m_manager.IsAgentDeployedToHost(AgentType.LegacyServerAgent, "host2003"));
			string trace = Db.Traced(delegate
			{
				// host64 rejects the server agent inside the task. The dispatcher does not throw,
				// the failure appears only as DeployFailed in the trace, and the in-task flag is
				// cleared afterwards.
				dispatcher.Execute(m_manager.CreateDeployAgentTask("admin", "secret", 4000, AgentType.LegacyServerAgent, "host64", false));
			});
			Assert.Contains("AgentManagement.DeployFailed", trace);
			Assert.False(Dispatcher.IsWithinExecutingTask);
		}

		[Fact]
		public void UndeployBroadcastsTheDeleteAndPurges()
		{
			Agent agent = Deploy(AgentType.LegacyServerAgent, "host2003");

			m_manager.UndeployAgent(agent.Id, null, null);

			Assert.Contains("Deleted " + agent.Id, m_broadcasts);
			// After undeploying, the agent no longer counts as deployed, which is the purge in the
			// test name.
			Assert.False(m_manager.IsAgentDeployed(agent.Id));
		}

		[Fact]
		public void UpgradeAndHealthChecksAreJournaled()
		{
			Agent agent = Deploy(AgentType.LegacyServerAgent, "host2003");
			Agent replication = Deploy(AgentType.ReplAgent, "host64");

			string trace = Db.Traced(delegate
			{
				m_manager.UpgradeAgent(agent.Id);
				m_manager.CheckAgentHealth(new Uri[] { agent.Id, replication.Id });
			});

			Assert.Contains("AgentManagement.UpgradeStarted: Upgrading the server agent on host2003 (port 4000) as admin.", trace);
			Assert.Contains("AgentManagement.UpgradeSucceeded", trace);
			Assert.Contains("Changed " + agent.Id, m_broadcasts);
			Assert.Contains("AgentManagement.CheckHealthStarted: Checking the health of the replication agent on host64", trace);
			// Counts matching lines: one CheckHealthSucceeded for each of the two ids given.
			Assert.Equal(2, trace.Split('\n').Count(line => line.Contains("AgentManagement.CheckHealthSucceeded")));
		}

		[Fact]
		public void PurgeMarksAnAgentPurgedAndOtherwiseRefreshes()
		{
			Agent agent = Deploy(AgentType.LegacyServerAgent, "host2003");

			// Purging a deployed agent marks it purged without a Changed broadcast.
			m_manager.PurgeAgent(agent.Id);
			Assert.False(m_manager.IsAgentDeployed(agent.Id));
			Assert.DoesNotContain("Changed " + agent.Id, m_broadcasts);
			// Purging the already purged agent refreshes it and broadcasts Changed. The unknown id
			// 999 must only not throw.
			m_manager.PurgeAgent(agent.Id);
			m_manager.PurgeAgent(new Uri(typeof(ServerAgent), 999));

			Assert.Contains("Changed " + agent.Id, m_broadcasts);
		}

		[Fact]
		public void GroupsAreCreatedOnceAndFound()
		{
			AgentGroup group = (AgentGroup)m_manager.CreateGroup("Lab", "first");
			// Creating "Lab" again keeps the same id and replaces the description with "second".
			AgentGroup again = (AgentGroup)m_manager.CreateGroup("Lab", "second");

			Assert.Equal(group.Id.InstanceData, again.Id.InstanceData);
			Assert.Contains("Added " + group.Id, m_broadcasts);
			Assert.Equal("second", ((AgentGroup)m_manager.GetGroup("Lab")).Description);
			Assert.Equal("Lab", ((AgentGroup)m_manager.GetGroup(group.Id)).Name);
			Assert.True(m_manager.DoesGroupExist("Lab"));
			Assert.False(m_manager.DoesGroupExist("Other"));
			// A URI of the wrong type is rejected. So is one whose instance data is the name
			// rather than the numeric id.
			Assert.Throws<ArgumentException>(() => m_manager.GetGroup(new Uri(typeof(ObjectFactory), group.Id.InstanceData)));
			Assert.Throws<ArgumentException>(() => m_manager.GetGroup(new Uri(typeof(AgentGroup), "Lab")));
		}

		[Fact]
		public void GrouplessAgentsAreTheDeployedOnesInNoGroup()
		{
			Agent grouped = Deploy(AgentType.LegacyServerAgent, "host2003");
			Agent free = Deploy(AgentType.ReplAgent, "host64");
			// Purged straight after deploying, so it counts as not deployed and must not appear
			// among the groupless agents.
			Agent purged = Deploy(AgentType.LegacyServerAgent, "host2008");
			m_manager.PurgeAgent(purged.Id);
			// Links the agent to the group directly in the link table. Db.Link parses both
			// instance strings as ints.
			Db.Link(((AgentGroup)m_manager.CreateGroup("Lab", "")).Id.InstanceData, grouped.Id.InstanceData);

			Assert.Equal(new[] { free.Id.ToString() }, m_manager.GetGrouplessAgents().Select(a => a.Id.ToString()).ToArray());
		}

		[Fact]
		public void HostsAcceptAgentsByPlatform()
		{
			// Cases accepted: a configured 2003 platform for the server agent, a found 2008
			// platform for the data collector, the replication agent only where the flag is set,
			// and the Unknown type even on a host with no row. Rejected: SqlMon on hostMixed, the
			// server agent on x64, SqlCE on host2003.
			Assert.True(m_manager.CanHostAcceptAgent(AgentType.LegacyServerAgent, "host2003"));
			Assert.True(m_manager.CanHostAcceptAgent(AgentType.LegacyDataCollector, "host2008"));
			Assert.False(m_manager.CanHostAcceptAgent(AgentType.LegacySqlMon, "hostMixed"));
			Assert.False(m_manager.CanHostAcceptAgent(AgentType.LegacyServerAgent, "host64"));
			Assert.True(m_manager.CanHostAcceptAgent(AgentType.ReplAgent, "host64"));
			Assert.False(m_manager.CanHostAcceptAgent(AgentType.ReplAgent, "host2008"));
			Assert.False(m_manager.CanHostAcceptAgent(AgentType.SqlCE, "host2003"));
			Assert.True(m_manager.CanHostAcceptAgent(AgentType.Unknown, "unknownHost"));
		}

		[Fact]
		public void OwnedChildrenAreAllAgentsAndGroups()
		{
			Deploy(AgentType.LegacyServerAgent, "host2003");
			Deploy(AgentType.ReplAgent, "host64");
			m_manager.CreateGroup("Lab", "");

			// typeof(object) matches every owned child: the two agents and the one group, hence
			// three.
			ICollection<object> children = m_manager.GetOwnedChildrenOfType(typeof(object));

			Assert.Equal(3, children.Count);
			Assert.Single(children.OfType<ServerAgent>());
			Assert.Single(children.OfType<ReplicationAgent>());
			Assert.Single(children.OfType<AgentGroup>());
		}

		[Fact]
		public void UnregisteredMethodsFailAndTaskDescriptionsNameHostAndType()
		{
			// Called with no delegate registered for CtrlPause, so the message names the missing
			// method.
			NotImplementedException e = Assert.Throws<NotImplementedException>(() => AgentManager.LegacyCtrlPause(AgentType.LegacyServerAgent, "host2003"));
			Assert.Equal("The method for CtrlPause has not been defined.", e.Message);

			Agent agent = Deploy(AgentType.LegacyServerAgent, "host2003");

			// Each task description names the agent kind and the host.
			Assert.Equal("Uninstalling the server agent on host2003.", m_manager.CreateUndeployAgentTask(agent.Id, null, null).Description);
			Assert.Equal("Upgrading the server agent on host2003.", m_manager.CreateUpgradeAgentTask(agent.Id).Description);
			Assert.Equal("Checking the health of the server agent on host2003.", m_manager.CreateCheckAgentHealthTask(agent.Id).Description);
			Assert.Equal("Purging any record of a server agent on host2003.", m_manager.CreatePurgeAgentTask(agent.Id).Description);
		}
	}
}
