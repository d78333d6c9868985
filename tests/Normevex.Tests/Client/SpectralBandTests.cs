using System;
using System.Collections.Generic;
using System.Linq;
using Moq;
using Normevex.Client.CMS.ViewModels;
using Normevex.Core.Client;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.DataConverters;
using Setpoint.Core;
using Setpoint.Core.Client.Helpers;
using Xunit;

namespace Normevex.Tests.Client
{
    /// <summary>
    /// A new spectral band on a spectrum: the bandpass attributes (as CMSModule registers them over
    /// the provider) give a band three spectrum lines wide around the chosen frequency, kept below
    /// the spectrum's maximum and named apart from the channel's other bands; in CPM the edges are
    /// given in CPM. The edges are checked: the high edge above the low one, at least three lines
    /// apart and not above the maximum, the low edge at least two lines up. A name is checked for
    /// invalid characters also where the channel lists no attributes. A configured band in orders
    /// gives its range in Hz at the speed.
    /// </summary>
    public class SpectralBandTests
    {
        private static readonly Unit Hertz = new Unit { Id = Unit.HertzId, Name = "Hz" };
        private readonly Guid<IAsset> channel = new Guid<IAsset>(Guid.NewGuid());
        private readonly Mock<IProvider> provider = new Mock<IProvider>();

        public SpectralBandTests()
        {
            StringTable.Table = new StringTable("Setpoint.Core.Strings", typeof(Strings));
            provider.Setup(p => p.GetAttributes(It.IsAny<Guid<IAsset>>())).Returns(new List<AssetAttribute>());
        }

        private static (string Name, double Low, double High) Band(IList<AssetAttribute> attributes)
        {
            return (attributes[0].StringValue, attributes[2].DoubleValue, attributes[3].DoubleValue);
        }

        [Fact]
        public void ANewBandIsThreeLinesWideAroundTheFrequencyBelowTheMaximumAndNamedApart()
        {
            provider.Setup(p => p.GetAttributes(channel)).Returns(new List<AssetAttribute> { new AssetAttribute { Name = "Band (96.25 Hz - 103.75 Hz)" } });
            var bands = new BandpassAttributesViewModel(provider.Object);

            Assert.Equal(("Band1 (96.25 Hz - 103.75 Hz)", 96.25, 103.75), Band(bands.CreateAssetAttributes(channel, "Band", ("Pump DE", 1000, 2.5, Hertz), 100, false, SubUnits.DynamicCPM)));
            Assert.Equal(("Band (992.5 Hz - 1000 Hz)", 992.5, 1000), Band(bands.CreateAssetAttributes(channel, "Band", ("Pump DE", 1000, 2.5, Hertz), 999, false, SubUnits.DynamicCPM)));
            var cpm = new Unit { Id = Unit.CPMId, Name = "CPM" };
            var inCpm = Band(bands.CreateAssetAttributes(channel, "Band", ("Pump DE", 1000, 2.5, cpm), 6000, false, SubUnits.DynamicCPM));
            Assert.Equal((5775d, 6225d), (inCpm.Low, inCpm.High));
        }

        [Fact]
        public void TheEdgesAreCheckedAgainstTheLinesAndTheMaximum()
        {
            var bands = new BandpassAttributesViewModel(provider.Object);
            var attributes = bands.CreateAssetAttributes(channel, "Band", ("Pump DE", 1000, 2.5, Hertz), 100, false, SubUnits.DynamicCPM);
            var low = attributes[2];
            var high = attributes[3];
            (bool Low, bool High) Check(double lowEdge, double highEdge)
            {
                low.SetValue(lowEdge);
                high.SetValue(highEdge);
                bands.Validate(high);
                return (low.IsInvalid, high.IsInvalid);
            }

            Assert.Equal((false, false), Check(90, 110));
            Assert.Equal((false, true), Check(110, 90));
            Assert.Equal((false, true), Check(100, 105));
            Assert.Equal((false, true), Check(990, 1001));
            Assert.Equal((true, false), Check(4, 20));
        }

        [Fact]
        public void ANameIsCheckedWhenTheChannelListsNoAttributes()
        {
            provider.Setup(p => p.GetAttributes(channel)).Returns((IList<AssetAttribute>)null);
            var bands = new BandpassAttributesViewModel(provider.Object);
            var name = bands.CreateAssetAttributes(channel, "Band", ("Pump DE", 1000, 2.5, Hertz), 100, false, SubUnits.DynamicCPM)[0];

            name.SetValue("Band [1]");
            bands.Validate(name);

            Assert.True(name.IsInvalid);
        }

        [Fact]
        public void ABandsFrequencyRangeIsInHertzForTheSpeed()
        {
            SpectralBandConfiguration Configured(Guid<Unit> frequencyUnit) => new SpectralBandConfiguration("Band", new Guid<SpectralBandConfiguration>(Guid.NewGuid()), new Interval(1, 2),
                NumberOfLines.FourHundred, false, new Unit { Id = frequencyUnit }, Hertz, Hertz, SubUnits.Peak);

            // Orders 1 to 2 at 3000 CPM are 50 to 100 Hz; a band in Hz does not move with the speed.
            Assert.Equal(new Interval(50, 100), Configured(Unit.OrdersId).GetFrequencyRange(3000));
            Assert.Equal(new Interval(1, 2), Configured(Unit.HertzId).GetFrequencyRange(3000));
        }
    }
}
