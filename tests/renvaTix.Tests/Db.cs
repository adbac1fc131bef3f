/*
 * Clears and seeds the shared database through NNonQuery.Execute, passing each value as the
 * positional parameter @p0, @p1 and so on, in argument order. Traced captures what the code under
 * test writes to Trace, which several test classes compare with expected journal lines.
 */
using System;
using System.Diagnostics;
using System.IO;
using renvaTix.ADO;
using Xunit;

// The tests share one database, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace renvaTix.Tests
{
	/// <summary>
	/// Rows for the tests, written straight into the database that App.config names.
	/// </summary>
	internal static class Db
	{
		/// <summary>
		/// Link and member tables come before the groups, checkers and agents they refer to, so
		/// child rows are deleted first.
		/// </summary>
		private static readonly string[] s_tables = { "AccessGroupAccounts", "AccessGroupPermissions", "AccessGroups", "AccessCheckers",
			"LinkAgentGroupsAgents", "Agents", "AgentGroups", "Machines", "VaultedCredentials" };

		public static void Reset()
		{
			foreach (string table in s_tables)
				NNonQuery.Execute("DELETE FROM " + table);
		}

		public static void Checker(int id, string name, bool enabled)
		{
			NNonQuery.Execute("INSERT INTO AccessCheckers (access_checker_id, access_checker_name, enable_security) VALUES (@p0, @p1, @p2)", id, name, enabled);
		}

		public static void Group(int id, int checkerId, string name, params string[] accounts)
		{
			NNonQuery.Execute("INSERT INTO AccessGroups (access_group_id, access_checker_id, access_group_name, description) VALUES (@p0, @p1, @p2, @p3)", id, checkerId, name, name + " group");
			foreach (string account in accounts)
				NNonQuery.Execute("INSERT INTO AccessGroupAccounts VALUES (@p0, @p1, 1, @p2)", id, account, "S-" + account);
		}

		public static void Permission(int groupId, string text)
		{
			NNonQuery.Execute("INSERT INTO AccessGroupPermissions VALUES (@p0, @p1)", groupId, text);
		}
	
		public static void Machine(string name, int configuredPlatform, int foundPlatform, bool replAgentDeployable)
		{
			// Also depends on column order: name, configured platform, found platform, replication
			// flag.
			NNonQuery.Execute("INSERT INTO Machines VALUES (@p0, @p1, @p2, @p3)", name, configuredPlatform, foundPlatform, replAgentDeployable);
		}

		public static void Link(string groupId, string agentId)
		{
			// Ids arrive as URI instance strings and are parsed as ints. A non-numeric string
			// throws FormatException.
			NNonQuery.Execute("INSERT INTO LinkAgentGroupsAgents VALUES (@p0, @p1)", int.Parse(groupId), int.Parse(agentId));
		}

		/// <summary>
		/// What Trace was given while the action ran.
		/// </summary>
		public static string Traced(Action action)
		{
			StringWriter trace = new StringWriter();
			TextWriterTraceListener listener = new TextWriterTraceListener(trace);
			// Trace.Listeners is global, so text traced by any code while the action runs is
			// captured. This relies on the tests not running in parallel.
			Trace.Listeners.Add(listener);
			try
			{
				action();
			}
			finally
			{
				// Runs even when the action throws, so the listener never stays attached for later
				// tests. The exception still propagates, and no text is returned in that case.
				listener.Flush();
				Trace.Listeners.Remove(listener);
			}
			return trace.ToString();
		}
	}
}
