/*
 * Defines two marker attributes, Require and Ignore, that carry no data.
 */
using System;

namespace Drasania.Net.OM
{
	public sealed class Require : Attribute
	{
		public Require() { }
	}

	public sealed class Ignore : Attribute
	{	
		public Ignore() { }
	}
}
