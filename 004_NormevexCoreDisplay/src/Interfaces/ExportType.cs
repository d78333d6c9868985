/*
 * Two enums: kinds of export, numbered 1 to 13, and the two kinds of AF subscription, element or
 * event frame.
 */
namespace Normevex.CoreDisplay.Interfaces
{
    public enum ExportType
    {
        /// <summary>
        /// No member is zero, so default(ExportType) is not a named value, and the same holds for
        /// AFSubscriptionType.
        /// </summary>
        ReferenceData = 1,
        WaveformData = 2,
        EventData = 3,
        StaticData = 4,
        //This will allow query for sub records
        //For example: SetpointExportValues.GroupSub for RecipCylinder
        ToCsv = 5,
        Audit = 6,
        AuditData = 7,	
        AuditPerformanceData = 8,	
        AuditWaveformData = 9,	
        AuditTransientData = 10,
        AuditEventData = 11,
        AuditSummary = 12,
        StaticDataGroup = 13
    }

    public enum AFSubscriptionType
    {
        EventFrameSubscription = 1,
        ElementSubscription = 2
    }
}
