/*
 * Reports application-security errors. Each public method writes one error item of named values to
 * the manifest writer when one is given, then writes a trace line. The message-only Log overload
 * traces under the Critical category, while the SID overload traces under Error.
 */
using System;
using System.Diagnostics;
using renvaTix.Infrastructure.AppSecurity;
using renvaTix.Infrastructure.Manifest;
using renvaTix.Security;


namespace renvaTix.Infrastructure.AppSecurity
{

   
	#region AppSecurityError Class

	/// <summary>
	/// AppSecurityError - Error Class
	/// </summary>
	internal class AppSecurityError
	{
		public const string Uid = "renvaTix.Infrastructure.AppSecurity";
	}
	#endregion	// ends AppSecurityError Class
		
	#region OpAppSecurity


	internal class OpAppSecurity 
	{
		private const string Uid					= "renvaTix.Infrastructure.AppSecurity.OpAppSecurity";

		/// <summary>
		/// Defines the possible event properties for an XLogMessage
		/// and are used when returning information to the caller
		/// </summary>
		private const string PropSid				= "SID";
		/// <summary>
		/// These names label the values in each key/value row passed to WriteOperationItem.
		/// </summary>
		private const string PropIdentity			= "Caller Identity";
		private const string PropGroup			= "Group";
		private const string PropMessage			= "Error";

		private const renvaTix.Events.eEventSev DefSeverity = renvaTix.Events.eEventSev.Error;


		private static void Log(string message)
		{
			Trace.WriteLine(message, renvaTix.Diagnostics.NvLogSeverity.Critical.ToString());
		}

		private static void Log(string strSid, string strMachine, string message)
		{
			string strLog = string.Format("Error resolving SID '{0}'",strSid);
			// The machine clause is added only for a non-null, non-empty name;
			// WriteUnsupportedWellKnownSid passes string.Empty, so its log never names a machine.
			if (strMachine != null && !strMachine.Equals(string.Empty))
			{
				strLog += string.Format(" on machine '{0}'",strMachine);
			}
			// Example: SID X, no machine and message M give "Error resolving SID 'X'." followed by
			// a newline and M.
			strLog += "." + "\n" + message;	

			Trace.WriteLine(strLog, renvaTix.Diagnostics.NvLogSeverity.Error.ToString());
		}

        public static void WriteUnsupportedWellKnownSid(BusinessOperationManifestWriter manifest
                , string strSid)
		{
			if (manifest != null)
			{
				// The [n, 2] array holds one row per value, with the property name first and its
				// value second.
				manifest.WriteOperationItem( Uid,
											"renvaTix.Infrastructure.AppSecurity.OpAppSecurity.UnsupportedWellKnownSid",
											renvaTix.Events.eEventSev.Error, 
											new string[1, 2] {
												{ PropSid, strSid}
											}	);
			}
			Log(strSid,string.Empty,"Well-known SIDs of this type are not supported.");
		}

		public static void WriteResolveGroupMemberships(BusinessOperationManifestWriter manifest
				, string sIdentityName
				, string sGroupName, Exception ex)
		{
			// Errors raised through reflection arrive wrapped in TargetInvocationException, and
			// the loop unwraps until it reaches another type or a null inner exception. For
			// example, a TargetInvocationException wrapping another one that wraps an
			// InvalidOperationException reports the InvalidOperationException.
			while(ex.GetType().Equals(typeof(System.Reflection.TargetInvocationException)) && ex.InnerException != null)
			{
				ex = ex.InnerException ;
			}
			if (manifest != null)
			{
				manifest.WriteOperationItem( Uid,
					"renvaTix.Infrastructure.AppSecurity.OpAppSecurity.ResolveGroupMemberships",
					renvaTix.Events.eEventSev.Error, 
					new string[3, 2] {
										{ PropIdentity, sIdentityName},
										{ PropGroup		, sGroupName},
										{ PropMessage		, ex.Message}
									}	);
			}
			// The trace line adds the exception type and stack trace, which the manifest item
			// leaves out.
			Log(string.Format("Error resolving memberships for the identity '{0}' in the group or the members of the group '{1}', Message: {2}<{3}> \n{4}",
				                                                                              sIdentityName,
				                                                                              sGroupName,
																							  ex.Message,
																							  ex.GetType().ToString(),
																							  ex.StackTrace.ToString()));
		}

		public static void WriteUnhandledException(BusinessOperationManifestWriter manifest
															,Exception ex)
		{
			// This is the same unwrapping as in WriteResolveGroupMemberships, so the reported
			// message comes from the innermost exception that is not a TargetInvocationException.
			while(ex.GetType().Equals(typeof(System.Reflection.TargetInvocationException)) && ex.InnerException != null)
			{
				ex = ex.InnerException ;
			}
			if (manifest != null)
			{
				manifest.WriteOperationItem( Uid,
					"renvaTix.Infrastructure.AppSecurity.OpAppSecurity.Other",
					renvaTix.Events.eEventSev.Error, 
					new string[1, 2] {
										{ PropMessage		, ex.Message}
									}	);
			}
            Log(string.Format(" {0} <{1}> {2} ", ex.Message,ex.GetType().ToString(),ex.StackTrace.ToString()));
        }
		
	}
	#endregion	//OpAppSecurity
}
