using renvaTix.ADO;

namespace renvaTix.Infrastructure.AppSecurity.StoredProcedures
{
	/// <summary>
	/// Gives a group a permission; a permission the group has already is left as it is.
	/// </summary>
	public class nvsp_InsUpd_AccessGroupPermissions
	{
		public static void Execute(int access_group_id, string permission_text)
		{
			NNonQuery.Execute("CALL nvsp_InsUpd_AccessGroupPermissions(@p0, @p1)", access_group_id, permission_text);
		}
	}
}
