using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using renvaTix.Events;

namespace renvaTix.Infrastructure.Manifest
{
	/// <summary>
	/// The journal of one operation, written to Trace: its items, each with the description that
	/// the item's format gives its parameters, then one closing line with the operation's
	/// description. Formats come from OperationItems.txt, one "uid=format" a line.
	/// </summary>
	public class OperationJournal
	{
		public const string TraceCategory = "OperationJournal";

		private static Dictionary<string, string> s_formats;

		private string m_sOp;
		private string m_sDescription = string.Empty;
		private bool m_bClosed = false;

		public OperationJournal(string sOp)
		{
			m_sOp = sOp;
		}

		#region Item Formats

		/// <summary>
		/// The format of an item; an item with no format of its own is described by its uid.
		/// </summary>
		public static string GetItemDescriptionFormat(string sItemUid)
		{
			lock (typeof(OperationJournal))
			{
				if (s_formats == null)
				{
					s_formats = new Dictionary<string, string>();
					using (StreamReader reader = new StreamReader(typeof(OperationJournal).Assembly.GetManifestResourceStream(typeof(OperationJournal), "OperationItems.txt")))
						for (string sLine = reader.ReadLine(); sLine != null; sLine = reader.ReadLine())
							if (sLine.IndexOf('=') > 0)
								s_formats[sLine.Substring(0, sLine.IndexOf('='))] = sLine.Substring(sLine.IndexOf('=') + 1);
				}
			}
			string sFormat;
			return s_formats.TryGetValue(sItemUid, out sFormat) ? sFormat : sItemUid;
		}

		public static string FormatDescription(string sFormat, Builder<string> parameters)
		{
			return String.Format(sFormat, parameters.ToArray());
		}

		#endregion

		#region Items

		private void Write(eEventSev severity, string sItemUid, Builder<string> parameters)
		{
			Trace.WriteLine(String.Format("{0} {1} {2}: {3}", m_sOp, severity, sItemUid, FormatDescription(GetItemDescriptionFormat(sItemUid), parameters)), TraceCategory);
		}

		/// <summary>
		/// Writes the item, and takes the operation's description from the format of op with the
		/// description parameters.
		/// </summary>
		public void WriteParameterizedInfo(string sOp, string sItemUid, Builder<string> parameters, Builder<string> descriptionParameters)
		{
			m_sDescription = FormatDescription(GetItemDescriptionFormat(sOp), descriptionParameters);
			Write(eEventSev.Info, sItemUid, parameters);
		}

		public void WriteWarning(string sItemUid, Builder<string> parameters)
		{
			Write(eEventSev.Warning, sItemUid, parameters);
		}

		public void WriteError(string sItemUid, Builder<string> parameters)
		{
			Write(eEventSev.Error, sItemUid, parameters);
		}

		public void WriteInfoAndClose(string sItemUid, Builder<string> parameters)
		{
			Write(eEventSev.Info, sItemUid, parameters);
			Close();
		}

		public void WriteErrorAndClose(string sItemUid, Builder<string> parameters)
		{
			Write(eEventSev.Error, sItemUid, parameters);
			Close();
		}

		#endregion

		#region Close

		/// <summary>
		/// Writes the closing line; a journal already closed stays as it is.
		/// </summary>
		public void Close()
		{
			if (m_bClosed)
				return;
			m_bClosed = true;
			Trace.WriteLine(String.Format("{0} Closed: {1}", m_sOp, m_sDescription), TraceCategory);
		}

		public void Close(string sDescription, object[] args)
		{
			m_sDescription = args.Length == 0 ? sDescription : String.Format(sDescription, args);
			Close();
		}

		#endregion
	}
}
