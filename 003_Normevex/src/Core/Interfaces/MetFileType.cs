namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// The kind of content a packaged (.met) file holds. Any matches every kind when a file is
    /// opened.
    /// </summary>
    public enum MetFileType
    {
        Any = 0,
        Default,
        AccountabilityMetFile,
        Audit,
        Binary,
        Cmd,
        Cms,
        Config,
        ConfigIndicator,
        Configuration,
        CrashConfig,
        Data,
        DataFileDecompressed,
        DataImport,
        Lock,
        Module,
        PreferencePackageVersion1,
        Preferences,
        SetpointAuditData,
        SetpointRackConfiguration,
        Settings,
        StoreConfiguration,
        UserAudit,
    }
}
