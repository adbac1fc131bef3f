/*
 * A query over the AccessGroups table: GetAccessGroup filters by the integer group id passed as
 * @p0, and the three properties read the id, name and description of the current row through
 * GetInt and GetString on the column constants.
 */
using renvaTix.ADO;

namespace renvaTix.Infrastructure.AppSecurity.Tables
{
	public class AccessGroupsTable : NQuery
	{
		public const string TableName = "AccessGroups";

		public class Columns
		{
			public const string access_group_id = "access_group_id";
			public const string access_group_name = "access_group_name";
			public const string description = "description";
		}

		public AccessGroupsTable()
			: base(TableName)
		{
		}

		public void GetAccessGroup(int access_group_id)
		{
			Criteria = Columns.access_group_id + " = @p0";
			Query(access_group_id);
		}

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
	}
}
