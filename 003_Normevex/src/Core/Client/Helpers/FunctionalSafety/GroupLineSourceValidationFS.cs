/*
 * Flags a group line that sits on a functional safety module while its line number has more than
 * one writer in the store. Otherwise the advisory carries an empty message.
 */
namespace Normevex.Core.Client.Helpers.FunctionalSafety
{
	using Normevex.Core.Domain;
	using Normevex.Core.Extensions;
	using Normevex.Core.Interfaces;
	using Normevex.Core.Model;
	using System.Linq;

	public class GroupLineSourceValidationFS : BaseValidationFS
	{
		public const string FunctionalSafetyRelatedGroupLinesCanOnlyHaveOneWriter = "FunctionalSafetyRelatedGroupLinesCanOnlyHaveOneWriter";
		private GroupLine groupLine;

		public GroupLineSourceValidationFS(GroupLine groupLine)
		{
			this.groupLine = groupLine;
		}

		public Advisory FSCheckOnlyOneWriter(IStore store)
		{
			string message = string.Empty;

			// The writer count covers every group line in the store with this line number,
			// including this one, not only lines on the same block.
			if (groupLine.Parent.IsNotNull() && IsFunctionalSafetyModule(groupLine.Parent)
				&& store.All(new GroupLine()).Where(g => g.LineNumber == groupLine.LineNumber && g.IsWrite == true).Count() > 1)
			{
				message = FunctionalSafetyRelatedGroupLinesCanOnlyHaveOneWriter.Translate();
			}

			return new Advisory(groupLine.Id, "GroupLine", message, FunctionalSafetyRelatedGroupLinesCanOnlyHaveOneWriter, typeof(GroupLine));
		}
	}
}
