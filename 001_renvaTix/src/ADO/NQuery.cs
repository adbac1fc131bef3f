using System;
using System.Data;

namespace renvaTix.ADO
{
	/// <summary>
	/// A SELECT over one table or view, built from
	/// SelectFields, Criteria, OrderBy, Distinct and Top, whose rows are read one at a time.
	/// Reading a field past the last row gives the field type's default. The table and view
	/// classes derive from it.
	/// </summary>
	public class NQuery : IDisposable
	{
		#region Member Variables

		private string m_sSource;
		private string m_sSelectFields = "*";
		private string m_sCriteria = string.Empty;
		private string m_sOrderBy = string.Empty;
		private bool m_bDistinct = false;
		private int m_iTop = 0;
		private DataTable m_dtRows = new DataTable();
		private int m_iRow = 0;

		#endregion

		public NQuery(string sSource)
		{
			m_sSource = sSource;
		}

		#region Properties

		public string SelectFields
		{
			set { m_sSelectFields = value; }
			get { return m_sSelectFields; }
		}

		/// <summary>
		/// The WHERE condition; @p0, @p1 ... in it take the values given to Query.
		/// </summary>
		public string Criteria
		{
			set { m_sCriteria = value; }
			get { return m_sCriteria; }
		}

		public string OrderBy
		{
			set { m_sOrderBy = value; }
			get { return m_sOrderBy; }
		}

		public bool Distinct
		{
			set { m_bDistinct = value; }
			get { return m_bDistinct; }
		}

		/// <summary>
		/// The most rows read; 0 reads them all.
		/// </summary>
		public int Top
		{
			set { m_iTop = value; }
			get { return m_iTop; }
		}

		public int RecordCount
		{
			get { return m_dtRows.Rows.Count; }
		}

		#endregion

		public void Query(params object[] values)
		{
			string sql = String.Format("SELECT {0}{1} FROM {2}", m_bDistinct ? "DISTINCT " : "", m_sSelectFields, m_sSource);
			if (!String.IsNullOrEmpty(m_sCriteria))
				sql += " WHERE " + m_sCriteria;
			if (!String.IsNullOrEmpty(m_sOrderBy))
				sql += " ORDER BY " + m_sOrderBy;
			if (m_iTop > 0)
				sql += " LIMIT " + m_iTop;
			m_dtRows.Dispose();
			m_dtRows = NDb.Fill(sql, values);
			m_iRow = 0;
		}

		public bool IsEoF()
		{
			return m_iRow >= m_dtRows.Rows.Count;
		}

		public void MoveNext()
		{
			m_iRow++;
		}

		public void Dispose()
		{
			m_dtRows.Dispose();
		}

		#region Field Reads

		public object GetValue(string sColumn)
		{
			if (IsEoF())
				return null;
			object value = m_dtRows.Rows[m_iRow][sColumn];
			return value == DBNull.Value ? null : value;
		}

		public int GetInt(string sColumn)
		{
			return Convert.ToInt32(GetValue(sColumn));
		}

		public bool GetBool(string sColumn)
		{
			return Convert.ToBoolean(GetValue(sColumn));
		}

		public string GetString(string sColumn)
		{
			object value = GetValue(sColumn);
			return value == null ? null : value.ToString();
		}

		#endregion
	}
}
