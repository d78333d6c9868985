/*
 * Maps SetpointTagInformation properties to CSV column names for writing with CsvHelper, and the
 * columns appear in the order of the Map calls. Two header names come from Translate and so depend
 * on the active language, while the rest are fixed strings.
 */
namespace Normevex.Core.Domain.CMS
{
    using CsvHelper.Configuration;

    using Normevex.Core.Extensions;

    public class SetpointTagInformationWriteMap : ClassMap<SetpointTagInformation>
    {
        public SetpointTagInformationWriteMap()
        {
            // Header text here is literal and not translated.
            this.Map(m => m.Selected).Name("Selected(x)");
            // The path and channel type headers are translated keys, so a file written under one
            // language has different header text from one written under another.
            this.Map(m => m.Path).Name("PITagSubstitutionHeader_ChannelPath".Translate());
            this.Map(m => m.ChannelType).Name("PITagSubstitutionHeader_ChannelType".Translate());
            this.Map(m => m.SetpointTagName).Name("Name");
            this.Map(m => m.NewName).Name("NewName");
            this.Map(m => m.InstrumentTag).Name("instrumenttag");
            this.Map(m => m.ObjectType).Name("ObjectType");
            this.Map(m => m.Source).Name("pointsource");
            this.Map(m => m.Description).Name("Description");
            this.Map(m => m.EngineeringUnits).Name("engunits");
            this.Map(m => m.Span).Name("span");
            this.Map(m => m.Zero).Name("zero");
            this.Map(m => m.CompressionDeviation).Name("compdev");
            this.Map(m => m.ExceptionDeviation).Name("excdev");
            this.Map(m => m.IsCompressing).Name("compressing");
            this.Map(m => m.IsArchiving).Name("archiving");
            this.Map(m => m.IsStep).Name("step");
            this.Map(m => m.Shutdown).Name("shutdown");
            this.Map(m => m.CompressionMaximum).Name("compmax");
            this.Map(m => m.ExceptionMaximum).Name("excmax");
            this.Map(m => m.ExceptionMinimum).Name("excmin");
            this.Map(m => m.PointType).Name("pointtype");
        }
    }
}
