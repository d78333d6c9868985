namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// The keys of the stores (IStore) that the parts register and resolve; each store has its own
    /// repository database. The parts name some stores in more than one way, so several keys may
    /// name one store in a given program.
    /// </summary>
    public enum Stores
    {
        Configuration,
        InMemory,
        Templates,
        Preferences,
        Edit,
        Trend,
        Online,
        Demo,
        Normevex,
        Settings,
        Intermediate,
        Database,
        ReferenceData,
        Present,
        Location,
        File,
        CMS,
        Measurement,
        AssetClassificationAttribute,
        Unit,
        LayoutUi,
        Processed,
        Physical,
        Event,
        CollectionMetadata,
        UiCommonCached,
        UiCommonApplicationDataPath,
        Ui,
        Transient,
        Test,
        Snapshot,
        Simulator,
        SelectionStore,
        ProcessData,
        Primary,
        Logical,
        Csv,
        Bookmarks,
        Audit,
        AFReferenceData,
        AF,
        SignalR,
        Remote,
        Memory,
        MeasurementFilterStore,
        Local,
        Help,
        DynamicSettings,
        ChannelType,
        AssetDatabase,

        // Names the parts use for the stores above (new values go above these, which take the
        // values of the ones they name).
        // The preferences store (PreferenceModule): these names read spectrum, control, recip
        // preferences and scale types, or are passed as the preferences store (prefStore,
        // preferencesStore).
        Preference = Preferences,
        ControlPreference = Preferences,
        ControlPreferences = Preferences,
        RecipPreference = Preferences,
        Profile = Preferences,
        CachedConfig = Preferences,
        Default = Preferences,
        Cms = Preferences,
        SetpointGlobalStore = Preferences,
        Client = Preferences,
        ScaleType = Preferences,
        CONNECTOR = Preferences,
        Connectors = Preferences,
        RackKnowledge = Preferences,
        // The templates store: these names read template records (units, measurement and channel
        // types, the string table's records) or are passed as the template store.
        Units = Templates,
        Config = Templates,
        Domain = Templates,
        Master = Templates,
        MeasurementType = Templates,
        NormevexCmsTime = Templates,
        LIVE = Templates,
        RackData = Templates,
        TordaTor = Templates,
        SpecimenStore = Templates,
        // The audit store: passed as the audit store (auditStore) or to the audit view models.
        Persistant = Audit,
        SourceSetpointStore = Audit,
        Setpoint = Audit,
        Knowledge = Audit,
        MeasDevices = Audit,
        // The CMS client's locations store (its plot locations): passed as the locations store;
        // a new bookmark reads the locations selected in the navigator under Locations.
        Locations = AssetClassificationAttribute,
        AUDIT = AssetClassificationAttribute,
        Assets = AssetClassificationAttribute,
        SettingsManager = AssetClassificationAttribute,
        Customer = AssetClassificationAttribute,
        PMUMetadataStore = AssetClassificationAttribute,
        // The store the file open services fill (FileOpenService's first store, which the client
        // also keys File).
        RackDataSource = AssetClassificationAttribute,
        // The CMS client's plots store, which it also edits.
        Application = Location,
        JOB = Location,
        // The events store (CrashDataModule): passed as the event store.
        ValueEvents = CMS,
        // The crash file store: passed as the crash store.
        LayoutUiCommon = Processed,
        // The UI store (keyed Configuration and Settings): the plot service reads the plot
        // selections here, where the plot preference view model and the location service keep them.
        Session = Ui
    }
}
