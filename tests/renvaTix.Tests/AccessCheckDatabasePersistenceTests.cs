/*
 * Tests AccessCheckDatabasePersistence against the shared database. Each test starts from the rows
 * the constructor writes: two checkers, three groups (two of them under "Console") and three
 * permissions. The object under test is bound to the "Console" checker, so the tests check that
 * reads and writes reach only groups 10 and 11 and leave group 20 of "Other" as it was. xUnit
 * builds a new instance for each test, so the constructor's reset and seeding run before every
 * test.
 */
using System;
using System.Linq;
using renvaTix.Collections.Generic;
using renvaTix.Infrastructure.AppSecurity;
using renvaTix.Security;
using Xunit;

namespace renvaTix.Tests
{
	public class AccessCheckDatabasePersistenceTests
	{
		/// <summary>
		/// Bound to the checker named "Console", which is id 1 in the seeded rows, so groups 10 and
		/// 11 are visible through it and group 20 is not.
		/// </summary>
		private readonly AccessCheckDatabasePersistence m_persistence = new AccessCheckDatabasePersistence("Console");

		public AccessCheckDatabasePersistenceTests()
		{
			// Clears every test table first, so rows left by other test classes, such as machines
			// and agents, cannot change what these tests read.
			Db.Reset();
			Db.Checker(1, "Console", false);
			Db.Checker(2, "Other", false);
			// Db.Group stores the description as name + " group", so this group reads back as
			// "Admins group", which is what the assertions expect.
			Db.Group(10, 1, "Admins", "bob", "alice");
			Db.Group(11, 1, "Operators", "carol");
			Db.Group(20, 2, "Elsewhere", "dave");
			Db.Permission(10, "Run");
			Db.Permission(10, "Configure");
			Db.Permission(20, "Run");
		}

		/// <summary>
		/// Keeps the order the persistence returns. Assertions built on it compare without sorting,
		/// so they also fix that order.
		/// </summary>
		private static string[] Accounts(AccessGroupMember[] members)
		{
			return members.Select(m => m.Name).ToArray();
		}

		[Fact]
		public void SecurityIsSwitchedOnForOneCheckerOnly()
		{
			// A checker name with no row reads as false rather than throwing.
			Assert.False(new AccessCheckDatabasePersistence("Unknown").GetSecuritySettings());
			Assert.False(m_persistence.GetSecuritySettings());

			m_persistence.SetSecuritySettings(true);

			Assert.True(m_persistence.GetSecuritySettings());
			// Turning security on for "Console" leaves "Other" off, which is the "one checker
			// only" that the test checks.
			Assert.False(new AccessCheckDatabasePersistence("Other").GetSecuritySettings());
		}

		[Fact]
		public void AccessGroupsOfTheCheckerComeWithMembersAndPermissions()
		{
			AccessGroup[] groups = m_persistence.GetAccessGroups();

			// Ids are compared as boxed ints, and a later line casts Id to int, so group ids come
			// back as int values.
			Assert.Equal(new object[] { 10, 11 }, groups.Select(g => g.Id).ToArray());
			Assert.Equal("Admins group", groups[0].Description);
			Assert.Equal(new[] { "alice", "bob" }, groups[0].Members.Select(m => m.Name).OrderBy(n => n).ToArray());
			Assert.Equal(new[] { "Configure", "Run" }, groups[0].Permissions.Select(p => p.PermissionText).OrderBy(n => n).ToArray());
			Assert.Equal("carol", groups[1].Members.Single().Name);

			// The info call returns groups without loading members, as the null Members shows. The
			// failure test relies on this to get a group whose member set is null.
			AccessGroup[] info = m_persistence.GetAccessGroupInfo();
			Assert.Equal(new[] { "Admins", "Operators" }, info.Select(g => g.Name).OrderBy(n => n).ToArray());
			Assert.Null(info[0].Members);

			AccessGroup group = m_persistence.GetAccessGroup(11);
			Assert.Equal(11, (int)group.Id);
			Assert.Equal("Operators", group.Name);
			Assert.Equal("Operators group", group.Description);
		}

		[Fact]
		public void SetAccessGroupsLeavesExactlyTheMembersGiven()
		{
			AccessGroup admins = new AccessGroup(10, "Admins", "", new Set<AccessGroupPermission>());
			admins.Members.Add(new AccessGroupMember("erin", SID_NAME_USE.SidTypeUser, "S-erin"));

			// Only group 10 is passed, yet group 11 ends up with no members. So SetAccessGroups is
			// expected to replace the members of every group of this checker, while dave in
			// "Other" stays.
			m_persistence.SetAccessGroups(new AccessGroup[] { admins });

			Assert.Equal(new[] { "erin" }, Accounts(m_persistence.GetAccessGroupMembers(10)));
			Assert.Empty(m_persistence.GetAccessGroupMembers(11));
			Assert.Equal(new[] { "dave" }, Accounts(new AccessCheckDatabasePersistence("Other").GetAccessGroupMembers(20)));
		}

		[Fact]
		public void FailedSetAccessGroupsThrowsAndKeepsTheMembers()
		{
			AccessGroup admins = new AccessGroup(10, "Admins", "", new Set<AccessGroupPermission>());
			admins.Members.Add(new AccessGroupMember("erin", SID_NAME_USE.SidTypeUser, "S-erin"));
			// Taken from the info call, so its Members is null. Writing it after admins is
			// expected to throw partway through the update.
			AccessGroup operatorsWithoutMembers = m_persistence.GetAccessGroupInfo().Single(g => g.Name == "Operators");

			// After the throw, both groups still hold their original members, so the earlier
			// change to group 10 must not remain.
			Assert.ThrowsAny<Exception>(() => m_persistence.SetAccessGroups(new AccessGroup[] { admins, operatorsWithoutMembers }));

			Assert.Equal(new[] { "alice", "bob" }, Accounts(m_persistence.GetAccessGroupMembers(10)));
			Assert.Equal(new[] { "carol" }, Accounts(m_persistence.GetAccessGroupMembers(11)));
		}

		[Fact]
		public void MembersAreAddedUpdatedFoundAndRemoved()
		{
			// The apostrophe checks that the name is stored intact. The second call uses the same
			// name, so it is expected to update that row, not add one.
			m_persistence.SetAccessGroupMember(10, new AccessGroupMember("o'neil", SID_NAME_USE.SidTypeUser, "S-1"));
			m_persistence.SetAccessGroupMember(10, new AccessGroupMember("o'neil", SID_NAME_USE.SidTypeGroup, "S-2"));

			Assert.Equal(new[] { "alice", "bob", "o'neil" }, Accounts(m_persistence.GetAccessGroupMembers(10)));
			AccessGroupMember member = m_persistence.GetAccessGroupMember(10, "o'neil");
			Assert.Equal(SID_NAME_USE.SidTypeGroup, member.Sidnameuse);
			Assert.Equal("S-2", member.SidString);
			// carol belongs to group 11, not 10, so the lookup is scoped to the group and yields
			// null.
			Assert.Null(m_persistence.GetAccessGroupMember(10, "carol"));

			m_persistence.RemoveAccessGroupMember(10, "o'neil");

			Assert.Null(m_persistence.GetAccessGroupMember(10, "o'neil"));
		}

		[Fact]
		public void PermissionsAreStoredForTheGroup()
		{
			m_persistence.SetAccessGroupPermission(11, new AccessGroupPermission("Execute"));
			// Adding the same permission a second time leaves a single row.
			m_persistence.SetAccessGroupPermission(11, new AccessGroupPermission("Execute"));

			Assert.Equal(new[] { "Execute" }, m_persistence.GetAccessGroupPermissions(11).Select(p => p.PermissionText).ToArray());
			// Run was inserted before Configure, yet the unsorted result is Configure, Run, so the
			// returned order is not the insertion order.
			Assert.Equal(new[] { "Configure", "Run" }, m_persistence.GetAccessGroupPermissions(10).Select(p => p.PermissionText).ToArray());
		}
	}
}
