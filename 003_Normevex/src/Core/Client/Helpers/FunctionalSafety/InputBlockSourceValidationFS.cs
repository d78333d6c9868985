/*
 * Validates an input block that sits on a functional safety module. CheckInputBlockSources
 * resolves the module behind each source measurement. It flags the block when any source comes
 * from a non-FS module. CheckFSOnlyOneGroupLineWriter groups the block's group lines by line
 * number. It flags the block when a line has several writers and any of its group lines belongs to
 * an FS module. Each check returns an Advisory whose message is empty when nothing is flagged.
 */
namespace Normevex.Core.Client.Helpers.FunctionalSafety
{
	using Normevex.Core.Domain;
	using Normevex.Core.Extensions;
	using Normevex.Core.Interfaces;
	using Normevex.Core.Model;
	using System;
	using System.Linq;
	
	public class InputBlockSourceValidationFS : BaseValidationFS
	{
		public const string InputBlockSourceValidation = "InputBlockSourceValidation";
		public const string SourceInputsFromNonFSModulesNotAllowed = "SourceInputsFromNonFSModulesNotAllowed";
		public const string FunctionalSafetyRelatedGroupLinesCanOnlyHaveOneWriter = "FunctionalSafetyRelatedGroupLinesCanOnlyHaveOneWriter";

		private InputBlock inputBlock;
		public InputBlockSourceValidationFS(InputBlock inputBlock)
		{
			this.inputBlock = inputBlock;
		}

		/// <summary>
		/// Make sure the input block being checked has sources from a Functional Safety module.
		/// </summary>
		/// <returns></returns>
		public Advisory CheckInputBlockSources(IStore store)
		{
			string message = string.Empty;
			var inputBlockParent = inputBlock.GetParent();

			// If the parent is not a Module, the cast yields null, IsFunctionalSafetyModule
			// returns false, and no source check runs.
			if (inputBlockParent.IsNotNull() && IsFunctionalSafetyModule(inputBlockParent as Module))
			{
				Module measOrInputParentModule = null;

				switch (inputBlock.InputType)
				{
					case BlockInput.ChannelInput:
						// With no selected measurement, the source module is the first module
						// whose SlotNumber equals the block's slot.
						if (inputBlock.SelectedMeasurementId != Guid.Empty)
						{
							measOrInputParentModule = GetMeasurementParentModule(inputBlock.SelectedMeasurementId, store);
						}
						else
						{
							measOrInputParentModule = GetMeasurementParentModule(inputBlock.SlotNumber, store);
						}

						// An unresolved module, or one whose TypeId is EMPTY_TYPE_ID, is skipped
						// and does not trigger the message.
						if (measOrInputParentModule.IsNotNull() && measOrInputParentModule.TypeId != ConfigurationRetrieve.EMPTY_TYPE_ID && !IsFunctionalSafetyModule(measOrInputParentModule))
						{
							message = SourceInputsFromNonFSModulesNotAllowed.Translate();
						}
						break;
					case BlockInput.SetInput:
						// Every measurement of a set input is checked, and the first non-FS source
						// module ends the loop.
						foreach (var measurementId in inputBlock.AllMeasurementsForBlock)
						{
							measOrInputParentModule = GetMeasurementParentModule(measurementId, store);

							// Make sure that both pins are from functional module.
							if (measOrInputParentModule.IsNotNull() && measOrInputParentModule.TypeId != ConfigurationRetrieve.EMPTY_TYPE_ID && !IsFunctionalSafetyModule(measOrInputParentModule))
							{
								message = SourceInputsFromNonFSModulesNotAllowed.Translate();
								break;
							}
						}
						break;
					default:
						break;
				}
			}

			return new Advisory(inputBlock.Id, "InputBlock", message, InputBlockSourceValidation, typeof(InputBlock));
		}

		/// <summary>
		/// Checks to see if there are group lines that are both a functional safety group lines and are a writer.
		/// </summary>
		/// <param name="store"></param>
		/// <returns></returns>
		public Advisory CheckFSOnlyOneGroupLineWriter(IStore store)
		{
			string message = string.Empty;

			// Only group lines attached to this input block are considered.
			var group_lines = store.All(new GroupLine()).Where(g => g.InputBlockId == inputBlock.Id);

			if (group_lines.Any())
			{
				var grouped_group_lines = group_lines.GroupBy(g => g.LineNumber);

				foreach (var grouping in grouped_group_lines)
				{
					// Groups with fewer than two writers are ignored.
					if (grouping.Where(g => g.IsWrite == true).Count() > 1)
					{
						foreach (var item in grouping)
						{
							if (item.Parent.IsNotNull() && ConfigurationRetrieve.IsFunctionalSafetyModule(item.Parent.TypeId))
							{
								message = FunctionalSafetyRelatedGroupLinesCanOnlyHaveOneWriter.Translate();
							}
						}
					}
				}
			}

			return new Advisory(inputBlock.Id, "InputBlock", message, FunctionalSafetyRelatedGroupLinesCanOnlyHaveOneWriter, typeof(InputBlock));
		}

		/// <summary>
		/// Gets the module based off the measurementId.
		/// </summary>
		/// <param name="measurementId"></param>
		/// <param name="store"></param>
		/// <returns></returns>
		private Module GetMeasurementParentModule(Guid measurementId, IStore store)
		{
			Module mod = null;
			// Walks from the measurement to its channel and then to its module. A null at any step
			// returns null.
			var meas = store.Single<Measurement>(measurementId);

			if (meas.IsNotNull())
			{
				var chan = meas.GetParent();
				if (chan.IsNotNull())
				{
					var mod_parent = (chan as Channel).GetParent();
					if (mod_parent.IsNotNull())
					{
						mod = mod_parent as Module;
					}
				}
			}

			return mod;
		}

		/// <summary>
		/// Gets the module based off the slot number
		/// </summary>
		/// <param name="slotNumber"></param>
		/// <param name="store"></param>
		/// <returns></returns>
		private Module GetMeasurementParentModule(int slotNumber, IStore store)
		{
			// Returns null when no module occupies the slot.
			return store.All(new Module()).FirstOrDefault(mod => mod.SlotNumber == slotNumber);
		}
	}
}
