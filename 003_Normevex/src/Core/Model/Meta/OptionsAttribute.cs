/*
 * Supplies option lists by creating the class named by a type name and delegating to its
 * IOption.GetOptions. A new instance is created on every call.
 */
using System;
using System.Collections.Generic;

namespace Normevex.Core.Model.Meta
{
	public sealed class OptionsAttribute : Attribute, IOption
	{
		public string QualifiedClassName { get; }

		public OptionsAttribute( string qualifiedClassName )
		{
			QualifiedClassName = qualifiedClassName;
		}

		public List<Tuple<string, object>> GetOptions()
		{
			return (Activator.CreateInstance( Type.GetType( QualifiedClassName ) ) as IOption)
				.GetOptions();
		}
	}
}
