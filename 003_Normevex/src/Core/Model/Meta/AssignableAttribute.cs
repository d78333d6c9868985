/*
 * Marker attribute for properties that may be applied repeatedly and carries no data.
 */
using System;

namespace Normevex.Core.Model.Meta
{
	[AttributeUsage( AttributeTargets.Property, AllowMultiple = true )]
	public class AssignableAttribute : Attribute
	{
		public AssignableAttribute()
		{
		}
	}
}
