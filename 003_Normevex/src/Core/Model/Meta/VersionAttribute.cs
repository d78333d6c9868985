/*
 * Attribute holding a major and minor number, printed by ToString as "major.minor", e.g. 2.5.
 */
using System;

namespace Normevex.Core.Model.Meta
{
	public class VersionAttribute : Attribute
	{
		public VersionAttribute( int major, int minor )
		{
			Major = major;
			Minor = minor;
		}

		public int Major { get; set; }
		public int Minor { get; set; }

		public override string ToString()
		{
			return Major + "." + Minor;
		}
	}
}
