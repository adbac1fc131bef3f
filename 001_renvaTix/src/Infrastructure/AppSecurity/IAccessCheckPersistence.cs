/*
 * Groups are addressed by an integer id, and members within a group by an account string. Groups
 * are written as a whole array through SetAccessGroups, while members and permissions are set one
 * at a time, and only members have a remove call.
 */
namespace renvaTix.Infrastructure.AppSecurity
{
	/// <summary>
	/// Where an access checker keeps its security flag, access groups, members and permissions.
	/// </summary>
	public interface IAccessCheckPersistence
	{
		bool GetSecuritySettings();
		void SetSecuritySettings(bool bEnableSecurity);
		AccessGroup[] GetAccessGroups();
		AccessGroup[] GetAccessGroupInfo();
		void SetAccessGroups(AccessGroup[] groups);
		AccessGroup GetAccessGroup(int access_group_id);
		AccessGroupMember[] GetAccessGroupMembers(int access_group_id);
		AccessGroupMember GetAccessGroupMember(int access_group_id, string account);
		AccessGroupPermission[] GetAccessGroupPermissions(int access_group_id);
		void SetAccessGroupMember(int access_group_id, AccessGroupMember member);
		void SetAccessGroupPermission(int access_group_id, AccessGroupPermission permission);
		void RemoveAccessGroupMember(int access_group_id, string account);
	}
}
