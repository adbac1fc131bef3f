using renvaTix.ADO;

namespace renvaTix.Infrastructure.AppSecurity.StoredProcedures
{
	/// <summary>
	/// Adds an account to a group, or updates its SID data when it is there already.
	/// </summary>
	public class nvsp_InsUpd_AccessGroupAccounts
	{
		public static void Execute(int access_group_id, string account, int sidnameuse, string sid_string)
		{
			NNonQuery.Execute("CALL nvsp_InsUpd_AccessGroupAccounts(@p0, @p1, @p2, @p3)", access_group_id, account, sidnameuse, sid_string);
		}
	}
}
