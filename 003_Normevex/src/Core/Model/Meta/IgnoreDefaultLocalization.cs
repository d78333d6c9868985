/*
 * Marker attribute that carries no data and declares no usage restrictions.
 */
using System;

namespace Normevex.Core.Model.Meta
{
	public class IgnoreDefaultLocalization : Attribute
	{
		public IgnoreDefaultLocalization()
		{
		}
	}
}
