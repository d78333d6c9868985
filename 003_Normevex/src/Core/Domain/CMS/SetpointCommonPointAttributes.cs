/*
 * Central list of string keys for point attributes, so callers use one spelling instead of
 * repeated literals. Every value is lowercase, and no two constants share a value, so the
 * constants can serve as switch labels. Because they are const, each value is copied into every
 * assembly that uses it; changing a value means rebuilding those callers too. Many C# names are
 * longer than their key text, so search by the string when tracing where a key is read.
 */
namespace Normevex.Core.Domain.CMS
{
    public static class SetpointCommonPointAttributes
    {
        public const string Archiving = "archiving";
        /// <summary>
        /// The key text is "ptclassrev", not the full name.
        /// </summary>
        public const string PointClassRevision = "ptclassrev";
        public const string PointClassName = "ptclassname";
        public const string PointClassID = "ptclassid";
        public const string PointAccess = "ptaccess";
        public const string PointType = "pointtype";
        public const string PointSource = "pointsource";
        public const string PointGroup = "ptgroup";
        public const string PointID = "pointid";
        public const string Offset = "offset";
        /// <summary>
        /// The key text is "nodenumb".
        /// </summary>
        public const string NodeNumber = "nodenumb";
        public const string NewTag = "newtag";
        public const string Location5 = "location5";
        public const string Location4 = "location4";
        public const string Location3 = "location3";
        public const string Period = "period";
        /// <summary>
        /// The key text is "groupsize", without the "pt" prefix the other point keys use.
        /// </summary>
        public const string PointGroupSize = "groupsize";
        public const string PointOwner = "ptowner";
        public const string PointSecurity = "ptsecurity";
        public const string UserReal1 = "userreal1";
        public const string UserInt2 = "userint2";
        public const string UserInt1 = "userint1";
        public const string TypicalValue = "typicalvalue";
        public const string TotalCode = "totalcode";
        public const string Tag = "tag";
        public const string Step = "step";
        public const string SquareRoot = "squareroot";
        public const string Span = "span";
        public const string SourceTag = "sourcetag";
        public const string SourcePointID = "srcptid";
        public const string Shutdown = "shutdown";
        public const string ScheduleType = "schedtype";
        public const string Scan = "scan";
        /// <summary>
        /// The key text is "recno".
        /// </summary>
        public const string RecordNumber = "recno";
        public const string Location2 = "location2";
        public const string UserReal2 = "userreal2";
        public const string Location1 = "location1";
        public const string Future = "future";
        public const string Creator = "creator";
        public const string CreationDate = "creationdate";
        /// <summary>
        /// The three counter keys share the "ctr_" prefix and are the only keys that contain an
        /// underscore.
        /// </summary>
        public const string CounterStringMap = "ctr_strmap";
        public const string CounterProgramID = "ctr_progid";
        public const string CounterLMap = "ctr_lmap";
        /// <summary>
        /// The key text is "convers".
        /// </summary>
        public const string ConversionFactor = "convers";
        public const string DataAccess = "dataaccess";
        /// <summary>
        /// The key text is "compdevpercent", so it shares the "compdev" stem with
        /// CompressionDeviation; a prefix match on "compdev" would hit both.
        /// </summary>
        public const string CompressionPercentage = "compdevpercent";
        public const string CompressionMaximum = "compmax";
        public const string CompressionDeviation = "compdev";
        public const string Compressing = "compressing";
        public const string Clamp = "clamp";
        public const string Changer = "changer";
        public const string ChangeDate = "changedate";
        public const string CompressionMinimum = "compmin";
        public const string DataGroup = "datagroup";
        public const string DataOwner = "dataowner";
        public const string DataSecurity = "datasecurity";
        public const string FilterString = "filterstr";
        public const string FilterNumber = "filternumb";
        public const string FilterCode = "filtercode";
        public const string ExtendedDescriptor = "exdesc";
        /// <summary>
        /// Likewise "excdevpercent" shares the "excdev" stem with ExceptionDeviation.
        /// </summary>
        public const string ExceptionPercentage = "excdevpercent";
        public const string ExceptionMinimum = "excmin";
        public const string ExceptionMaximum = "excmax";
        public const string ExceptionDeviation = "excdev";
        public const string EventString = "eventstr";
        public const string EventNumber = "eventnumb";
        public const string EngineeringUnits = "engunits";
        public const string DisplayGroup = "displaygroup";
        public const string DisplayDigits = "displaydigits";
        public const string DigitalSetName = "digitalset";
        public const string Descriptor = "descriptor";
        public const string InstrumentTag = "instrumenttag";
        public const string Zero = "zero";
    }
}
