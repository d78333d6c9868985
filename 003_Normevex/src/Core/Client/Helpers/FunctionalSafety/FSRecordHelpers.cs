namespace Normevex.Core.Client.Helpers.FunctionalSafety
{
	using Normevex.Core.Domain;
	using Normevex.Core.Extensions;
	using Normevex.Core.Interfaces;
	using Normevex.Core.Model;
	using System;
	using System.Collections.Generic;
	using System.Linq;

	/// <summary>
	/// Helper functions for the configuration core.
	/// </summary>
	public class FSRecordHelpers
	{
		// Functional Safety functions

		// Templates
		public static readonly string TemplatesBaseFile = "templates.met";
		/// <summary>
		/// File names for the template set including functional safety entries and the merged
		/// result.
		/// </summary>
		public static readonly string TemplatesFunctionalSafetyFile = "templates_fs.set";
		public static readonly string TemplatesMergedFile = "templates_merged.set";

		/// <summary>
		/// Each Guid marks one record type; they must stay distinct, since
		/// GetFunctionalSafetyRecord picks the table to search from the TypeId alone.
		/// </summary>
		public static readonly Guid FunctionalSafetyRelationshipTypeTypeId = new Guid("007ae22b-ee8f-4745-be1a-d2b8229578f3"); // For the RelationshipType table ID
		public static readonly Guid FunctionalSafetyTemplateTypeId = new Guid("ca41b683-07f4-41a0-b55c-91651636d46c"); // For the Template table ID
		public static readonly Guid FunctionalSafetyRelationshipTypeId = new Guid("ee57dd90-ef0f-4916-91bf-ae64536bfcc5"); // For the Relationship table ID
		public static readonly Guid FunctionalSafetyModuleTypeTypeId = new Guid("0fe46c61-36d1-4677-8b03-059076265c18"); // For the ModuleType table ID
		public static readonly Guid FunctionalSafetyModuleTypeId = new Guid("980383aa-17be-40b2-b066-2ab411780b3a"); // For the Module table ID
		public static readonly Guid FunctionalSafetyRelayTypeId = new Guid("6a415dc1-53fa-4f47-8542-d3e92505ffce"); // For teh relay table ID
		public static readonly Guid FunctionalSafetyAnalogOutputTypeId = new Guid("85b71d43-1a9b-416c-86c6-51ecd45e2bdd"); // For the analog output ID

		/// <summary>
		/// Lookup table to get the relationship type Id based on the record type
		/// </summary>
		private static readonly IDictionary<Type, Guid> RecordTypeToRelationshipTypeLookup = new Dictionary<Type, Guid>()
		{
			{ typeof(RelationshipType), FunctionalSafetyRelationshipTypeTypeId }, 
			{ typeof(Template), FunctionalSafetyTemplateTypeId }, 
			{ typeof(Relationship), FunctionalSafetyRelationshipTypeId }, 
			{ typeof(ModuleType), FunctionalSafetyModuleTypeTypeId }, 
			{ typeof(Module), FunctionalSafetyModuleTypeId },
			{ typeof(Relay), FunctionalSafetyRelayTypeId },
			{ typeof(AnalogOutput), FunctionalSafetyAnalogOutputTypeId }
		};

		/// <summary>
		/// Will return a boolean is the input guid is the relationship type for a functional safety.
		/// </summary>
		public static bool IsFunctionalSafetyRelationship(Guid relationshipTypeId)
		{
			bool is_FS_relationship = false;

			// True only for the seven Guids in the lookup table; any other Id, including
			// Guid.Empty, gives false.
			if (relationshipTypeId == FunctionalSafetyRelationshipTypeTypeId 
				|| relationshipTypeId == FunctionalSafetyTemplateTypeId 
				|| relationshipTypeId == FunctionalSafetyRelationshipTypeId 
				|| relationshipTypeId == FunctionalSafetyModuleTypeTypeId
				|| relationshipTypeId == FunctionalSafetyModuleTypeId
				|| relationshipTypeId == FunctionalSafetyRelayTypeId
				|| relationshipTypeId == FunctionalSafetyAnalogOutputTypeId)
				is_FS_relationship = true;

			return is_FS_relationship;
		}

		/// <summary>
		/// Will look at the input type and see which functional safety relationship type Id matches it.
		/// </summary>
		/// <param name="recordType"></param>
		public static Guid GetFunctionalSafetyRelationshipTypeId(Type recordType)
		{
			Guid type_guid = Guid.Empty;

			try
			{
				// An unmapped type throws KeyNotFoundException, which is turned into Guid.Empty;
				// callers treat Empty as "not FS capable".
				type_guid = RecordTypeToRelationshipTypeLookup[recordType];
			}
			catch (Exception)
			{
				type_guid = Guid.Empty;
			}

			return type_guid;
		}

		/// <summary>
		/// Will return the record that the functional safety relationship passed in points to.
		/// </summary>
		/// <param name="fsRelationship"></param>
		/// <param name="store"></param>
		public static Record GetFunctionalSafetyRecord(Relationship fsRelationship, IStore store)
		{
			// Returns null for an unknown TypeId or when no record has the relationship's ChildId.
			Record ret_rec = null;

			if (fsRelationship.TypeId == FSRecordHelpers.FunctionalSafetyRelationshipTypeTypeId)
			{
				ret_rec = store.All(new RelationshipType()).FirstOrDefault(r => r.Id == fsRelationship.ChildId);
			}
			else if (fsRelationship.TypeId == FSRecordHelpers.FunctionalSafetyTemplateTypeId)
			{
				ret_rec = store.All(new Template()).FirstOrDefault(r => r.Id == fsRelationship.ChildId);
			}
			else if (fsRelationship.TypeId == FSRecordHelpers.FunctionalSafetyRelationshipTypeId)
			{
				ret_rec = store.All(new Relationship()).FirstOrDefault(r => r.Id == fsRelationship.ChildId);
			}
			else if (fsRelationship.TypeId == FSRecordHelpers.FunctionalSafetyModuleTypeTypeId)
			{
				ret_rec = store.All(new ModuleType()).FirstOrDefault(r => r.Id == fsRelationship.ChildId);
			}
			else if (fsRelationship.TypeId == FSRecordHelpers.FunctionalSafetyModuleTypeId)
			{
				ret_rec = store.All(new Module()).FirstOrDefault(r => r.Id == fsRelationship.ChildId);
			}
			else if (fsRelationship.TypeId == FSRecordHelpers.FunctionalSafetyRelayTypeId)
			{
				ret_rec = store.All(new Relay()).FirstOrDefault(r => r.Id == fsRelationship.ChildId);
			}
			else if (fsRelationship.TypeId == FSRecordHelpers.FunctionalSafetyAnalogOutputTypeId)
			{
				ret_rec = store.All(new AnalogOutput()).FirstOrDefault(r => r.Id == fsRelationship.ChildId);
			}

			return ret_rec;
		}
	}
}
