/*
 * Holds one result row as an object array plus a case-insensitive map from column name to
 * position. The indexers read and write by name or by position. The typed two-argument indexers
 * treat a caller-chosen sentinel as null in both directions: reading a null returns the sentinel,
 * and writing the sentinel stores null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Lanralin.SqlDB
{
	public class Record
	{
		public object[] values;
		public Dictionary<string, int> fields;

		public Record(Dictionary<string, int> _fields, object[] _values)
		{
			// Each record gets its own copy of the name map. The values array is stored as given,
			// so the caller's array and the record share it.
			fields = new Dictionary<string, int>(_fields, StringComparer.CurrentCultureIgnoreCase);
			values = _values;
		}

		public Object this[string field]
		{
			get
			{
				return this.values[this.fields[field]];
			}
			set
			{
				this.values[this.fields[field]] = value;
			}
		}
		public Object this[int fieldIdx]
		{
			get
			{
				return values[fieldIdx];
			}
			set
			{
				values[fieldIdx] = value;
			}
		}
		/// <summary>
		/// For example, r["qty", 0] returns 0 when the column is null, and r["qty", 0] = 0 stores
		/// null; a missing column name throws KeyNotFoundException.
		/// </summary>
		public int this[string field, int n]
		{
			get
			{
				return Unbox.asInt(values[fields[field]], n);
			}
			set
			{
				values[fields[field]] = (value == n) ? null : (object)value;
			}
		}
		public decimal this[string field, decimal n]
		{
			get
			{
				return Unbox.asDec(values[fields[field]], n);
			}
			set
			{
				values[fields[field]] = (value == n) ? null : (object)value;
			}
		}
		public double this[string field, double n]
		{
			get
			{
				return Unbox.asDbl(values[fields[field]], n);
			}
			set
			{
				values[fields[field]] = (value == n) ? null : (object)value;
			}
		}
		public string this[string field, string s]
		{
			get
			{
				return Unbox.asStr(values[fields[field]], s);
			}
			set
			{
				// Strings compare by value here, so writing a string equal to s stores null.
				values[fields[field]] = (value == s) ? null : value;
			}
		}
		public DateTime this[string field, DateTime t]
		{
			get
			{
				return Unbox.asDT(values[fields[field]], t);
			}
			set
			{
				values[fields[field]] = (value == t) ? null : (object)value;
			}
		}
		public System.Xml.Linq.XElement this[string field, System.Xml.Linq.XElement n]
		{
			get
			{
				return Unbox.asXml(values[fields[field]], n);
			}
			set
			{
				// XElement does not overload ==, so only the very instance passed as n is stored
				// as null.
				values[fields[field]] = (value == n) ? null : value;
			}
		}
		public override string ToString()
		{
			// Inverts the name map into position order to label each value, giving text like
			// "id=1, name=x".
			string[] names=new string[values.Length];
			foreach(var kv in fields)names[kv.Value]=kv.Key;

			StringBuilder sb = new StringBuilder();
			for (var ii=0; ii<values.Length; ii++)
			{
				sb.AppendFormat("{0}={1}, ",names[ii],values[ii]);
			}
			return sb.ToString(0, sb.Length-2);
		}
		public IEnumerable<String> asStrings
		{
			get 
			{
				// Evaluated lazily on each enumeration; null values stay null.
				return values.Select(o => Unbox.asStr(o));
			}
		}
		public String[] toStringsArray
		{
			get 
			{
				string[] res=new String[values.Length];
				for (int i=0; i<res.Length; i++)
				{
					var o=values[i];
					if (o is string) res[i] = o as string;
					else res[i]=Unbox.asStr(o);
				}
				return res;
			}
		}

	}
}
