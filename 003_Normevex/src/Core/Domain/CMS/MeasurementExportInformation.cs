/*
 * Carries one measurement's export settings: channel and names, a tag, PI server and spans, alert
 * and danger limits, unit, range, trend identity, status paths and flags such as HasBargraph and
 * HasUnit. It only holds values and does no work of its own.
 */
namespace Normevex.Core.Domain.CMS
{
    public class MeasurementExportInformation
    {
        public string ChannelName { get; set; }
        public string Name { get; set; }
        public bool IsPrimary { get; set; }
        public string ControlName { get; set; }
        public string Tag { get; set; }
        public string Description { get; set; }
        public string PiServer { get; set; }
        public string Path { get; set; }
        /// <summary>
        /// Each limit pairs a flag with a float, so a limit of 0 and an unset limit differ only by
        /// the flag.
        /// </summary>
        public bool IsOverAlertSet { get; set; }
        public float OverAlert { get; set; }
        public bool IsUnderAlertSet { get; set; }
        public float UnderAlert { get; set; }
        public bool IsOverDangerSet { get; set; }
        public float OverDanger { get; set; }
        public bool IsUnderDangerSet { get; set; }
        public float UnderDanger { get; set; }
        public string Unit { get; set; }
        public string SubUnits { get; set; }
        public string StatusTag { get; set; }
        
        public int PiSpan { get; set; }
        public int PiStatusSpan { get; set; }

        public float Maximum { get; set; }
        public float Minimum { get; set; }

        public string Type { get; set; }
        public float N { get; set; }

        public string TrendId { get; set; }
        public string TrendTitle { get; set; }

        public string MeasurementStatusPath { get; set; }

        public bool HasBargraph { get; set; }
        public bool HasName { get; set; }
        public bool HasDescription { get; set; }
        public bool HasValue { get; set; }
        public bool HasMultiState { get; set; }
        public bool HasUnit { get; set; }


        public bool HasCmsLaunchButton { get; set; }

        /// <summary>
        /// Leaves every property at its default: strings null, flags false and numbers 0.
        /// </summary>
        public MeasurementExportInformation()
        { }
    }
}
