/*
 * Stores and reads one access checker's security data through database helper types: its
 * enable-security flag, its access groups, their member accounts and their permission texts. The
 * flag, the group lists and the SetAccessGroups delete use the checker name given to the
 * constructor. Single-group lookups and member or permission writes go by group id.
 * GetAccessGroups depends on a permission cache that it rebuilds before it builds any group.
 * Readers walk a result set with IsEoF and MoveNext inside a using block, while writers run a
 * stored procedure or a SQL statement, and each catch block traces the message and rethrows.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Transactions;
using renvaTix.Collections.Generic;
using renvaTix.ADO;
using renvaTix.Security;
using renvaTix.ErrorHandling;
using renvaTix.Infrastructure.AppSecurity.Tables;
using renvaTix.Infrastructure.AppSecurity.StoredProcedures;
using renvaTix.Infrastructure.AppSecurity.Views;

namespace renvaTix.Infrastructure.AppSecurity
{
	public class AccessCheckDatabasePersistence : IAccessCheckPersistence
	{
		/// <summary>
		/// Checker name from the constructor; it selects the rows for the security flag, the group
		/// lists, the member list and the delete in SetAccessGroups.
		/// </summary>
		private string m_sAccessCheckerName;
		/// <summary>
		/// Maps a group id to its Set&lt;AccessGroupPermission&gt;. It is null until the first
		/// GetAccessGroups call, which rebuilds it through CacheAccessGroupPermissions on every
		/// call.
		/// </summary>
		private Hashtable		m_accessGroupPermissionHash;

		#region Constructor

		/// <summary>
		/// Constructor
		/// </summary>
		public AccessCheckDatabasePersistence(string sAccessCheckerName)
		{
			m_sAccessCheckerName	=	sAccessCheckerName;
		}

		#endregion

		#region Properties

		public string AccessCheckerName
		{
			get
			{
				return (m_sAccessCheckerName);
			}
		}
		#endregion

		#region IAccessCheckPersistence Implementation
		public bool GetSecuritySettings()
		{
			bool bEnableSecurity = false;
				
			using (
				AccessCheckers accessCheckers = new AccessCheckers() 
				)
			{
				try
				{
					accessCheckers.GetSecurityFlag(m_sAccessCheckerName); 

					// when starting a new application, the security setting might not be set. this if stmts will evaluate to false and return the default values.
					while (!accessCheckers.IsEoF())
					{
						// there is only one row returned.
						bEnableSecurity		= accessCheckers.enable_security;
						// If several rows came back, the loop keeps the value of the last row
						// read.
						accessCheckers.MoveNext();
					}
				}
				catch(AllatorApplicationException ex)
				{
					Trace.WriteLine(ex.Message);
					// A bare throw keeps the original stack trace; both handlers trace the message
					// the same way before rethrowing.
					throw;
				}
				catch(Exception ex)
				{
					Trace.WriteLine(ex.Message);
					throw;
				}
			}						
			return bEnableSecurity;
		}

		public void SetSecuritySettings(bool bEnableSecurity)
		{
			try
			{
				// The UPDATE text is built directly: the flag becomes 1 or 0, and single quotes in
				// the checker name are doubled to keep it inside the N'...' literal, so a name
				// ab'c yields WHERE ... = N'ab''c'.
				string strUpdate = String.Format(" UPDATE {0} SET {1} = {2} "
											    + " WHERE {3} = N'{4}'"
												,AccessCheckers.TableName
												,AccessCheckers.Columns.enable_security
												,bEnableSecurity ? 1 : 0
												,AccessCheckers.Columns.access_checker_name
												,m_sAccessCheckerName == null ? null : m_sAccessCheckerName.Replace("'", "''")
												);
				// An UPDATE adds no row, so a checker with no row keeps having none and
				// GetSecuritySettings goes on returning false for it.
				NNonQuery.Execute(strUpdate); 
			}
			catch(AllatorApplicationException ex)
			{
				Trace.WriteLine(ex.Message);
				throw;
			}
			catch(Exception ex)
			{
				Trace.WriteLine(ex.Message);
				throw;
			}
		}

		/// <summary>
		/// Builds complete groups with members and permissions in two passes; the cache must be
		/// filled first because the second pass reads it each time a new group is created.
		/// </summary>
		public AccessGroup[] GetAccessGroups()
		{
			//1---- First cache all the access-group permissions in a hash table
			CacheAccessGroupPermissions();

			//2---- Second, build our list of access-groups
			System.Collections.Generic.List<AccessGroup> accessGroupList =	new System.Collections.Generic.List<AccessGroup>();

			using (AppSecurityView appSecurityView = new AppSecurityView())
			{
				appSecurityView.SelectFields  = string.Format("{0},{1},{2},{3},{4},{5}", AppSecurityView.Columns.access_group_id,
														                                  AppSecurityView.Columns.access_group_name,
                                                                                          AppSecurityView.Columns.description,
                                                                                          AppSecurityView.Columns.account,
                                                                                          AppSecurityView.Columns.sidnameuse,
                                                                                          AppSecurityView.Columns.sid_string);
				// Ordering by group id and then account keeps all rows of one group together; the
				// loop relies on this and starts a new group only when the id changes.
				appSecurityView.OrderBy		  = string.Format("{0},{1}", AppSecurityView.Columns.access_group_id,
															             AppSecurityView.Columns.account);

				appSecurityView.Distinct      = true;

				appSecurityView.GetByAccessChecker( m_sAccessCheckerName ); 
	
				// The id starts at 0, so the null check on currentAccessGroup is what lets a first
				// row with group id 0 still create its group.
				int iCurrentGroupId = 0;
				AccessGroup currentAccessGroup = null;
				int iCount = 0;

				while (!appSecurityView.IsEoF())
				{					
					// Example: rows (5, a), (5, b), (7, c) give group 5 with members a and b,
					// followed by group 7 with member c.
					if (iCurrentGroupId == appSecurityView.access_group_id &&
						  currentAccessGroup != null )
					{
						// iCount - 1 is the index of the last group added, which is the same
						// object as currentAccessGroup.
						AccessGroup accessGroup = accessGroupList[iCount - 1];
						Set<AccessGroupMember> members = accessGroup.Members;
						if (members != null)
						{
							AccessGroupMember accessGrpMember = new AccessGroupMember(appSecurityView.account, (SID_NAME_USE)appSecurityView.sidnameuse,appSecurityView.sid_string);
							members.Add(accessGrpMember);
						}
					}
					else
					{
						currentAccessGroup = new AccessGroup( );
						currentAccessGroup.Id = appSecurityView.access_group_id;
						currentAccessGroup.Name = appSecurityView.access_group_name;
						currentAccessGroup.Description = appSecurityView.description;

						Set<AccessGroupMember> members = new Set<AccessGroupMember>( );
						AccessGroupMember accessGrpMember = new AccessGroupMember(appSecurityView.account, (SID_NAME_USE)appSecurityView.sidnameuse, appSecurityView.sid_string);
						members.Add(accessGrpMember);
						
						currentAccessGroup.Members = members;
						
						// Hashtable returns null for a missing key, so a group with no permission
						// rows gets null Permissions; the boxed int Id matches the cached key by
						// value.
						currentAccessGroup.Permissions = (Set<AccessGroupPermission>)m_accessGroupPermissionHash[currentAccessGroup.Id];

						iCurrentGroupId = appSecurityView.access_group_id;
						accessGroupList.Add(currentAccessGroup);
                        iCount++;
					}
					appSecurityView.MoveNext();
				}
			}

			return accessGroupList.ToArray();
		}

		/// <summary>
		///  Retrieve all access-group's permissions and cache them into a hash table.
		/// </summary>
		private void CacheAccessGroupPermissions()
		{
			// Each call discards the previous cache before reading.
			m_accessGroupPermissionHash = new Hashtable();
			using (
				AppSecurityView appSecurityView = new AppSecurityView()  
				)
			{
				appSecurityView.SelectFields  = String.Format( "{0},{1}",AppSecurityView.Columns.access_group_id,
																		 AppSecurityView.Columns.permission_text);
				appSecurityView.Distinct      = true;

				// No checker name or criteria are set before this Query, unlike the group readers.
				appSecurityView.Query( ); 

				while (!appSecurityView.IsEoF())
				{
					Set<AccessGroupPermission> permissionSet;

					// Get-or-create: the null branch covers a key already stored with a null
					// value, so permissionSet is never null when the permission is added.
					if (m_accessGroupPermissionHash.ContainsKey(appSecurityView.access_group_id))
					{
						permissionSet = (Set<AccessGroupPermission>)m_accessGroupPermissionHash[appSecurityView.access_group_id];
						if (permissionSet == null)
						{
							permissionSet = new Set<AccessGroupPermission>();
							m_accessGroupPermissionHash[appSecurityView.access_group_id] = permissionSet;
						}
					}
					else
					{
						permissionSet = new Set<AccessGroupPermission>( );
						m_accessGroupPermissionHash.Add(appSecurityView.access_group_id, permissionSet);
					}

					AccessGroupPermission accessGroupPermission = new AccessGroupPermission(appSecurityView.permission_text);
					permissionSet.Add(accessGroupPermission);
					appSecurityView.MoveNext();
				}
			}
		}

		/// <summary>
		/// Returns only id, name and description, with Members and Permissions set to null;
		/// GetAccessGroupMembers and GetAccessGroupPermissions supply those per group.
		/// </summary>
		public AccessGroup[] GetAccessGroupInfo()
		{
			System.Collections.Generic.List<AccessGroup> accessGroupInfoList =	new System.Collections.Generic.List<AccessGroup>();

			using (AccessGroupsView accessGroupView = new AccessGroupsView())
			{
				accessGroupView.GetByAccessChecker( m_sAccessCheckerName ); 

				AccessGroup currentAccessGroup = null;
				while (!accessGroupView.IsEoF())
				{
					currentAccessGroup = new AccessGroup( );
					currentAccessGroup.Id = accessGroupView.access_group_id;
					currentAccessGroup.Name = accessGroupView.access_group_name;
					currentAccessGroup.Description = accessGroupView.description;
					
					currentAccessGroup.Members = null;
					currentAccessGroup.Permissions = null;

					accessGroupInfoList.Add(currentAccessGroup);
					
					accessGroupView.MoveNext();
				}
			}

			return accessGroupInfoList.ToArray();
		}

		public void SetAccessGroups(AccessGroup[] groups)
		{
			try
			{
				// Removes every account of this checker's groups, then re-inserts only those in
				// groups, so a group left out loses all its members. One transaction, so a failure
				// leaves the accounts as they were.
				using (TransactionScope scope = new TransactionScope())
				{
					string strDelete  = String.Format("DELETE FROM {0} WHERE access_group_id IN "
						+ "(SELECT access_group_id FROM AccessGroupsView WHERE access_checker_name = @p0)"
						, AccessGroupAccounts.TableName);
					// The checker name is passed as the value for @p0 and is not formatted into
					// the SQL text.
					NNonQuery.Execute(strDelete, m_sAccessCheckerName); 

					using (
						AccessGroupAccounts accessGroupAccounts = new AccessGroupAccounts()
						)
					{
						foreach (AccessGroup group in groups)
						{
							Set<AccessGroupMember> members = group.Members;

							// A group whose Members is null throws here; like any error, it is traced
							// and rethrown, and the transaction is rolled back.
							foreach ( AccessGroupMember member in members)
							{
								// (int)group.Id unboxes, so Id must hold a boxed int; any other
								// type throws InvalidCastException, and the transaction rolls
								// back.
								nvsp_InsUpd_AccessGroupAccounts.Execute( (int)group.Id ,member.Name,(int)member.Sidnameuse ,member.SidString );
							}
						}
					}
					// Complete comes only after every insert; if any step throws, disposing the
					// scope without Complete rolls back the delete as well.
					scope.Complete();
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine(ex.Message);
				throw;
			}
		}

		public AccessGroup GetAccessGroup(int access_group_id)
		{
			using (
				AccessGroupsTable accessGroupsTable = new AccessGroupsTable()
			)
			{
				accessGroupsTable.SelectFields = String.Format("{0},{1},{2}"
					,AccessGroupsTable.Columns.access_group_id
					,AccessGroupsTable.Columns.access_group_name
					,AccessGroupsTable.Columns.description);
				accessGroupsTable.Distinct     = true;

				// The group is read from the table's current row after the lookup; Members and
				// Permissions stay null, as the parameterless constructor leaves them.
				accessGroupsTable.GetAccessGroup( access_group_id ); 

				AccessGroup group = new AccessGroup( );
				group.Id = accessGroupsTable.access_group_id;
				group.Name = accessGroupsTable.access_group_name;
				group.Description = accessGroupsTable.description;

	            return group;
			}
		}
		
		public AccessGroupMember[] GetAccessGroupMembers(int access_group_id)
		{
			System.Collections.Generic.List<AccessGroupMember> members =	new System.Collections.Generic.List<AccessGroupMember>();

			using (AppSecurityView appSecurityView = new AppSecurityView())
			{
				appSecurityView.SelectFields  = string.Format("{0},{1},{2},{3},{4},{5}", AppSecurityView.Columns.access_group_id,
														                                  AppSecurityView.Columns.access_group_name,
														                                  AppSecurityView.Columns.description,
                                                                                          AppSecurityView.Columns.account,
                                                                                          AppSecurityView.Columns.sidnameuse,
                                                                                          AppSecurityView.Columns.sid_string);
                // Members come back sorted by account.
                appSecurityView.OrderBy = string.Format("{0}", AppSecurityView.Columns.account);
				appSecurityView.Distinct      = true;

				// Both the checker name and the group id are passed to the lookup.
				appSecurityView.GetGroupByAccessChecker( m_sAccessCheckerName, access_group_id ); 
	
				
				while (!appSecurityView.IsEoF())
				{
					AccessGroupMember accessGrpMember = new AccessGroupMember(appSecurityView.account,(SID_NAME_USE)appSecurityView.sidnameuse,appSecurityView.sid_string  );
					members.Add(accessGrpMember);
					appSecurityView.MoveNext();
				}
			}

			return members.ToArray();
		}

		public AccessGroupMember GetAccessGroupMember(int access_group_id, string account)
		{
			AccessGroupMember member = null;

			using (AppSecurityView appSecurityView = new AppSecurityView())
			{
				appSecurityView.SelectFields  = string.Format("{0},{1}, {2}, {3}", AppSecurityView.Columns.access_group_id,
				                                                                   AppSecurityView.Columns.account,
                                                                                   AppSecurityView.Columns.sidnameuse,
                                                                                   AppSecurityView.Columns.sid_string);
                // The filter is built as text: the group id goes in as a number and single quotes
                // in the account are doubled, so account ab'c becomes account = 'ab''c'.
                appSecurityView.Criteria = string.Format("{0} = {1} AND {2} = '{3}'", AppSecurityView.Columns.access_group_id, access_group_id,
                                                                                                AppSecurityView.Columns.account, account == null ? null : account.Replace("'", "''"));
				appSecurityView.Distinct      = true;

                appSecurityView.Query();
	
				
				// When several rows match, the last one read wins; when none match, null is
				// returned.
				while ( !appSecurityView.IsEoF() )
				{
                    member = new AccessGroupMember(appSecurityView.account, (SID_NAME_USE)appSecurityView.sidnameuse, appSecurityView.sid_string);
					appSecurityView.MoveNext();
				}
			}

			return member;
		}

		public AccessGroupPermission[] GetAccessGroupPermissions(int access_group_id)
		{
			System.Collections.Generic.List<AccessGroupPermission> permissions =	new System.Collections.Generic.List<AccessGroupPermission>();

			using (AccessGroupPermissions accessGroupPermissionsTable = new AccessGroupPermissions())
			{
				accessGroupPermissionsTable.SelectFields  = String.Format("{0},{1}"
					,AccessGroupPermissions.Columns.access_group_id
					,AccessGroupPermissions.Columns.permission_text);
				accessGroupPermissionsTable.OrderBy = string.Format("{0}", AppSecurityView.Columns.permission_text);
				accessGroupPermissionsTable.Distinct      = true;

				// Rows come back ordered by permission text, with duplicates removed.
				accessGroupPermissionsTable.GetPermissionsForGroup( access_group_id ); 

				while ( !accessGroupPermissionsTable.IsEoF() )
				{
					AccessGroupPermission permission = new AccessGroupPermission(accessGroupPermissionsTable.permission_text);
					permissions.Add(permission);
					accessGroupPermissionsTable.MoveNext();
				}
			}

			return permissions.ToArray();
		}

		public void SetAccessGroupMember(int access_group_id, AccessGroupMember member)
		{
			try
			{
				// The SID kind is passed as its int value, along with the group id, account name
				// and SID string as given.
				nvsp_InsUpd_AccessGroupAccounts.Execute( access_group_id,member.Name,(int)member.Sidnameuse,member.SidString);
			}
			catch(Exception ex)
			{
				Trace.WriteLine(ex.Message);
				throw;
			}
		}

		public void SetAccessGroupPermission(int access_group_id, AccessGroupPermission permission)
		{
			try
			{
				// A null permission throws NullReferenceException before the call; that exception
				// is traced and rethrown.
				nvsp_InsUpd_AccessGroupPermissions.Execute( access_group_id, permission.PermissionText );
			}
			catch(Exception ex)
			{
				Trace.WriteLine(ex.Message);
				throw;
			}
		}	

		public void RemoveAccessGroupMember(int access_group_id, string account)
		{
			try
			{
                // Removing a missing account is no error; a failed delete is traced and rethrown.
                nvsp_Delete_AccessGroupAccounts.Execute(access_group_id, account);
			}
			catch(Exception ex)
			{
				Trace.WriteLine(ex.Message);
				throw;
			}
		}
		#endregion	// ends IAccessCheckPersistence Implementation

	}
}
