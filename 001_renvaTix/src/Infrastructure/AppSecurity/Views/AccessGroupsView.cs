/*
 * A query over AccessGroupsView: GetByAccessChecker filters rows by checker name, and each row's
 * id, name and description are read through the same column names as AccessGroupsTable, written
 * here as literals.
 */
using renvaTix.ADO;

namespace renvaTix.Infrastructure.AppSecurity.Views
{
	/// <summary>
	/// The groups of each checker, without their accounts and permissions.
	/// </summary>
	public class AccessGroupsView : NQuery
	{
		public AccessGroupsView()
			: base("AccessGroupsView")
		{
		}

		public void GetByAccessChecker(string sAccessCheckerName)
		{
			Criteria = "access_checker_name = @p0";
			Query(sAccessCheckerName);
		}

		public int access_group_id
		{
			get { return GetInt("access_group_id"); }
		}

		public string access_group_name
		{
			get { return GetString("access_group_name"); }
		}

		public string description
		{
			get { return GetString("description"); }
		}
	}
}
