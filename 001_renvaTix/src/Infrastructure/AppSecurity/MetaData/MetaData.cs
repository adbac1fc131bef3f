/*
 * Declares marker attributes with no members; code can tag assemblies, types and members with
 * them, and can apply several to one target.
 */
using System;
using System.Reflection;

namespace renvaTix.Infrastructure.AppSecurity.MetaData
{
	/// <summary>
	/// Derived attribute classes take this usage, because AttributeUsage is itself inherited.
	/// </summary>
	[AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Struct
	| AttributeTargets.Constructor| AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Interface,
		AllowMultiple=true)]
	public abstract class PermissionAttribute : System.Attribute { }


	public class ConfigAppSecurityPermissionAttribute : PermissionAttribute   
	{
	};

	public class ExecutePermissionAttribute : PermissionAttribute   
	{
	};

	public class RunAppPermissionAttribute : PermissionAttribute   
	{
	};

}  // end ns
