/*
 * Checks that OpAppSecurity's static writers report each error in two places: as an Item in a
 * business-operation manifest and as a Trace line. A null manifest writer must still produce the
 * trace line.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using renvaTix.Infrastructure.AppSecurity;
using renvaTix.Infrastructure.Manifest;
using Xunit;

namespace renvaTix.Tests
{
	public class OpAppSecurityTests
	{
		[Fact]
		public void ErrorsGoToTheManifestAndToTrace()
		{
			Exception thrown;
			// Thrown and caught, not just constructed, so the exception carries a stack trace like
			// a real failure.
			try { throw new InvalidOperationException("no domain"); }
			catch (Exception e) { thrown = e; }
			StringWriter manifest = new StringWriter();
			BusinessOperationManifestWriter writer = new BusinessOperationManifestWriter(manifest);

			string trace = Db.Traced(delegate
			{
				OpAppSecurity.WriteUnsupportedWellKnownSid(writer, "S-1-5-32");
				// Wrapped in TargetInvocationException, yet the Error property and the trace show
				// "no domain" and InvalidOperationException, so the writer is expected to report
				// the inner exception.
				OpAppSecurity.WriteResolveGroupMemberships(writer, "alice", "Admins", new TargetInvocationException(thrown));
				OpAppSecurity.WriteUnhandledException(writer, thrown);
			});

			// The manifest text is a run of Item elements with no root, so it is wrapped in one
			// before parsing.
			XElement[] items = XElement.Parse("<Manifest>" + manifest + "</Manifest>").Elements("Item").ToArray();
			// Compares only the last dot-separated part of each Uid.
			Assert.Equal(new[] { "UnsupportedWellKnownSid", "ResolveGroupMemberships", "Other" }, items.Select(i => ((string)i.Attribute("Uid")).Split('.').Last()).ToArray());
			Assert.Equal(new[] { "Caller Identity=alice", "Group=Admins", "Error=no domain" },
				items[1].Elements("Property").Select(p => p.Attribute("Name").Value + "=" + p.Attribute("Value").Value).ToArray());
			Assert.Contains("Error: Error resolving SID 'S-1-5-32'.", trace);
			Assert.Contains("Error resolving memberships for the identity 'alice' in the group or the members of the group 'Admins', Message: no domain<System.InvalidOperationException>", trace);
			// The two spaces after "Critical:" are part of the expected text.
			Assert.Contains("Critical:  no domain <System.InvalidOperationException>", trace);
		}

		[Fact]
		public void WithoutManifestTheTraceLineIsStillWritten()
		{
			string trace = Db.Traced(delegate { OpAppSecurity.WriteUnsupportedWellKnownSid(null, "S-1-5-32"); });

			Assert.Contains("Error resolving SID 'S-1-5-32'.", trace);
		}
	}
}
