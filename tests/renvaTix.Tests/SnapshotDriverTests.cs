/*
 * Tests SnapshotDriver round trips: a snapshot folder receives a database backup, a copy of the
 * app-data directory and custom properties, and a separate driver restores all three. Each test
 * instance works in its own temp directory named by a Guid, which Dispose deletes with everything
 * in it. The second test checks that failed backups and restores print a message to the console
 * and still throw to the caller.
 */
using System;
using System.IO;
using renvaTix.ADO;
using renvaTix.Infrastructure.AppSecurity;
using renvaTix.Infrastructure.ApplicationSnapshoting;
using Xunit;

namespace renvaTix.Tests
{
	public class SnapshotDriverTests : IDisposable
	{
		private readonly string m_sDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N"));

		public SnapshotDriverTests()
		{
			Db.Reset();
			// CreateDirectory creates every missing level, so data and data/sub both exist.
			Directory.CreateDirectory(System.IO.Path.Combine(m_sDir, "data", "sub"));
		}

		public void Dispose()
		{
			Directory.Delete(m_sDir, true);
		}

		private string Dir(params string[] names)
		{
			// Joins the names under the test directory, for example Dir("data", "sub",
			// "more.ini").
			return System.IO.Path.Combine(m_sDir, System.IO.Path.Combine(names));
		}

		[Fact]
		public void SnapshotIsTakenAndRestored()
		{
			Db.Checker(1, "Console", true);
			File.WriteAllText(Dir("data", "settings.ini"), "one");
			File.WriteAllText(Dir("data", "sub", "more.ini"), "two");
			SnapshotDriver driver = new SnapshotDriver();
			driver.AppDataDir = Dir("data");
			// Read back by a different driver after the restore, so the property must be carried
			// in the snapshot folder.
			driver.AddProperty("Version", "6.0");

			driver.TakeSnapshot(Dir("snap"));

			Assert.True(File.Exists(Dir("snap", "Databases", "Primary.bak")));
			Assert.Equal("two", File.ReadAllText(Dir("snap", "AppDataDir", "sub", "more.ini")));
			Assert.True(File.Exists(Dir("snap", "SnapshotData.xml")));

			// Changes the database and a file after the snapshot. The restore must undo both:
			// "Console" is back with security on, "Other" is gone, and the file reads "one" again.
			Db.Reset();
			Db.Checker(2, "Other", true);
			File.WriteAllText(Dir("data", "settings.ini"), "changed");
			SnapshotDriver restorer = new SnapshotDriver();
			restorer.AppDataDir = Dir("data");

			restorer.RestoreSnapshot(Dir("snap"));

			Assert.True(new AccessCheckDatabasePersistence("Console").GetSecuritySettings());
			Assert.False(new AccessCheckDatabasePersistence("Other").GetSecuritySettings());
			Assert.Equal("one", File.ReadAllText(Dir("data", "settings.ini")));
			Assert.Equal("6.0", restorer.GetProperty("Version"));
		}

		[Fact]
		public void FailedBackupAndRestoreReachTheCaller()
		{
			// Console.Out is swapped to capture the failure messages and put back in finally, so
			// later tests write to the real console.
			TextWriter console = Console.Out;
			StringWriter output = new StringWriter();
			Console.SetOut(output);
			try
			{
				SnapshotDriver driver = new SnapshotDriver();
				driver.AppDataDir = Dir("missing");
				Assert.Throws<DirectoryNotFoundException>(() => driver.TakeSnapshot(Dir("snap")));
				// "empty" was never created, so the restore fails. ThrowsAny accepts any
				// IOException subtype.
				Assert.ThrowsAny<IOException>(() => new SnapshotDriver().RestoreSnapshot(Dir("empty")));
			}
			finally
			{
				Console.SetOut(console);
			}
			Assert.Contains("Back up failed to complete.", output.ToString());
			Assert.Contains("Restore failed to complete.", output.ToString());
		}
	}
}
