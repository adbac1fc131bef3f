using System.IO;
using System.Xml;
using renvaTix.Events;

namespace renvaTix.Infrastructure.Manifest
{
	/// <summary>
	/// Writes the items of a business operation's manifest to a text writer, one XML element an
	/// item with its name/value properties.
	/// </summary>
	public class BusinessOperationManifestWriter
	{
		private TextWriter m_writer;

		public BusinessOperationManifestWriter(TextWriter writer)
		{
			m_writer = writer;
		}

		/// <summary>
		/// Each row of properties holds a name in column 0 and its value in column 1.
		/// </summary>
		public void WriteOperationItem(string uid, string itemUid, eEventSev severity, string[,] properties)
		{
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.ConformanceLevel = ConformanceLevel.Fragment;
			using (XmlWriter xml = XmlWriter.Create(m_writer, settings))
			{
				xml.WriteStartElement("Item");
				xml.WriteAttributeString("Operation", uid);
				xml.WriteAttributeString("Uid", itemUid);
				xml.WriteAttributeString("Severity", severity.ToString());
				for (int i = 0; i < properties.GetLength(0); i++)
				{
					xml.WriteStartElement("Property");
					xml.WriteAttributeString("Name", properties[i, 0]);
					xml.WriteAttributeString("Value", properties[i, 1]);
					xml.WriteEndElement();
				}
				xml.WriteEndElement();
			}
			m_writer.WriteLine();
		}
	}
}
