/*
 * Marker attribute for classes, allowed at most once per class, carrying no data.
 */
using System;

namespace Normevex.Core.Model.Meta
{
	[AttributeUsage( AttributeTargets.Class, AllowMultiple = false )]
	public class AggregateAttribute : Attribute
	{
		public AggregateAttribute()
		{
		}
	}
}
