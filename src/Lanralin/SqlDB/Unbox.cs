/*
 * Extension and static helpers that turn loosely typed values (boxed CLR values, strings,
 * XElement) into a requested type, with a caller-supplied value returned for null. Default null
 * values are int, long, double and decimal MinValue, false and default(DateTime), so a null stays
 * distinguishable from real data. Strings go through the type's Parse and other values through
 * Convert. To<T> picks the helper by T.
 */
using System;
using System.Xml.Linq;

namespace Lanralin.SqlDB
{
	public static class Unbox
	{
		/// <summary>
		/// Without nullval each helper's own default is used. A given nullval must be a boxed T, so
		/// To&lt;long&gt;(o, 0) throws InvalidCastException because 0 is a boxed int. Any T not
		/// listed throws "bad cast".
		/// </summary>
		public static T To <T>(this Object o, object nullval=null)
		{
			if (nullval == null)
			{
				if (typeof(T) == typeof(string)) return (T)(object)asStr(o);
				if (typeof(T) == typeof(int)) return (T)(object)asInt(o);
				if (typeof(T) == typeof(long)) return (T)(object)asLong(o);
				if (typeof(T) == typeof(bool)) return (T)(object)asBol(o);
				if (typeof(T) == typeof(double)) return (T)(object)asDbl(o);
				if (typeof(T) == typeof(decimal)) return (T)(object)asDec(o);
				if (typeof(T) == typeof(DateTime)) return (T)(object)asDT(o);
				if (typeof(T) == typeof(XElement)) return (T)(object)asXml(o);
			}
			else
			{
				if (typeof(T) == typeof(string)) return (T)(object)asStr(o, nullval as string);
				if (typeof(T) == typeof(int)) return (T)(object)asInt(o, (int)nullval);
				if (typeof(T) == typeof(long)) return (T)(object)asLong(o, (long)nullval);
				if (typeof(T) == typeof(bool)) return (T)(object)asBol(o, (bool)nullval);
				if (typeof(T) == typeof(double)) return (T)(object)asDbl(o, (double)nullval);
				if (typeof(T) == typeof(decimal)) return (T)(object)asDec(o, (decimal)nullval);
				if (typeof(T) == typeof(DateTime)) return (T)(object)asDT(o, (DateTime)nullval);
				if (typeof(T) == typeof(XElement)) return (T)(object)asXml(o, (XElement)nullval);
			}
			throw new Exception("bad cast");
		}
		public static string asStr(this object o, string nullval = null)
		{
			if (o == null) return nullval;
			if (o is string) return (string)o;
			return o.ToString();
		}
		/// <summary>
		/// "42" parses to 42. Other types go through Convert.ToInt32, which rounds, so 3.6 gives 4,
		/// and an out-of-range long throws OverflowException.
		/// </summary>
		public static int asInt(this object o, int nullval = int.MinValue)
		{
			if (o == null) return nullval;
			if (o is int) return (int)o;
			if (o is string) return Int32.Parse((string)o);
			return Convert.ToInt32(o);
		}
		public static long asLong(object o, long nullval = Int64.MinValue)
		{
			if (o == null) return nullval;
			if (o is long) return (long)o;
			if (o is string) return Int64.Parse((string)o);
			return Convert.ToInt64(o);
		}
		public static bool asBol(object o, bool nullval = false)
		{
			if (o == null) return nullval;
			if (o is bool) return (bool)o;
			// Strings must be "True" or "False" in any case; numbers give true when nonzero.
			return Convert.ToBoolean(o);
		}
		public static double asDbl(this object o, double nullval = Double.MinValue)
		{
			if (o == null) return nullval;
			if (o is double) return (double)o;
			if (o is string) return double.Parse((string)o);
			return Convert.ToDouble(o);
		}
		public static decimal asDec(this object o, decimal nullval = decimal.MinValue)
		{
			if (o == null) return nullval;
			if (o is decimal) return (decimal)o;
			if (o is string) return decimal.Parse((string)o);
			return Convert.ToDecimal(o);
		}
		/// <summary>
		/// default(DateTime) is DateTime.MinValue, the same as the other MinValue defaults.
		/// </summary>
		public static DateTime asDT(this object o, DateTime nullval = default(DateTime))
		{
			if (o == null) return nullval;
			if (o is DateTime) return (DateTime)o;
			if (o is string) return DateTime.Parse((string)o);
			return Convert.ToDateTime(o);
		}
		public static XElement asXml(object o, XElement nullval = null)
		{
			if (o == null) return nullval;
			if (o is XElement) return (XElement)o;
			if (o is string) return XElement.Parse(o as string);
			// Only null, an XElement or XML text is accepted; any other type throws.
			throw new Exception("bad cast to XElement");
		}
	}
}
