/*
 * A query over AccessGroupPermissions: GetPermissionsForGroup filters rows by group id without
 * narrowing the selected columns, and permission_text reads that column from the current row.
 */
using renvaTix.ADO;

namespace renvaTix.Infrastructure.AppSecurity.Tables
{
	public class AccessGroupPermissions : NQuery
	{
		public const string TableName = "AccessGroupPermissions";

		public class Columns
		{
			public const string access_group_id = "access_group_id";
			public const string permission_text = "permission_text";
		}

		public AccessGroupPermissions()
			: base(TableName)
		{
		}

		public void GetPermissionsForGroup(int access_group_id)
		{
			Criteria = Columns.access_group_id + " = @p0";
			Query(access_group_id);
		}

		public string permission_text
		{
			get { return GetString(Columns.permission_text); }
		}
	}
}
