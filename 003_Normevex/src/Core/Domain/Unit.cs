/*
 * Defines the unit-of-measure record: a catalogue of well-known unit ids, quantities that pair an
 * English unit with a standard one, and linear conversion between a value and its base unit. A
 * value in a unit becomes a base value by (value − Offset) × Gain and returns by value ÷ Gain +
 * Offset, while the scale and slope conversions use Gain alone. ConvertToBase chooses among these
 * paths for a channel measurement and uses its own formula for integrated measurements.
 * DefaultUnitSystemConversions walks a batch of records by reflection, converting unit-tagged
 * float properties first and replacing scale unit ids only afterwards.
 */
namespace Normevex.Core.Domain {

	using System;
	using System.Linq;
	using System.Reflection;
	using System.Collections.Generic;
	using Normevex.Core.Extensions;
	using Normevex.Core.Interfaces;
	using Normevex.Core.Model;
	using Normevex.Core.Model.Meta;
	using System.Collections.ObjectModel;
	using System.Diagnostics.CodeAnalysis;
	using System.Runtime.Serialization;
	using Normevex.Core.Client.Helpers;

	[Serializable]
	[DataContract]
	[ProtoBuf.ProtoContract]
	public class Unit : Record, INamed, IDescribed {

		/// <summary>
		/// Each const string holds the same text as the Guid&lt;Unit&gt; built from it. Being
		/// const, it can appear in attribute arguments and switch labels, which a static readonly
		/// field cannot.
		/// </summary>
		public const string DegreeGUID = "00399c02-0035-4655-b09a-2c44f11aab3e";
		public static readonly Guid<Unit> DegreeId = new Guid<Unit>(DegreeGUID);

		public const string PercentGUID = "02647532-532a-485b-b150-1617329eac1c";
		public static readonly Guid<Unit> PercentId = new Guid<Unit>(PercentGUID);

		public static readonly Guid<Unit> PSIaId = new Guid<Unit>("06ac6056-d933-4d62-8156-a64dd6fe5c85");

		public static readonly Guid<Unit> CycleId = new Guid<Unit>("0e78eabe-e06f-4a98-a55e-04685c6a0ac0");

		public static readonly Guid<Unit> AmpereId = new Guid<Unit>("0eed991a-1e93-4aaa-ada2-1983529b709d");

		public static readonly Guid<Unit> LiterId = new Guid<Unit>("14a25f14-146f-431a-8b86-609d8899b611");

		public const string PoundForceGuid = "14fcb9f4-e9e3-4732-9d57-8e4f0576461e";
		public static readonly Guid<Unit> PoundForceId = new Guid<Unit>(PoundForceGuid);

		public static readonly Guid<Unit> KilogramId = new Guid<Unit>("186d1a16-1c21-49d1-8cdb-bde8546db3b4");

		public static readonly Guid<Unit> StateId = new Guid<Unit>("2c798abb-9dc4-4acb-a043-4e0d1dac46ef");

		public static readonly Guid<Unit> MVARId = new Guid<Unit>("2f54d6dc-7270-49a3-ba6e-4844883bcadb");

		public const string PsigGuid = "3098d7d7-9393-48b4-87cd-3e75cdacd1f3";
		public static readonly Guid<Unit> PSIgId = new Guid<Unit>(PsigGuid);

		public const string InchPerSecondGUID = "4113d926-15ff-4e3c-a71b-73d6078091cc";
		public static readonly Guid<Unit> InchPerSecondId = new Guid<Unit>(InchPerSecondGUID);

		public static readonly Guid<Unit>
			InchPerSecondIntegratedId = new Guid<Unit>("d8139f25-3f69-4651-b02e-20ca25403558");

		public static readonly Guid<Unit> WattId = new Guid<Unit>("48e9575f-9159-40fb-81e4-137ac98a0d45");

		public const string RPMGUID = "4c96eeb6-c3cb-4842-b366-05e66c6f8b5a";
		public static readonly Guid<Unit> RPMId = new Guid<Unit>(RPMGUID);

		public static readonly Guid<Unit> PercentClosedId = new Guid<Unit>("4ed0d919-1358-4beb-8671-ea3be50af0b3");

		public static readonly Guid<Unit> CFMId = new Guid<Unit>("5306e8ca-f861-49c0-a020-c9665419ebeb");

		public static readonly Guid<Unit> KilogramPerSecondId = new Guid<Unit>("63a56755-18fc-44ba-8c03-39a956ca9829");

		public const string VoltageGUID = "66dea8c3-8990-405b-8b40-e71db509ce21";
		public static readonly Guid<Unit> VoltageId = new Guid<Unit>(VoltageGUID);

		public const string MilliVoltGUID = "50af5527-0ca9-4683-8ce3-00430d2df90a";
		public static readonly Guid<Unit> MilliVoltId = new Guid<Unit>(MilliVoltGUID);

		public static readonly Guid<Unit> GravityEnvelopedId = new Guid<Unit>("6fc6df70-d7bc-45d7-ab24-813b83b62f89");

		public static readonly Guid<Unit> ImpactId = new Guid<Unit>("71175296-8235-48e3-99ac-a548ad675834");

		public const string MilGUID = "7b54f6fe-e50c-4e7f-995f-887140b4f702";
		public static readonly Guid<Unit> MilId = new Guid<Unit>(MilGUID);

		public static readonly Guid<Unit> MilIntegratedId = new Guid<Unit>("eabe6599-d569-44be-a8fb-b2a573425c7f");

		public const string MillimeterGUID = "8e11e4d9-7e05-4009-b35c-60cf9efef9c5";
		public static readonly Guid<Unit> MillimeterId = new Guid<Unit>(MillimeterGUID);

		public static readonly Guid<Unit>
			MicrometerIntegratedId = new Guid<Unit>("c33bd3ac-fcdd-4df1-98f9-cf9a102b2e94");

		public const string PSIGUID = "832f14ad-5fd7-42fc-bbc8-3bed08c56129";
		public static readonly Guid<Unit> PSIId = new Guid<Unit>(PSIGUID);

		public static readonly Guid<Unit> PercentOpenId = new Guid<Unit>("9f7c2683-41c5-4a7e-adbe-a142fb97039c");

		public static readonly Guid<Unit> CPMPerMinId = new Guid<Unit>("a7f5c8c2-ebbf-4e4b-919b-167e770b10a5");

		public static readonly Guid<Unit> NewtonId = new Guid<Unit>("c3f5207e-b894-4200-94bc-067e28fe0940");

		public const string OrdersGUID = "ce294e49-7679-48b7-ba9b-ec9aa1baae3e";
		public static readonly Guid<Unit> OrdersId = new Guid<Unit>(OrdersGUID);

		public static readonly Guid<Unit> EventsId = new Guid<Unit>("e55f406a-e5f3-47e7-a8be-f0b02cd30002");

		public static readonly Guid<Unit> JoulesId = new Guid<Unit>("f1bc60fe-5c96-4de3-ba52-0fe69424f07a");

		public const string CelciusGUID = "f30cbf0a-05f4-4d33-9392-de6645476ec9";
		public static readonly Guid<Unit> CelciusId = new Guid<Unit>(CelciusGUID);

		public const string FahrenheitGUID = "8b85db6b-3e46-47db-8a8d-6b9a379b9298";
		public static readonly Guid<Unit> FahrenheitId = new Guid<Unit>(FahrenheitGUID);

		public const string GravityGUID = "f6fae6e2-2ad2-4694-994e-ac89c6a61fd1";
		public static readonly Guid<Unit> GravityId = new Guid<Unit>(GravityGUID);

		public static readonly Guid<Unit> RPMPerMinId = new Guid<Unit>("f757da55-b451-4d83-9ff4-55555a7439fc");

		public static readonly Guid<Unit> RevsId = new Guid<Unit>("ff19e42d-54f0-4f52-bac8-a22c9b3448fb");

		public const string CPMGUID = "31b25c17-68f7-41dd-87c5-2ab25e04f177";
		public static readonly Guid<Unit> CPMId = new Guid<Unit>(CPMGUID);

		public const string HertzGUID = "6ab26dce-a9b2-4938-9daf-9f61f8f28c9b";
		public static readonly Guid<Unit> HertzId = new Guid<Unit>(HertzGUID);

		public const string MeterPerSecondSquaredGUID = "bf24eac7-b979-49f2-a0d0-710c83cc572f";
		public static readonly Guid<Unit> MeterPerSecondSquaredId = new Guid<Unit>(MeterPerSecondSquaredGUID);

		public static readonly Guid<Unit>
			MilliMeterPerSecondIntegratedId = new Guid<Unit>("da03471c-8728-4f4d-84dd-31bccb629f1d");

		public const string MilliMeterPerSecondGUID = "ce8e016f-cb15-4d52-a139-f68d5b5d998e";
		public static readonly Guid<Unit> MilliMeterPerSecondId = new Guid<Unit>(MilliMeterPerSecondGUID);

		public static readonly Guid<Unit> PascalId = new Guid<Unit>("f73204e3-5270-458d-be64-19a193cea0ab");

		public static readonly Guid<Unit> DecibelId = new Guid<Unit>("f0f2342f-76c2-4f14-a9d5-e5ef8eb68bc5");

		public static readonly Guid<Unit> MeterId = new Guid<Unit>("4e46ff6a-d024-4096-a1f4-84ac71d25273");

		public const string InchGUID = "4abf4465-c2e7-4e1b-9aec-70a0fbfa0142";
		public static readonly Guid<Unit> InchId = new Guid<Unit>(InchGUID);

		public const string PoundGUID = "378a76c9-498a-4ffb-98ff-88384f422eca";
		public static readonly Guid<Unit> PoundId = new Guid<Unit>(PoundGUID);

		public const string MicrometerGUID = "23c4f20b-c135-4b48-98e3-5c3964ef23a2";
		public static readonly Guid<Unit> MicrometerId = new Guid<Unit>(MicrometerGUID);

		public const string KiloNewtonGUID = "93ea271a-acac-493e-b372-0c715c383e6f";
		public static readonly Guid<Unit> KiloNewtonId = new Guid<Unit>(KiloNewtonGUID);

		public const string KiloPascalGaugeGUID = "6bfecec3-366e-4ad6-a01d-ed2c4d12911c";
		public static readonly Guid<Unit> KiloPascalGaugeId = new Guid<Unit>(KiloPascalGaugeGUID);

		public static readonly Guid<Unit> UnitlessId = new Guid<Unit>("18b881e1-5728-4dfb-b2f2-659c65585879");

		public const string MinuteGUID = "fa9665fa-f4b5-4b56-a231-6f613eda1598";
		public static readonly Guid<Unit> MinuteId = new Guid<Unit>(MinuteGUID);

		public const string RatioGUID = "f9ffc4d0-cec0-42f0-a266-8ac10a79a8ca";
		public static readonly Guid<Unit> RatioId = new Guid<Unit>(RatioGUID);

		public const string Q2ReducedGUID = "a4aa16d2-6684-428e-ac89-13fc63b43ab9";
		public static readonly Guid<Unit> Q2ReducedId = new Guid<Unit>(Q2ReducedGUID);

		public const string RcGUID = "527b93a9-980f-407b-80de-592869bb174d";
		public static readonly Guid<Unit> RcId = new Guid<Unit>(RcGUID);

		public static readonly Guid<Unit> DigitalStateUnitId = new Guid<Unit>("a2b42e30-1b73-42e6-be5a-b3ed95b92260");

		/// <summary>
		/// Static field initializers run in textual order, so PoundGUID and the ids above are
		/// already set when this dictionary is built. A repeated key would make the collection
		/// initializer throw during type initialization, and every use of Unit would then fail. The
		/// liter key repeats the literal of LiterId, so both name the same id.
		/// </summary>
		private static readonly IDictionary<Guid, string> setpointUnitId2AFUomAbbr = new Dictionary<Guid, string> {
			{new Guid<Unit>("cbb9bb78-cf72-4f4a-8df9-bf922f4d3f5b"), "bar"},
			{new Guid<Unit>("40d851af-436a-45f3-84f9-9f1cd7c61081"), "Btu"},
			{new Guid<Unit>("bd622f33-a186-46f3-b13d-f60bd3f1728a"), "Btu/h"},
			{new Guid<Unit>("43d40e5d-4de8-48bf-8238-adc419f1872c"), "cm3"},
			{new Guid<Unit>("48b67542-4aee-47c6-a31c-f50e5a4699cc"), "ft3"},
			{new Guid<Unit>("e04ffb2a-46a0-4507-9dc4-7f9ac859edbd"), "m3"},
			{new Guid<Unit>("141f0882-18f5-4e84-ba5c-f5bf4d237379"), "km/h"},
			{new Guid<Unit>("14a25f14-146f-431a-8b86-609d8899b611"), "L"},
			{new Guid<Unit>("be9c60f8-7c98-414b-ae59-26d7e50e4912"), "mi/h"},
			{new Guid<Unit>(PoundGUID), "lb"},
			{new Guid<Unit>("6c67d3a2-55c2-41ad-adbb-145a9c6e9cec"), "no_unit"}
		};

		/// <summary>
		/// ReadOnlyDictionary wraps the private dictionary rather than copying it, and callers
		/// cannot add or remove entries through this field.
		/// </summary>
		public static readonly IDictionary<Guid, string> SetpointUnitId2AFUomAbbr =
			new ReadOnlyDictionary<Guid, string>(setpointUnitId2AFUomAbbr);



		public static readonly Guid<Unit>
			MegaBitsPerSecondId = new Guid<Unit>("1c75f269-d45d-47e0-8fd2-8bc05d335f41");

		public static readonly Guid<Unit> KiloBitsPerSecondId = new Guid<Unit>("6b98b1f3-0df3-4297-8639-d206ab041c74");

		public static readonly Guid<Unit>
			MegaBytesPerSecondId = new Guid<Unit>("86232a10-c498-46ee-ab99-8516e6e82048");

		public static readonly Guid<Unit>
			KiloBytesPerSecondId = new Guid<Unit>("ada860e0-17ae-4fbc-b9d4-21245a879737");

		public static readonly Guid<Unit> GigabytesId = new Guid<Unit>("1b79c6e8-c3c5-4d81-bdf1-e60f11493b22");

		public static readonly Guid<Unit> MegabyteId = new Guid<Unit>("252fcf11-86f1-4c3b-973e-a9c6eb254380");

		/// <summary>
		/// A quantity the start page sets defaults for: its name and its English and standard
		/// (metric) units.
		/// </summary>
		public sealed class Quantity {
			/// <summary>
			/// Units left out default to Guid.Empty; the name-only quantities below are built that
			/// way.
			/// </summary>
			public Quantity(string name, Guid englishUnit = default(Guid), Guid standardUnit = default(Guid)) {
				Name = name;
				EnglishUnit = englishUnit;
				StandardUnit = standardUnit;
			}

			public string Name { get; }
			public Guid EnglishUnit { get; }
			public Guid StandardUnit { get; }
		}

		/// <summary>
		/// Unit groups with their English and standard units; Stress is also a quantity name.
		/// </summary>
		public static readonly Quantity WFTime = new Quantity(nameof(WFTime), MinuteId, MinuteId);
		/// <summary>
		/// These initializers read MinuteId, MilId and the other ids declared above. Moving them
		/// above those fields would make them capture ids that are not yet set.
		/// </summary>
		public static readonly Quantity OrDisp = new Quantity(nameof(OrDisp), MilId, MillimeterId);
		public static readonly Quantity OrVel = new Quantity(nameof(OrVel), InchPerSecondId, MilliMeterPerSecondId);
		public static readonly Quantity VibDisp = new Quantity(nameof(VibDisp), MilId, MillimeterId);
		public static readonly Quantity VibVel = new Quantity(nameof(VibVel), InchPerSecondId, MilliMeterPerSecondId);
		public static readonly Quantity VibAcc = new Quantity(nameof(VibAcc), GravityId, MeterPerSecondSquaredId);
		public static readonly Quantity HtMsr = new Quantity(nameof(HtMsr), MilId, MillimeterId);
		public static readonly Quantity Velocity = new Quantity(nameof(Velocity), InchPerSecondId, MilliMeterPerSecondId);
		public static readonly Quantity BearTemp = new Quantity(nameof(BearTemp), FahrenheitId, CelciusId);
		public static readonly Quantity PrTmSpeed = new Quantity(nameof(PrTmSpeed), RPMId, RPMId);
		public static readonly Quantity Stress = new Quantity(nameof(Stress), PSIId, KiloPascalGaugeId);

		/// <summary>
		/// Quantity names, the keys of the standard units.
		/// </summary>
		public static readonly Quantity Time = new Quantity(nameof(Time));
		public static readonly Quantity OrbitDisplacement = new Quantity(nameof(OrbitDisplacement));
		public static readonly Quantity OrbitVelocity = new Quantity(nameof(OrbitVelocity));
		public static readonly Quantity MainVibration = new Quantity(nameof(MainVibration));
		public static readonly Quantity RadialVibration = new Quantity(nameof(RadialVibration));
		public static readonly Quantity AxialVibration = new Quantity(nameof(AxialVibration));
		public static readonly Quantity RadialBearingLoad = new Quantity(nameof(RadialBearingLoad));
		public static readonly Quantity AxialPosition = new Quantity(nameof(AxialPosition));
		public static readonly Quantity ProcessData = new Quantity(nameof(ProcessData));
		public static readonly Quantity TachometerFrequency = new Quantity(nameof(TachometerFrequency));

		/// <summary>
		/// Factor between volts and millivolts: 2.5 V is 2500 mV.
		/// </summary>
		public const float MilliVoltPerVolt = 1000.0F;
		/// <summary>
		/// Divisor of the high-pass corner in ConvertToBase. A corner equal to this value gives a
		/// ratio of 1 and a correction factor of √2.
		/// </summary>
		public const float CornerDivisor = .15915F;
		public static readonly float StandardGravitySI = 9.80665f;
		public Unit() { }

		/// <summary>
		/// A new Unit has gain 1 and offset 0, so Convert returns its input unchanged: Convert(7) =
		/// (7 − 0) × 1 = 7. Its conversionUnitId stays Guid.Empty, so IsBaseUnit is false and the
		/// conversion paths still run the arithmetic.
		/// </summary>
		public static Unit Empty = new Unit(){Id = UnitlessId};

		private string name = "";
		private string description = "";
		/// <summary>
		/// These defaults make a freshly built unit an identity conversion.
		/// </summary>
		private float gain = 1.0f;
		private float offset = 0f;
		/// <summary>
		/// Guid.Empty never equals a real Id, so a unit counts as a base unit only once this is set
		/// to its own Id.
		/// </summary>
		private Guid conversionUnitId = global::System.Guid.Empty;
		private bool isIntegrated;
		/// <summary>
		/// Stays 0 unless set. ConvertToBase divides by it for integrated measurements, and float
		/// division by zero yields infinity or NaN rather than throwing.
		/// </summary>
		private float integrationCoefficient;
		private Guid integrationUnitId = global::System.Guid.Empty;

		protected override IQueryableRecord GetQuery() {
			return new RecordQuery<Unit>(this);
		}

		/// <summary>
		/// The ProtoMember numbers 1 to 8 identify these fields in serialized protobuf data, so
		/// renumbering or reusing one breaks reading data written before the change.
		/// </summary>
		[DataMember]
		[ProtoBuf.ProtoMember(1)]
		public string Name {
			get { return name; }
			set { Set(ref name, value); }
		}

		[DataMember]
		[ProtoBuf.ProtoMember(2)]
		public string Description {
			get { return description; }
			set { Set(ref description, value); }
		}

		[DataMember]
		[ProtoBuf.ProtoMember(3)]
		public float Gain {
			get { return gain; }
			set { Set(ref gain, value); }
		}

		[DataMember]
		[ProtoBuf.ProtoMember(4)]
		public float Offset {
			get { return offset; }
			set { Set(ref offset, value); }
		}

		[DataMember]
		[ProtoBuf.ProtoMember(5)]
		public Guid ConversionUnitId {
			get { return conversionUnitId; }
			set { Set(ref conversionUnitId, value); }
		}

		[DataMember]
		[ProtoBuf.ProtoMember(6)]
		public bool IsIntegrated {
			get { return isIntegrated; }
			set { Set(ref isIntegrated, value); }
		}

		[DataMember]
		[ProtoBuf.ProtoMember(7)]
		public float IntegrationCoefficient {
			get { return integrationCoefficient; }
			set { Set(ref integrationCoefficient, value); }
		}

		[DataMember]
		[ProtoBuf.ProtoMember(8)]
		public Guid IntegrationUnitId {
			get { return integrationUnitId; }
			set { Set(ref integrationUnitId, value); }
		}

		[IgnoreDataMember]
		[ProtoBuf.ProtoIgnore]
		[Value(Name = "ConversionUnitId", IsStatic = true)]
		public Unit BaseUnit {
			get {
				// A unit whose ConversionUnitId equals its own Id is its own base and is returned
				// directly without a lookup. Otherwise the unit is resolved through
				// ResolveFromAttribute. That call receives this property through the lambda, and
				// the property's Value attribute names ConversionUnitId.
				return ConversionUnitId == Id ? this : ResolveFromAttribute(() => BaseUnit);
			}
			set { Cache(value); }
		}

		[IgnoreDataMember]
		[ProtoBuf.ProtoIgnore]
		[Value(Name = "IntegrationUnitId", IsStatic = true)]
		public Unit IntegrationUnit {
			get {
				// Resolved like BaseUnit through the Value attribute naming IntegrationUnitId, but
				// with no self shortcut.
				return ResolveFromAttribute(() => IntegrationUnit);
			}
			set { Cache(value); }
		}

		[IgnoreDataMember]
		[ProtoBuf.ProtoIgnore]
		[UsedImplicitly]
		public IEnumerable<Unit> AvailableUnits {
			get {
				// A fresh Unit is passed to Store.All as the prototype for the record type to
				// list.
				return Resolve(() => Store.All(new Normevex.Core.Domain.Unit()));
			}
			// Setter exists for auto-config support - don't remove
			set { }
		}

		public float ConvertBackToBase(float val) {
			// For a base unit the value is returned untouched. Otherwise Convert applies (val −
			// Offset) × Gain: with Gain 2 and Offset 1, 5 becomes 8.
			return IsBaseUnit() ? val : Convert(val);
		}

		public static float ConvertToBase(Channel channel, Measurement measurement, float val)
		{
			float retVal;

			// Special case for integrated values, the standard unit conversion gives the wrong answer
			if(measurement.IsIntegrated)
			{
				// The corner comes from the measurement's first band-pass filter. If the
				// measurement has none, it comes from the first filter of the first channel
				// measurement that has any filters. If no measurement has a filter, First throws
				// InvalidOperationException. The corner is divided by CornerDivisor and squared.
				double baseOfCornerFreq = Math.Pow(((measurement.BandPassFilters.Any() ? measurement.BandPassFilters.First().HighPassCorner : channel.MeasurementsConfig.First(m => m.BandPassFilters.Any()).BandPassFilters.First().HighPassCorner) / CornerDivisor), 2);
				// The value is divided by the unit's integration coefficient and scaled by √(1 +
				// ratio²). For example, a corner equal to CornerDivisor gives ratio² 1, so val 10
				// with coefficient 2 becomes √2 × 5 ≈ 7.07.
				retVal = (float)(Math.Sqrt(1 + baseOfCornerFreq) * (val / measurement.Unit.IntegrationCoefficient));
			}
			else
			{
				// ?? binds tighter than ?:, so a missing or non-MeasurementType meta counts as
				// non-differential. Differential values take the slope path. A difference of two
				// readings loses the offset: (a − o)g − (b − o)g = (a − b)g. Other values get the
				// full offset-and-gain conversion.
				retVal = (measurement.Meta as MeasurementType)?.IsDifferential ?? false ? measurement.Unit.ConvertSlope(val) : measurement.Unit.ConvertBackToBase(val);
			}

			return retVal;
		}

		public bool IsBaseUnit() {
			return conversionUnitId == Id;
		}

		public float Convert(float val) {
			return (val - Offset) * Gain;
		}

		public float ConvertTo(float val, Unit unit) {
			// The value is taken to base with this unit and then out to the target with
			// ConvertBack. With a null target the input is returned unchanged. This path always
			// applies Convert, even when this unit is a base unit.
			return unit?.ConvertBack(Convert(val)) ?? val;
		}

		public float ConvertScaleTo(float val, Unit unit)
		{
			// Scales skip offsets. With this unit non-base at Gain 4 and the target at Gain 2, 8
			// becomes 8 ÷ 4 = 2 and then 2 × 2 = 4. With a null target the input is returned
			// unchanged.
			return unit?.ConvertScaleFromBase(ConvertScaleToBase(val)) ?? val;
		}

		public float ConvertBack(float val) {
			// This is the inverse of Convert: with Gain 2 and Offset 1, a base value of 8 becomes
			// 8 ÷ 2 + 1 = 5. A Gain of 0 gives infinity or NaN.
			return (val / Gain) + Offset;
		}

		public float ConvertScaleToBase(float val) {
			// The scale path divides by Gain, while Convert multiplies by it, and it ignores
			// Offset.
			return IsBaseUnit() ? val : (val / Gain);
		}

		public static double ToBaseTenGb(long bytes) {
			double gigabyteDivisor = 1E9;
			// Math.Round defaults to rounding half to even, so 2,500,000,000 bytes gives 2.5 and
			// then 2, while 3,500,000,000 gives 4.
			return Math.Round(bytes / gigabyteDivisor);
		}

		public static double ToBaseTenMb(long bytes) {
			double megabyteDivisor = 1E6;
			// Rounds like ToBaseTenGb: 2,500,000 bytes gives 2 and 1,499,999 gives 1.
			return Math.Round(bytes / megabyteDivisor);
		}

		public float ConvertScaleFromBase(float val) {
			// This path has no base-unit check, so a base unit with a Gain other than 1 still
			// scales the value.
			return val * Gain;
		}

		public float ConvertSlopeBackToCurrentUnit(float val) {
			// This undoes ConvertSlope: for a non-base unit with Gain 2, a slope of 6 becomes 3.
			return IsBaseUnit() ? val : val / Gain;
		}
		
		public float ConvertSlope(float val) {
			// Offsets cancel in differences, so only Gain applies: a slope of 3 in a unit with
			// Gain 2 becomes 6 in base.
			return IsBaseUnit() ? val : val * Gain;
		}

		public static void DefaultUnitSystemConversions(IList<Record> records) {
			var list = new List<Tuple<Record, PropertyInfo>>();
			// The resolver serves lookups from this same batch, so conversions can find records
			// that are not yet stored.
			var resolver = new RecordResolver(records);

			foreach(var rec in records) {
				foreach(var prop in rec.GetType().GetProperties()) {
					// Properties carrying UnitAssociationAttribute are converted in place during
					// this first pass. Properties carrying only ScaleTypeAttribute are deferred to
					// the second pass.
					var att = prop.GetAttribute<UnitAssociationAttribute>();
					if(att != null) {
						try {
							// The store is set before the conversion runs so that att.Convert
							// resolves against the batch.
							rec.Store = resolver;
							if(!att.IsConfigReadOnly) {
								// Config-read-only properties keep their value. The property must
								// hold a float: any other type makes the cast throw, which is
								// logged with the property name, and the loop moves on to the next
								// property.
								prop.SetValue(rec, att.Convert(rec, (float) prop.GetValue(rec, null)), null);
							}
						} catch(Exception e) {
							e.Log("Failed to convert value: " + prop.Name);
						}
					} else if(prop.HasAttribute(typeof (ScaleTypeAttribute))) {
						rec.Store = resolver;
						list.Add(Tuple.Create(rec, prop));
					}
				}
			}

			// This pass starts only after every value conversion has run. Each of those
			// conversions therefore sees the scale properties still holding their previous unit
			// ids.
			foreach(var tup in list) {
				try {
					var scale = tup.Item2.GetAttribute<ScaleTypeAttribute>().Resolve(tup.Item1);
					if(scale != null) {
						var scaleId = (Guid) tup.Item2.GetValue(tup.Item1, null);
						// The property's current id is looked up in the templates store.
						var unit = Client.Helpers.All.AllStores[Stores.Templates].Single<Unit>(scaleId);
						// Integrated units, and ids that resolve to no unit, keep their current
						// id. Any other id is replaced with the scale's UnitId.
						if(unit.IsNotNull() && !unit.IsIntegrated) {
							 tup.Item2.SetValue(tup.Item1, scale.UnitId, null);
						}
					}
				} catch(Exception e) {
					// A failure on one property is logged with the record's design name and does
					// not stop the remaining properties.
					e.Log("Failed to convert property: " + tup.Item1.DesignName);
				}
			}
		}

		public override String DisplayName {
			// The getter always derives from the translated Name. A value assigned through the
			// setter is stored on the base, but this getter does not return it.
			get { return Name.TranslateGeneratedString(); }
			set { base.DisplayName = value; }
		}
	}
}
