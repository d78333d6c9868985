/*
 * Turns a rack configuration stream into a corrected configuration stream. It checks it against
 * the module records held in an injected store, and it also holds the module type, template and
 * display identifiers with static predicates that classify modules by them. Prepare first reads
 * the store's ModuleInformation records and parses the stream into Record objects. It then moves
 * each parsed Module to the slot its matching record reports. It fills every slot the
 * configuration lacks with a placeholder module and serializes the result. The parsed record list
 * is changed in place along the way: slot numbers are overwritten and a slot-0 module may be
 * removed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.Core
{
    /// <summary>
    /// Instances hold only the store, so each call to Prepare reads the store's current contents;
    /// everything else here is static and can be used without an instance.
    /// </summary>
    public class ConfigurationRetrieve
    {        
        /// <summary>
        /// Name given to placeholder modules for slots that neither the configuration nor the store
        /// knows about.
        /// </summary>
        public const string Empty = "Empty";
        /// <summary>
        /// Name given to placeholder modules for slots the store reports as occupied but the
        /// configuration leaves out.
        /// </summary>
        public const string NotConfigured = "Not Configured";
        /// <summary>
        /// Together with the next constant, sets the firmware threshold Prepare checks SAM records
        /// against before doing any other work.
        /// </summary>
        public const int MinimumMajorSAMRevision = 1;
        public const int MinimumMinorSAMRevision = 14;
        /// <summary>
        /// Identifiers compared against Module.TypeId and TemplateId; the EMPTY pair is the one
        /// both kinds of placeholder module use.
        /// </summary>
        public static readonly Guid EMPTY_MODULE_TEMPLATE_ID = new Guid("7ae7173b-3e6b-4eaf-9580-b55d6c9530ba");
        public static readonly Guid UMM_MODULE_TEMPLATE_ID = new Guid("5cd52a59-2653-4144-adb7-7347b19684ae");
        public static readonly Guid UMM_DEFAULT_MODULE_TEMPLATE_ID = new Guid("1e00978b-455f-4325-8145-42fcc651acfa");
        public static readonly Guid SAM_MODULE_TEMPLATE_ID = new Guid("c706b978-e505-4edb-ac06-b3c543ce3ab6");
        public static readonly Guid TMM_MODULE_TEMPLATE_ID = new Guid("69b1762f-e0a4-4353-81fc-ead17a40dec1");

        public static readonly Guid TMM_TYPE_ID = new Guid("97fb3550-96f4-497e-88ea-7be5e52290cf");
        public static readonly Guid UMM_DEFAULT_TYPE_ID = new Guid("115d7a58-79ed-4705-8a2b-f84756a1dbe2");
        public static readonly Guid UMM_TYPE_ID = new Guid("fd32cf13-4b18-47ca-9920-9a7d397f1f7d");
        public static readonly Guid EMPTY_TYPE_ID = new Guid("4dfdc5df-a49d-4dda-88c3-2ec1851b179a");
        public static readonly Guid RCM_TYPE_ID = new Guid("5fa7a7f3-7037-4369-baa4-666b5a45b599");
        public static readonly Guid RCM_TEMPLATE_ID = new Guid("2af2d667-7fb8-4007-8843-e788c8536c9f");
        public static readonly Guid SAM_TYPE_ID = new Guid("671d2f4c-70e1-4bbf-94ff-bdac4410b809");
        public static readonly Guid GAP_TYPE_ID = new Guid("5f0bba19-f596-41ad-b3c4-00ceff89e480");
        public static readonly Guid BIAS_TYPE_ID = new Guid("72be60fa-e850-4ae5-90f8-d8eccb2cd6d2");

        //these are the known SAMS and Displays - always include these in the list
        public static readonly Guid SAM_STANDARD_DISPLAY = new Guid("0d6a31ff-d2d8-4bdb-ad33-2749a33303c4");
        public static readonly Guid SAM_ULTRA_DISPLAY = new Guid("0bea1925-0be8-44cb-bf3d-3ca13ede9009");
        public static readonly Guid SAM_CEXPRESS_BT_E3845_MODULE = new Guid("52518af6-2226-4841-a1db-71ede0224fa5");
        public static readonly Guid SAM_CONGA_TCA3_E3845_MODULE = new Guid("2aaae091-5938-4ef9-ab07-a3be6eb1c8cc");
        public static readonly Guid SAM_CEXPRESS_BT_E3826_MODULE = new Guid("54b1c5b1-ef35-4dbe-b3ad-ffb556bd55a5");
        public static readonly Guid SAM_CONGA_TCA3_E3826_MODULE = new Guid("fd06c31e-7c30-49f1-8a2f-1667c336e0f5");
        public static readonly Guid SAM_CONGA_TCA3_E3827_MODULE = new Guid("f4b7a697-2318-4b87-899a-dafade0e700e");
        public static readonly Guid SAM_CEXPRESS_EL_X6425_MODULE = new Guid("cbb4c1ca-760a-4ef1-bfb2-56343cf45080");
        public static readonly Guid SAM_CEXPRESS_EL_X6212_MODULE = new Guid("36290214-fafa-4cd0-a6c0-e549097577af");
        public static readonly Guid SAM_TQ_TQM_C1_X6425_MODULE = new Guid("c210b542-1c21-49b8-abb6-1a1b297a030a");
        public static readonly Guid SAM_TQ_TQM_C1_X6212_MODULE = new Guid("839a04c6-54fc-4c45-9d68-3b9e407d8c6e");
        public static readonly Guid SAM_TQ_TQM_C2_X6425_MODULE = new Guid("c9c1e71c-71e4-4281-9f38-b4bffa4806f7");
        public static readonly Guid SAM_TQ_TQM_C2_X6212_MODULE = new Guid("d1700a83-97e1-4607-a036-566c6bb390f0");
        public static readonly Guid SAM_CONGA_TCA7_X6425_MODULE = new Guid("37c6d771-5416-4da0-b0b4-605f6d267aab");
        public static readonly Guid SAM_CONGA_TCA7_X6212_MODULE = new Guid("63631a59-47d2-4247-952f-be160a9987b9");
        public static readonly Guid SAM_UNKNOWN_CMS_MODULE = new Guid("f2d4d0af-0590-4389-85f9-b3991fb90f84");
        public static readonly Guid MAX_XY_MEASUREMENT_TEMPLATE_ID = new Guid("cd6dc8a4-cf7b-4ede-a1c3-3066c43174fd");
        /// <summary>
        /// Holds the same value as MAX_XY_MEASUREMENT_TEMPLATE_ID, so the two compare equal.
        /// </summary>
        public static readonly Guid ADDABLEMAX_XY_RV_MEASUREMENT_TEMPLATE_ID = new Guid("cd6dc8a4-cf7b-4ede-a1c3-3066c43174fd");
        public static readonly Guid ADDABLEMAX_XY_ACCEL_MEASUREMENT_TEMPLATE_ID = new Guid("41bc4e61-a61b-4e3d-bde9-de59ca3eee5d");
        public static readonly Guid ADDABLEMAX_XY_VELOCITY_MEASUREMENT_TEMPLATE_ID = new Guid("528eeec3-c6db-4831-843f-7a14b0e5f172");
        public static readonly Guid ADDABLE_HACK_STATIC_PRESSURE_MEASUREMENT_TEMPLATE_ID = new Guid("8e50d378-5007-4530-b34e-dc2803c0f3b8");
        public static readonly Guid ADDABLE_STATIC_PRESSURE_MEASUREMENT_TEMPLATE_ID = new Guid("763d574c-3de7-43f0-bf8f-cefac51ab650");
        public static readonly Guid ADDABLE_8_SEGMENTS_RV_MEASUREMENT_TEMPLATE_ID = new Guid("b22b6bde-81a8-4b79-9046-e3ad4becfb7c");
        public static readonly Guid ADDABLE_9_SEGMENTS_ACCEL_MEASUREMENT_TEMPLATE_ID = new Guid("a12150e2-a269-4ab0-b84e-45424073adbc");
        public static readonly Guid ADDABLE_18_SEGMENTS_ACCEL_MEASUREMENT_TEMPLATE_ID = new Guid("47ed9395-33c1-4508-943e-e6d5def6920a");
        public static readonly Guid ADDABLE_36_SEGMENTS_ACCEL_MEASUREMENT_TEMPLATE_ID = new Guid("2f2efb64-e00b-4473-be8e-bcd12deb80e0");
        public static readonly Guid ADDABLE_9_SEGMENTS_VELOCITY_MEASUREMENT_TEMPLATE_ID = new Guid("7dd8ac0c-44e0-4726-99ad-dfe6200d5e09");
        public static readonly Guid ADDABLE_18_SEGMENTS_VELOCITY_MEASUREMENT_TEMPLATE_ID = new Guid("8436062e-b45b-4a6f-a5bc-a8b75e891848");
        public static readonly Guid ADDABLE_36_SEGMENTS_VELOCITY_MEASUREMENT_TEMPLATE_ID = new Guid("0699c099-55ae-4a24-afa4-389bb1b81c06");

        public static readonly Guid MODULE_DEFAULT_CAPABILITY_ID = new Guid();
        public static readonly Guid UMM_HS_CAPABILITY_ID = new Guid("9c0223c0-2971-47ff-9027-4cb203561117");

        public static readonly Guid UMM_FUNCTIONAL_SAFETY_TYPE_ID = new Guid("b72a265d-9159-4190-869a-4ac6a4697058");
        public static readonly Guid TMM_FUNCTIONAL_SAFETY_TYPE_ID = new Guid("322c8813-f1eb-40b3-8e1b-f83f7954a092");

        /// <summary>
        /// UI-facing slot numbers, compared with SlotNumberUI and NumberUI rather than with
        /// SlotNumber or Number.
        /// </summary>
        public const int PrimarySAMSlotUI = 2;
        public const int SecondarySAMSlotUI = 3;

        /// <summary>
        /// Covers only four types; looking up any other key through the indexer, such as
        /// TMM_TYPE_ID, throws KeyNotFoundException. The dictionary is public and mutable.
        /// </summary>
        public static Dictionary<Guid, Guid> TypeToTemplateIdMap = new Dictionary<Guid, Guid>
        {
            {UMM_TYPE_ID,UMM_MODULE_TEMPLATE_ID },
            {SAM_TYPE_ID,SAM_MODULE_TEMPLATE_ID },
            {UMM_DEFAULT_TYPE_ID,UMM_DEFAULT_MODULE_TEMPLATE_ID },
            {EMPTY_TYPE_ID, EMPTY_MODULE_TEMPLATE_ID}
        };

        /// <summary>
        /// Returns true for the fourteen module identifiers and the two display identifiers
        /// declared above; SAM_TYPE_ID itself is not among them.
        /// </summary>
        public static bool IsFrontPanelModule(Guid typeId)
        {
            return typeId == SAM_CEXPRESS_BT_E3845_MODULE || typeId == SAM_CONGA_TCA3_E3845_MODULE ||
                   typeId == SAM_CEXPRESS_BT_E3826_MODULE || typeId == SAM_CONGA_TCA3_E3826_MODULE ||
                   typeId == SAM_CONGA_TCA3_E3827_MODULE ||
                   typeId == SAM_CEXPRESS_EL_X6212_MODULE ||
                   typeId == SAM_CEXPRESS_EL_X6425_MODULE || typeId == SAM_TQ_TQM_C1_X6425_MODULE ||
                   typeId == SAM_TQ_TQM_C1_X6212_MODULE || typeId == SAM_TQ_TQM_C2_X6425_MODULE ||
                   typeId == SAM_TQ_TQM_C2_X6212_MODULE ||
                   typeId == SAM_CONGA_TCA7_X6425_MODULE ||
                   typeId == SAM_CONGA_TCA7_X6212_MODULE ||
                   typeId == SAM_UNKNOWN_CMS_MODULE ||
                   typeId == SAM_STANDARD_DISPLAY ||
                   typeId == SAM_ULTRA_DISPLAY;
        }
      
        /// <summary>
        /// Source of the ModuleInformation records that Prepare compares the parsed configuration
        /// against.
        /// </summary>
        private readonly IStore inMemoryStore;
        public ConfigurationRetrieve(IStore inMemoryStore)
        {
            this.inMemoryStore = inMemoryStore;
        }

        /// <summary>
        /// Returns an empty MemoryStream, without realigning or filling slots, if any SAM record
        /// has FirmwareMajorRevision at most 1 and FirmwareMinorRevision below 14. For example,
        /// 1.13 returns empty, but 1.14 and 2.5 do not.
        /// </summary>
        public Stream Prepare(Stream rackConfigurationStream)
        {            
            // An empty store is rejected through the Throws extension with an ArgumentException,
            // so AddMissingModules never falls back to its 16-slot default when reached through
            // Prepare.
            var moduleInfosInRack = inMemoryStore.All(new ModuleInformation()).ToList();
            (moduleInfosInRack.Count == 0).Throws<ArgumentException>("There exists no module info records in the in memory store.");

            List<Record> newOnlineConfiguration = null;
            try
            {
                // ToList forces the whole parse inside the try, so parse failures are caught here
                // rather than later during enumeration.
                newOnlineConfiguration = rackConfigurationStream.ToObjects().ToList();
            }
            catch (Exception e)
            {
                // The failing input is written to a new BinDump file named with a fresh Guid in
                // the working directory. Rewinding it requires a seekable stream, and the bare
                // throw rethrows the original exception with its stack trace.
                e.Log("Config Retrieve Failed, Dumping Bytes");

                using (var f = File.Open("BinDump" + Guid.NewGuid().ToString() + ".bin", FileMode.Create))
                {
                    rackConfigurationStream.Position = 0;
                    rackConfigurationStream.CopyTo(f);
                }

                throw;
            }

            //check for sam version issues
            if (moduleInfosInRack.Any(r => r.TypeId == SAM_TYPE_ID && r.FirmwareMajorRevision <= MinimumMajorSAMRevision && r.FirmwareMinorRevision < MinimumMinorSAMRevision))
                return new MemoryStream();

            // Must run before AddMissing, because AddMissingModules matches config SlotNumber
            // against store Number, and only realigned modules agree on those numbers.
            RealignModuleSlots(newOnlineConfiguration, moduleInfosInRack);
            return AddMissing(newOnlineConfiguration, moduleInfosInRack);
        }

        /// <summary>
        /// The argument to Append is evaluated first, so the slot-0 removal done inside
        /// AddMissingModules has already been applied to rackConfiguration when it is serialized.
        /// </summary>
        public Stream AddMissing(IList<Record> rackConfiguration, List<ModuleInformation> moduleInfosInRack)
        {
            rackConfiguration.Append(AddMissingModules(moduleInfosInRack, rackConfiguration));            
            return rackConfiguration.ToStream();
        }

        /// <summary>
        /// For each slot after the first value of Range(max), a slot present in config gets
        /// nothing. A slot that is absent from config but present in moduleInfos gets a Not
        /// Configured module, and a slot absent from both gets an Empty module. For example, with
        /// config holding slot 1 and the store holding slots 1 and 2, slot 2 becomes Not Configured
        /// and later slots become Empty.
        /// </summary>
        private List<Record> AddMissingModules(IList<ModuleInformation> moduleInfos, IList<Record> config)
        {
            List<Record> results = new List<Record>();

            // Taken before the slot-0 removal, so this local list still contains that module; the
            // loop skips the first Range value anyway.
            var modules = config.OfType<Module>().ToList();

            // The largest SlotCount among the store records sets the range of slots to fill; 16 is
            // used only when the store list is empty.
            int max = moduleInfos.Count == 0 ? 16 : moduleInfos.Max(m => m.SlotCount);

            // Only the first non-RCM module in slot 0 is removed from config; an RCM module in
            // slot 0 stays.
            Module emptyModule = modules.FirstOrDefault(m => m.SlotNumber == 0 && m.TypeId != RCM_TYPE_ID);
            if (emptyModule.IsNotNull())
            {
                config.Remove(emptyModule);
            }

            foreach (var slotNumber in Extensions.CoreExtensions.Range(max).Skip(1))
            {
                bool moduleExistsInOnlineConfig = modules.Any(m => m.SlotNumber == slotNumber);
                bool moduleExistsInRack = moduleInfos.Any(m => m.Number == slotNumber);
                
                if (!moduleExistsInOnlineConfig && !moduleExistsInRack)
                {
                    results.Add(CreateEmptyModule(slotNumber));
                }
                else if (!moduleExistsInOnlineConfig && moduleExistsInRack)
                {
                    results.Add(CreateUnConfiguredModule(slotNumber));
                }               
            }
            return results;
        }

        /// <summary>
        /// Performs an inner join on Id and overwrites each matched Module's SlotNumber with the
        /// record's Number. Modules without a matching record keep their parsed slot, and records
        /// without a module are ignored.
        /// </summary>
        private static void RealignModuleSlots(List<Record> newOnlineConfiguration, List<ModuleInformation> moduleInfos)
        {
            foreach (var moduleToModuleInfo in
                        newOnlineConfiguration.Where(r => r is Module)
                        .Cast<Module>()
                        .Join(moduleInfos, m => m.Id, mi => mi.Id, (m, mi) => new { Module = m, ModuleInfo = mi })
                )
            {
                moduleToModuleInfo.Module.SlotNumber = moduleToModuleInfo.ModuleInfo.Number;

            }
        }

        /// <summary>
        /// Each call creates a new Guid, so placeholders get different Ids on every Prepare call.
        /// </summary>
        private static Module CreateEmptyModule(int slotNumber)
        {
            return new Module
            {
                Id = Guid.NewGuid(),
                SlotNumber = slotNumber,
                Name = Empty,
                CommFaultTimeDelay = 1,
                TypeId = EMPTY_TYPE_ID,
                TemplateId = EMPTY_MODULE_TEMPLATE_ID
            };
        }

        /// <summary>
        /// Differs from CreateEmptyModule only by Name; the type and template are the same EMPTY
        /// pair.
        /// </summary>
        private static Module CreateUnConfiguredModule(int slotNumber)
        {
            return new Module
            {
                Id = Guid.NewGuid(),
                SlotNumber = slotNumber,
                Name = NotConfigured,
                CommFaultTimeDelay = 1,
                TypeId = EMPTY_TYPE_ID,
                TemplateId = EMPTY_MODULE_TEMPLATE_ID
            };
        }

        public static bool IsModuleOfTypeSAM(Guid typeId)
        {
            return typeId == SAM_TYPE_ID;
        }

        /// <summary>
        /// Primary means a SAM-type module shown in UI slot 2; the overload below applies the same
        /// rule to ModuleInformation.
        /// </summary>
        public static bool IsModuleOfTypePrimarySAM(Module module)
        {
            return module.TypeId == SAM_TYPE_ID && module.SlotNumberUI == PrimarySAMSlotUI;
        }

        public static bool IsModuleOfTypePrimarySAM(ModuleInformation moduleInformation)
        {
            return moduleInformation.TypeId == SAM_TYPE_ID && moduleInformation.NumberUI == PrimarySAMSlotUI;
        }

        /// <summary>
        /// True for a SAM in any UI slot other than 2, such as the secondary slot 3.
        /// </summary>
        public static bool IsModuleOfTypeNonPrimarySAM(Module module)
        {
            return IsModuleOfTypeSAM(module.TypeId) && !IsModuleOfTypePrimarySAM(module);
        }

        /// <summary>
        /// Also true for the functional safety UMM type; IsModuleOfTypeTMM below does the same for
        /// TMM.
        /// </summary>
        public static bool IsModuleOfTypeUMM(Guid typeId)
        {
            return typeId == UMM_TYPE_ID || typeId == UMM_FUNCTIONAL_SAFETY_TYPE_ID;
        }

        public static bool IsModuleOfTypeTMM(Guid typeId)
        {
            return typeId == TMM_TYPE_ID || typeId == TMM_FUNCTIONAL_SAFETY_TYPE_ID;
        }

        public static bool IsFunctionalSafetyModule(Guid typeId)
        {
            return typeId == UMM_FUNCTIONAL_SAFETY_TYPE_ID || typeId == TMM_FUNCTIONAL_SAFETY_TYPE_ID;
        }

        /// <summary>
        /// True only for UMM_TYPE_ID: the functional safety UMM type is excluded, and TMM types
        /// fail the UMM check.
        /// </summary>
        public static bool CanModuleTypeSupportStates(Guid typeId)
        {
            return IsModuleOfTypeUMM(typeId) && !IsFunctionalSafetyModule(typeId);
        }
    }
}
