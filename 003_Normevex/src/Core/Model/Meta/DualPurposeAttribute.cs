/*
 * Repeatable property attribute that stores an optional target property name, empty by default, in
 * a private field.
 */
using System;

namespace Normevex.Core.Model.Meta
{
	[AttributeUsage( AttributeTargets.Property, AllowMultiple = true )]
	public class DualPurposeAttribute : Attribute
	{
		private string targetProperty;

		public DualPurposeAttribute(string propertyName = "")
		{
			targetProperty = propertyName;
		}
	}
}
