using System;

namespace Lanralin
{
	/// <summary>
	/// The library's own exception, thrown as: throw (E)"text".
	/// </summary>
	public class E : Exception
	{
		public E(string msg) : base(msg) { }
		public static explicit operator E(string msg) { return new E(msg); }
	}
}
