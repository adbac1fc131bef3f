using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Xml;
using renvaTix.ADO;
using renvaTix.Diagnostics;

namespace renvaTix.Infrastructure.ApplicationSnapshoting
{
	/// <summary>
	/// Drives a snapshot as three parts under one folder: databases in "Databases", the data folder
	/// copied to "AppDataDir", and the property DataSet as SnapshotData.xml at the top level.
	/// </summary>
	public class SnapshotDriver
	{
		private const string m_sPropertyTableName	=	"Properties";
		private const string m_sDataSetFileName		=	"SnapshotData.xml";

		/// <summary>
		/// Set by the first WriteError so that nested catch blocks rethrowing the same exception
		/// write the full trace once and only the short status line after that.
		/// </summary>
		private bool m_bErrorWritten = false;
		private DataTable m_dtProperties = new DataTable(SnapshotDriver.m_sPropertyTableName);
		private DataSet m_DataSet = new DataSet("Snapshot Data");
		private string m_sAppDataDir = string.Empty;
		/// <summary>
		/// Holds DatabaseSnapshotSpecification entries, one per snapshot file name; each TakeSnapshot
		/// or RestoreSnapshot call sets the primary database's entry again.
		/// </summary>
		private ArrayList m_DatabaseSpecs = new ArrayList();

		private class DatabaseSnapshotSpecification
		{
			public string	ConnectionString	=	string.Empty;
			public string	DbSnapshotName		=	string.Empty;

			public DatabaseSnapshotSpecification(string sConnectionString, string sDbSnapshotName)
			{
				ConnectionString	=	sConnectionString;
				DbSnapshotName		=	sDbSnapshotName;
			}
		}
		
		#region Constructors

		/// <summary>
		/// Builds the Name/Value property table keyed on Name, so AddProperty throws on a duplicate
		/// name and GetProperty can look rows up by key.
		/// </summary>
		public SnapshotDriver()
		{
			// Create the property table.
			DataColumn[] dcaPrimaryKey = new DataColumn[ 1 ];
			DataColumn dc;
			dc = new DataColumn();
			dc.DataType = typeof(string);
			dc.ColumnName = "Name";
			// Name can be set on a new row before it is added but not changed afterwards.
			dc.ReadOnly = true;
			dc.Unique = true;
			m_dtProperties.Columns.Add(dc);
			dcaPrimaryKey[0] = dc;

			dc = new DataColumn();
			dc.DataType = typeof(string);
			dc.ColumnName = "Value";
			dc.AutoIncrement = false;
			dc.ReadOnly = false;
			dc.Unique = false;
			m_dtProperties.Columns.Add(dc);

			m_dtProperties.PrimaryKey = dcaPrimaryKey;
			m_DataSet.Tables.Add(m_dtProperties);
		}

		#endregion

		#region Public Methods

		public string AppDataDir
		{
			set
			{
				m_sAppDataDir	=	value;
			}
			get
			{
				return( m_sAppDataDir );
			}
		}

		#endregion

		#region Protected Methods

		protected void AddDatabaseSnapshotSpecification(string sConnectionString, string sDbSnapshotName)
		{
			foreach ( DatabaseSnapshotSpecification dss in m_DatabaseSpecs )
			{
				if ( dss.DbSnapshotName == sDbSnapshotName )
				{
					dss.ConnectionString = sConnectionString;
					return;
				}
			}
			m_DatabaseSpecs.Add( new DatabaseSnapshotSpecification( sConnectionString, sDbSnapshotName ) );
		}

		protected void SnapshotDatabases(renvaTix.Path SnapshotLocation)
		{
			// -1 is passed through to DatabaseBackup as the command timeout when the caller gives
			// none.
			SnapshotDatabases( SnapshotLocation, -1 );
		}

		protected void SnapshotDatabases(renvaTix.Path SnapshotLocation, int nCommandTimeout)
		{
			if ( m_DatabaseSpecs.Count != 0 )
			{
				WriteInfo("Backing up application database" );
			}

			foreach ( DatabaseSnapshotSpecification dss in m_DatabaseSpecs )
			{
				// Copies the path so Append does not change SnapshotLocation, which is shared by
				// every specification in the loop.
				renvaTix.Path DbBackupLocation = new Path( SnapshotLocation.GetPath( ) );
				DbBackupLocation.Append( dss.DbSnapshotName );

				WriteInfo("   Instance: {0}", NDb.GetDataSource( dss.ConnectionString ) );
				WriteInfo("   Database: {0}", NDb.GetInitialCatalog( dss.ConnectionString ) );
				WriteInfo("   To:       {0}", DbBackupLocation.GetPath() );

				try
				{
					// The backup receives the folder and the file name separately;
					// DbBackupLocation is only used for the log line.
					DatabaseBackup Backup = new DatabaseBackup( SnapshotLocation.GetPath() , nCommandTimeout, dss.DbSnapshotName, dss.ConnectionString );
					Backup.Execute( );
					WriteInfo("   Status:   Completed" );
				}
				catch ( Exception ex )
				{
					// write the exception to the command window for immediate action
					WriteError("   Status:   Failed.", ex);
					// throw the exception to trigger rollback
					throw;
				}
			}

		}

		protected void RestoreDatabases(renvaTix.Path SnapshotLocation)
		{
			if ( m_DatabaseSpecs.Count != 0 )
			{
				WriteInfo("Restoring application database" );
			}

			foreach ( DatabaseSnapshotSpecification dss in m_DatabaseSpecs )
			{
				renvaTix.Path DbBackupLocation = new Path( SnapshotLocation);
				DbBackupLocation.Append( dss.DbSnapshotName );

				WriteInfo("   From:     {0}", DbBackupLocation.GetPath() );
				WriteInfo("   Instance: {0}", NDb.GetDataSource( dss.ConnectionString ) );
				WriteInfo("   Database: {0}", NDb.GetInitialCatalog( dss.ConnectionString ) );

				try
				{
					DatabaseRestore Restore = new DatabaseRestore ( DbBackupLocation.GetPath( ), dss.ConnectionString);
					Restore.Execute();
					WriteInfo("   Status:   Completed");
				}
				catch ( Exception ex )
				{
					// write the exception to the command window for immediate action
					WriteError("   Status:   Failed:", ex);
					// throw the exception to trigger rollback
					throw;
				}
			}
		}

		protected void SnapshotAppDataDir(renvaTix.Path SnapshotLocation)
		{
			// An unset or empty AppDataDir skips the file copy silently, with no status line.
			if ( null != AppDataDir &&
				 AppDataDir != string.Empty )
			{
				WriteInfo("Backing up application files" );
				WriteInfo("   From:     {0}", m_sAppDataDir );
				WriteInfo("   To:       {0}", SnapshotLocation.GetPath() );
				
				try
				{
					Utilities.CopyDirectory(m_sAppDataDir, SnapshotLocation.GetPath());
					WriteInfo("   Status:   Completed" );
				}
				catch ( Exception ex )
				{
					// write the exception to the command window for immediate action
					WriteError("   Status:   Failed:", ex);
					// throw the exception to trigger rollback
					throw;
				}
			}
		}


		protected void RestoreAppDataDir(renvaTix.Path SnapshotLocation)
		{
			if ( null != AppDataDir &&
				 AppDataDir != string.Empty )
			{
				WriteInfo("Restoring application files" );
				WriteInfo("   From:     {0}", SnapshotLocation.GetPath() );
				WriteInfo("   To:       {0}", m_sAppDataDir );
			
				try
				{
					// Copies the snapshot over the live folder; whether existing files are
					// replaced or removed depends on Utilities.CopyDirectory.
					Utilities.CopyDirectory(SnapshotLocation.GetPath(), m_sAppDataDir);
					WriteInfo("   Status:   Completed" );
				}
				catch ( Exception ex )
				{
					//write the exception to the command window for immediate action
					WriteError("   Status:   Failed:", ex);
					//throw the exception to trigger rollback
					throw;
				}
			}
		}

		protected void SnapshotAdditionalData(renvaTix.Path SnapshotLocation)
		{
			renvaTix.Path DataSetLocation = new Path(SnapshotLocation.GetPath( ));
			DataSetLocation.Append(m_sDataSetFileName);

			WriteInfo("Backing up application meta-data" );
			WriteInfo("   To:       {0}", DataSetLocation.GetPath() );
			
			try
			{				
				// FileMode.Create overwrites any SnapshotData.xml left by an earlier snapshot in
				// the same folder.
				using ( FileStream DataSetWriteFile = new FileStream(DataSetLocation.GetPath(),FileMode.Create) )
				{
					XmlTextWriter writer = new XmlTextWriter( DataSetWriteFile, System.Text.Encoding.Unicode);
					m_DataSet.WriteXml( writer );
					// Closing the writer also closes the FileStream; on an exception before this
					// line the using block closes the file.
					writer.Close( );
				}
				WriteInfo("   Status:   Completed" );
			}
			catch ( Exception ex )
			{
				//write the exception to the command window for immediate action
				WriteError("   Status:   Failed:", ex );
				//throw the exception to trigger rollback
				throw;
			}
		}

		protected void RestoreAdditionalData(renvaTix.Path SnapshotLocation)
		{
			renvaTix.Path DataSetLocation = new Path(SnapshotLocation.GetPath( ));
			DataSetLocation.Append(m_sDataSetFileName);

			WriteInfo("Restoring application meta-data" );
			WriteInfo("   From:     {0}", DataSetLocation.GetPath() );
			
			try
			{
				using ( FileStream DataSetReadFile = new FileStream(DataSetLocation.GetPath(), FileMode.Open) )
				{
					XmlTextReader reader = new XmlTextReader( DataSetReadFile );
					// DTDs are refused and no resolver is set, so the snapshot file cannot pull in
					// external entities while it is read.
					reader.DtdProcessing = DtdProcessing.Prohibit;
					reader.XmlResolver = null;
					// ReadXml merges into the existing DataSet, so properties already added stay, and
					// a loaded row with a name already present can fail on the primary key.
					m_DataSet.ReadXml( reader );
					// Re-fetches the table by name so later AddProperty and GetProperty calls use the
					// table held in the DataSet after the load.
					m_dtProperties = m_DataSet.Tables[ SnapshotDriver.m_sPropertyTableName ];
					reader.Close( );
				}
				WriteInfo("   Status:   Completed" );
			}
			catch ( Exception ex )
			{
				//write the exception to the command window for immediate action
				WriteError("   Status:   Failed:", ex);
				//throw the exception to trigger rollback
				throw;
			}
		}

		#endregion

		#region Public Methods

		public void TakeSnapshot(string DestinationDirectory)
		{
			TakeSnapshot( DestinationDirectory, -1 );
		}

		public void TakeSnapshot(string DestinationDirectory, int nCommandTimeout )
		{
			// Resets the once-only error flag so a failure in an earlier run does not cut this
			// run's error output down to short lines.
			m_bErrorWritten = false;

			WriteInfo("");
			WriteInfo("Backing up application configuration to {0}.", DestinationDirectory );
			
			try
			{
				renvaTix.Path DatabaseLocation = new Path(DestinationDirectory);
				renvaTix.Path DataDirectoryLocation = new Path(DestinationDirectory);
				renvaTix.Path AdditionalLocation = new Path(DestinationDirectory);
				
				DatabaseLocation.Append("Databases");
				// CreateDirectory does nothing if the folder exists and creates any missing parent
				// folders as well.
				System.IO.Directory.CreateDirectory(DatabaseLocation.GetPath()); 		
				
				DataDirectoryLocation.Append("AppDataDir");
				System.IO.Directory.CreateDirectory(DataDirectoryLocation.GetPath());

				// There is only one DB and this is standard.
				String sConnectionString = null;
				sConnectionString = AppConfig.GetConnectionString();
				this.AddDatabaseSnapshotSpecification( sConnectionString, "Primary.bak");

				// Databases first, then files, then metadata; the first failure rethrows and the
				// later steps do not run.
				SnapshotDatabases( DatabaseLocation );
				SnapshotAppDataDir( DataDirectoryLocation );
				SnapshotAdditionalData( AdditionalLocation );

				WriteInfo("Back up completed successfully." );
			}
			catch (Exception ex)
			{
				// Errors are written, then rethrown so the caller knows the backup failed.
				WriteError("Back up failed to complete.", ex );
				throw;
			}
		}

		public void RestoreSnapshot(string SnapshotDirectory)
		{
			m_bErrorWritten = false;

			WriteInfo("");
			WriteInfo("Restoring application configuration from {0}.", SnapshotDirectory );
			
			try
			{
				renvaTix.Path DatabaseLocation = new Path(SnapshotDirectory);
				renvaTix.Path DataDirectoryLocation = new Path(SnapshotDirectory);
				renvaTix.Path AdditionalLocation = new Path(SnapshotDirectory);
				
				DatabaseLocation.Append("Databases");
				// Creates an empty folder if the snapshot has none, so a restore from a missing
				// folder fails at the database file, not here.
				System.IO.Directory.CreateDirectory(DatabaseLocation.GetPath()); 		
				
				DataDirectoryLocation.Append("AppDataDir");
				System.IO.Directory.CreateDirectory(DataDirectoryLocation.GetPath());

				// There is only one DB and this is standard.
				String sConnectionString = null;
				sConnectionString = AppConfig.GetConnectionString();
				this.AddDatabaseSnapshotSpecification( sConnectionString, "Primary.bak" );

				RestoreDatabases( DatabaseLocation );
				RestoreAppDataDir( DataDirectoryLocation );
				RestoreAdditionalData( AdditionalLocation );

				WriteInfo("Restore completed successfully." );
			}
			catch (Exception ex)
			{
				// As with TakeSnapshot, failures are written and rethrown to the caller.
				WriteError("Restore failed to complete.", ex );
				throw;
			}
		}

		public void AddProperty(string name, string value)
		{
			DataRow dr = m_dtProperties.NewRow();
			dr["Name"] = name;
			dr["Value"] = value;
			m_dtProperties.Rows.Add(dr);
		}

		public string GetProperty(string name)
		{
			// Find returns null for an unknown name, so the next line throws
			// NullReferenceException instead of returning an empty value.
			DataRow dr = m_dtProperties.Rows.Find(name) ;
			return dr["Value"].ToString();
		}

		#endregion

		/// <summary>
		/// This method is used to write messages to the configured trace log as well as
		/// to the screen.
		/// </summary>
		/// <param name="s">the message to write</param>
		/// <param name="args">any parameters in the message</param>
		#region Other methods
		private void WriteInfo(string s, params object[] args)
		{
			NvTrace.WriteInfo(s, args);
			Console.WriteLine(s, args);
		}

		/// <summary>
		/// Only the first error in a run carries the exception message and stack trace; later calls
		/// print just s.
		/// </summary>
		private void WriteError(string s, Exception ex)
		{
			if ( true == m_bErrorWritten)
			{
				Console.WriteLine ( s );
				return;
			}

			NvTrace.WriteExceptionWithStackTrace(ex, s);
			Console.WriteLine(s + " " + ex.Message);
			m_bErrorWritten = true;
		}
		#endregion
	}
}
