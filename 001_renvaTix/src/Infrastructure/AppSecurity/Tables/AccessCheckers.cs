/*
 * A query over the AccessCheckers table that reads one checker's flag: GetSecurityFlag selects
 * only enable_security and filters by checker name, and the enable_security property then reads it
 * from the current row.
 */
using renvaTix.ADO;

namespace renvaTix.Infrastructure.AppSecurity.Tables
{
	public class AccessCheckers : NQuery
	{
		public const string TableName = "AccessCheckers";

		public class Columns
		{
			public const string access_checker_name = "access_checker_name";
			public const string enable_security = "enable_security";
		}

		public AccessCheckers()
			: base(TableName)
		{
		}

		public void GetSecurityFlag(string sAccessCheckerName)
		{
			SelectFields = Columns.enable_security;
			Criteria = Columns.access_checker_name + " = @p0";
			Query(sAccessCheckerName);
		}

		public bool enable_security
		{
			get { return GetBool(Columns.enable_security); }
		}
	}
}
