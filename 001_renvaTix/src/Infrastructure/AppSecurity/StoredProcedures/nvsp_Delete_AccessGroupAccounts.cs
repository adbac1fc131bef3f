/*
 * Calls the nvsp_Delete_AccessGroupAccounts procedure with the group id as @p0 and the account as
 * @p1.
 */
using renvaTix.ADO;

namespace renvaTix.Infrastructure.AppSecurity.StoredProcedures
{
	public class nvsp_Delete_AccessGroupAccounts
	{
		public static void Execute(int access_group_id, string account)
		{
			NNonQuery.Execute("CALL nvsp_Delete_AccessGroupAccounts(@p0, @p1)", access_group_id, account);
		}
	}
}
