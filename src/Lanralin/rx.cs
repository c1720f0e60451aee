using System;
using System.Text.RegularExpressions;

namespace Lanralin
{
	/// <summary>
	/// A pattern test written as s == (rx)"pattern". The groups of the last match on this thread
	/// are read through D1 and D2.
	/// </summary>
	public class rx
	{
		private Regex re;
		[ThreadStatic] private static Match last;

		public static explicit operator rx(string pattern) { return new rx { re = new Regex(pattern) }; }
		public static explicit operator rx(rx_i pattern) { return new rx { re = new Regex(pattern.pattern, RegexOptions.IgnoreCase) }; }

		public static bool operator ==(string s, rx r)
		{
			if (s == null) return false;
			last = r.re.Match(s);
			return last.Success;
		}
		public static bool operator !=(string s, rx r) { return !(s == r); }
		public override bool Equals(object o) { return base.Equals(o); }
		public override int GetHashCode() { return base.GetHashCode(); }

		public static string D1 { get { return last.Groups[1].Value; } }
		public static string D2 { get { return last.Groups[2].Value; } }
	}

	/// <summary>
	/// Marks a pattern to be matched ignoring case: (rx)(rx_i)"pattern".
	/// </summary>
	public class rx_i
	{
		internal string pattern;
		public static explicit operator rx_i(string pattern) { return new rx_i { pattern = pattern }; }
	}
}
