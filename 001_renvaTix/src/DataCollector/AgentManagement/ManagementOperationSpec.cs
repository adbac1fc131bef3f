/*
 * Describes one agent management operation for its handlers. The constructor is private, so the
 * four factory methods are the only way to get a spec, each with its fixed operation name. The
 * journal stays null until a caller sets it while the operation runs. Handlers receive the spec,
 * and failure handlers also receive the exception.
 */
using System;
using renvaTix.Infrastructure.Manifest;

namespace renvaTix.DataCollector.AgentManagement
{
	internal delegate bool ManagementOperationHandler(ManagementOperationSpec spec);

	internal delegate void ManagementOperationFailureHandler(ManagementOperationSpec spec, Exception e);

	/// <summary>
	/// One agent management operation: its name and, while it runs, its journal.
	/// </summary>
	internal class ManagementOperationSpec
	{
		private string m_sOp;
		private OperationJournal m_journal;

		private ManagementOperationSpec(string sOp)
		{
			m_sOp = sOp;
		}

		public string Op
		{
			get { return m_sOp; }
		}

		public OperationJournal Journal
		{
			set { m_journal = value; }
			get { return m_journal; }
		}

		public static ManagementOperationSpec ForDeploy()
		{
			return new ManagementOperationSpec("AgentManagement.Deploy");
		}

		public static ManagementOperationSpec ForUndeploy()
		{
			return new ManagementOperationSpec("AgentManagement.Undeploy");
		}

		public static ManagementOperationSpec ForUpgrade()
		{
			return new ManagementOperationSpec("AgentManagement.Upgrade");
		}

		public static ManagementOperationSpec ForCheckHealth()
		{
			return new ManagementOperationSpec("AgentManagement.CheckHealth");
		}
	}
}
