/*
 * Wraps one value from a query result or parameter so it converts implicitly to common CLR types
 * through Unbox, and lets plain values convert implicitly into it. A null DBobject converts like a
 * null value, so int gives int.MinValue and bool gives false. The conversion to DB ignores the
 * value and returns the DB that DB's string + operator last stored on this thread.
 */
using System;
using System.Xml.Linq;

namespace Lanralin.SqlDB
{
	public class DBobject
	{
		private object val;
		public object Val {get{return val;}}
		public DBobject(object o)
		{
			val = o;
		}
		protected DBobject() {}

		/// <summary>
		/// Ignores o and returns the thread's stored DB, so db += "sql" assigns back the same DB
		/// that ran the query.
		/// </summary>
		public static implicit operator DB(DBobject o) { return DB.lastDBused_THREADSAFE_PLUSEQ_UGLY_WORKING_HACK; }
		public static implicit operator int(DBobject o) { return Unbox.asInt(((o == null) ? null : o.val)); }
		public static implicit operator long(DBobject o) { return Unbox.asLong(((o == null) ? null : o.val)); }
		public static implicit operator bool(DBobject o) { return Unbox.asBol(((o == null) ? null : o.val)); }
		public static implicit operator string(DBobject o) { return Unbox.asStr(((o == null) ? null : o.val)); }
		public static implicit operator decimal(DBobject o) { return Unbox.asDec(((o == null) ? null : o.val)); }
		/// <summary>
		/// Gives a value only when the wrapped object is a boxed decimal; an int or a string gives
		/// null instead of being converted.
		/// </summary>
		public static implicit operator decimal?(DBobject o) 
		{
			object o2 = ((o == null) ? null : o.val);
			return o2 as decimal?; 
		}
		public static implicit operator double(DBobject o) { return Unbox.asDbl(((o == null) ? null : o.val)); }
		public static implicit operator DateTime(DBobject o) { return Unbox.asDT(((o == null) ? null : o.val)); }
		public static implicit operator XElement(DBobject o) { return Unbox.asXml(((o == null) ? null : o.val)); }
		public static implicit operator DBobject(int x) { return new DBobject(x); }
		public static implicit operator DBobject(long x) { return new DBobject(x); }
		public static implicit operator DBobject(bool x) { return new DBobject(x); }
		public static implicit operator DBobject(string x) { return new DBobject(x); }
		public static implicit operator DBobject(double x) { return new DBobject(x); }
		public static implicit operator DBobject(decimal x) { return new DBobject(x); }
		public static implicit operator DBobject(DateTime x) { return new DBobject(x); }
		public static implicit operator DBobject(XElement x)
		{
			return new DBobject(x);
		}
		/// <summary>
		/// Equality and hashing go by the wrapped value, so DBobject(5) equals DBobject(5) but not
		/// DBobject(5L), because a boxed Int32 is not equal to a boxed Int64.
		/// </summary>
		public override bool Equals(object obj)
    	{
      		return (obj is DBobject) && this.val.Equals(((DBobject)obj).val);
    	}

    	public override int GetHashCode()
    	{
        	return this.val.GetHashCode();
    	}
    	public override string ToString()
    	{
    		if (val == null) return null;
    		return val.ToString();
    	}
	}
}
