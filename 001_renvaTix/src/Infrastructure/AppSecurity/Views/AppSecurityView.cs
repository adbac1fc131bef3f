/*
 * A query over AppSecurityView, filtered either by checker name alone or by checker name and group
 * id; the properties read one joined row at a time. Because each row pairs one account with one
 * permission, a group with 2 accounts and 3 permissions yields 6 rows, and each of them repeats
 * the group's id, name and description.
 */
using renvaTix.ADO;

namespace renvaTix.Infrastructure.AppSecurity.Views
{
	/// <summary>
	/// One row for each account of each group of each checker, with each of the group's
	/// permissions (permission_text is null for a group without any).
	/// </summary>
	public class AppSecurityView : NQuery
	{
		public class Columns
		{
			public const string access_checker_name = "access_checker_name";
			public const string access_group_id = "access_group_id";
			public const string access_group_name = "access_group_name";
			public const string description = "description";
			public const string account = "account";
			public const string sidnameuse = "sidnameuse";
			public const string sid_string = "sid_string";
			public const string permission_text = "permission_text";
		}

		public AppSecurityView()
			: base("AppSecurityView")
		{
		}

		public void GetByAccessChecker(string sAccessCheckerName)
		{
			Criteria = Columns.access_checker_name + " = @p0";
			Query(sAccessCheckerName);
		}

		public void GetGroupByAccessChecker(string sAccessCheckerName, int access_group_id)
		{
			// The checker name binds to @p0 and the group id to @p1, in the order of the Query
			// arguments.
			Criteria = Columns.access_checker_name + " = @p0 AND " + Columns.access_group_id + " = @p1";
			Query(sAccessCheckerName, access_group_id);
		}

		#region Fields

		public int access_group_id
		{
			get { return GetInt(Columns.access_group_id); }
		}

		public string access_group_name
		{
			get { return GetString(Columns.access_group_name); }
		}

		public string description
		{
			get { return GetString(Columns.description); }
		}

		public string account
		{
			get { return GetString(Columns.account); }
		}

		public int sidnameuse
		{
			get { return GetInt(Columns.sidnameuse); }
		}

		public string sid_string
		{
			get { return GetString(Columns.sid_string); }
		}

		public string permission_text
		{
			get { return GetString(Columns.permission_text); }
		}

		#endregion
	}
}
