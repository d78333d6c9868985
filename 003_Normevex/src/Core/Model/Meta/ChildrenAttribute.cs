/*
 * Relationship attribute subclass that adds nothing beyond a parameterless constructor.
 */
using Normevex.Core.Domain;
namespace Normevex.Core.Model.Meta
{
	public class ChildrenAttribute : RelationshipAttribute
	{
		public ChildrenAttribute()
		{
		}
	}
}
