namespace Normevex.CoreDisplay.ViewModels.Export
{
    /// <summary>
    /// String-table keys the exporter view models show (translated) and the progress type they
    /// report under; each key is the name of its entry.
    /// </summary>
    public static class BaseKeys
    {
        public const string Audit = "Audit";
        public const string AuditData = "AuditData";
        public const string AuditEventData = "AuditEventData";
        public const string AuditPerformanceData = "AuditPerformanceData";
        public const string AuditSummary = "AuditSummary";
        public const string AuditTransientData = "AuditTransientData";
        public const string AuditWaveformData = "AuditWaveformData";
        public const string ContactNormevexService = "ContactNormevexService";
        public const string EventData = "EventData";
        public const string ExportCancelled = "ExportCancelled";
        public const string ExportComplete = "ExportComplete";
        public const string ExportDurationTooLongException = "ExportDurationTooLongException";
        public const string ExportFailure = "ExportFailure";
        public const string ExportProgress = "ExportProgress";
        public const string ExportUnknownException = "ExportUnknownException";
        public const string ExportWritingFile = "ExportWritingFile";
        public const string FailedToExport = "FailedToExport";
        public const string ReferenceData = "ReferenceData";
        public const string StaticData = "StaticData";
        public const string StaticDataGroup = "StaticDataGroup";
        public const string ToCsv = "ToCsv";
        public const string WaveformData = "WaveformData";
    }
}
