using System;
using System.Collections.Generic;

namespace Lanralin.Collections
{
	/// <summary>
	/// A dictionary keyed by strings that ignores case.
	/// </summary>
	public class DSi<T> : Dictionary<string, T>
	{
		public DSi() : base(StringComparer.InvariantCultureIgnoreCase) { }
		public DSi(IDictionary<string, T> src) : base(src, StringComparer.InvariantCultureIgnoreCase) { }
	}
}
