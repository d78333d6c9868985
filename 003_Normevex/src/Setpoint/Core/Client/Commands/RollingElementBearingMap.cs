/*
 * CsvHelper ClassMap that binds CSV header names to RollingElementBearing properties for reading
 * or writing bearing records.
 */
using System;
using CsvHelper.Configuration;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain;

namespace Setpoint.Core.Client.Commands
{
    public class RollingElementBearingMap : ClassMap<RollingElementBearing>
    {
        public RollingElementBearingMap()
        {
            Map(m => m.Manufacturer).Name("Manufacturer");
            Map(m => m.Type).Name("Type");
            // Columns are matched by header name, so column order in the file does not matter.
            Map(m => m.InnerRaceBallPassFrequency).Name("IRBP");
            Map(m => m.OuterRaceBallPassFrequency).Name("ORBP");
            Map(m => m.CageFrequency).Name("Cage");
            Map(m => m.BallSpinFrequency).Name("BSF");
            Map(m => m.Description).Name("Description");
        }
    }
}
