/*
 * Plain data holders for access-group security: a member (account name, SID kind and SID string),
 * a permission (its text) and a group (id, name, description and sets of both).
 * AccessCheckDatabasePersistence fills them from database rows and reads them back when writing;
 * the classes check none of their values.
 */
using renvaTix.Collections.Generic;
using renvaTix.Security;

namespace renvaTix.Infrastructure.AppSecurity
{
	#region AccessGroupMember

	public class AccessGroupMember
	{
		#region Member Variables

		string m_name;
		SID_NAME_USE	m_sidnameuse;
		string m_sidString;

		#endregion

		public AccessGroupMember(string name, SID_NAME_USE sidnameuse, string sid_string)
		{
			m_name = name;
			m_sidnameuse = sidnameuse;
			m_sidString  =sid_string;
		}

		#region Properties

		public string Name
		{
			set
			{
				m_name = value;
			}
			get
			{
				return m_name;
			}
		}

		public SID_NAME_USE Sidnameuse
		{
			set
			{
				m_sidnameuse  = value;
			}
			get
			{
				return m_sidnameuse;
			}
		}

		public string SidString
		{
			set
			{
				m_sidString  =value;
			}
			get
			{
				return m_sidString;
			}
		}

		#endregion

	}
	#endregion

	#region AccessGroupPermission

	public class AccessGroupPermission
	{
		#region Member Veriables

		private string m_permissionText;

		#endregion

		public AccessGroupPermission(string text)
		{
			m_permissionText = text;
		}

		#region Properties

		public string PermissionText 
		{
			set
			{
				m_permissionText = value;
			}
			get
			{
				return m_permissionText;
			}
		}

		#endregion
	}
	#endregion

	#region AccessGroup
	public class AccessGroup
	{
		#region Member Variables

		/// <summary>
		/// Id is typed object, but the persistence code unboxes it with (int), so it must hold a
		/// boxed int.
		/// </summary>
		protected		object									m_id			  = null;
		protected		string									m_name			  = string.Empty;
		protected		string									m_description	  = string.Empty;
		protected		Set<AccessGroupPermission>				m_permissions	  = null;
		protected		Set<AccessGroupMember>					m_members		  = null;

		#endregion

		#region Constructors
		/// <summary>
		/// Members and Permissions stay null here, whereas the other constructor creates an empty
		/// member set; code that iterates Members must allow for null.
		/// </summary>
		public AccessGroup( )
		{
			m_id						= 0;
		}

		public AccessGroup( int id, string name, string description, 
							Set<AccessGroupPermission> permissions)
		{
			m_id						= (object)id;
			m_name						= name;
			m_description				= description;
			m_permissions				= permissions;
			m_members					= new Set<AccessGroupMember>();
		}
		#endregion

		#region Properties

		/// <summary>
		/// Setting a value of any type other than int here makes the (int) casts in SetAccessGroups
		/// throw.
		/// </summary>
		public object Id
		{
			set
			{
				m_id					= value;
			}
			get
			{
				return m_id;
			}
		}

		public string Name
		{
			set
			{
				m_name					= value;
			}
			get
			{
				return m_name;
			}
		}

		public string Description
		{
			set
			{
				m_description			= value;
			}
			get
			{
				return m_description;
			}
		}
	
		public Set<AccessGroupPermission> Permissions
		{
			set
			{
				m_permissions			= value;
			}
			get
			{
				return m_permissions;
			}
		}

		public Set<AccessGroupMember> Members
		{
			set
			{
				m_members				= value;
			}
			get
			{
				return m_members;
			}
		}
		#endregion
	}
	#endregion
}
