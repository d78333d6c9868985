/*
 * ValueAttribute whose Name is set to the property name passed in.
 */
namespace Normevex.Core.Model.Meta
{
	public class MetadataAttribute : ValueAttribute
	{
		public MetadataAttribute( string property )
		{
			Name = property;
		}
	}
}
