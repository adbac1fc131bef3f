/*
 * A query over the AccessGroupAccounts table, with no criteria or columns of its own.
 */
using renvaTix.ADO;

namespace renvaTix.Infrastructure.AppSecurity.Tables
{
	public class AccessGroupAccounts : NQuery
	{
		public const string TableName = "AccessGroupAccounts";

		public AccessGroupAccounts()
			: base(TableName)
		{
		}
	}
}
