using System;

namespace Normevex.Core.Domain.CMS
{
	public enum AutoScaleBehaviors
	{
		AutoEach,
		AutoAll
	}

	/// <summary>
	/// Axes combine bitwise, for example AutoX | AutoY = 3.
	/// </summary>
	[Flags]
	public enum AutoScales
	{
		NoAutoScales = 0,
		AutoX = 1,
		AutoY = 2,
		AutoZ = 4,
		AutoXYInputScale = 8,
		AutoXYDataScale = 16
	}

	public enum ConnectionType 
	{
		OSIPI, CMSFILE, REMOTE, NONE, XMLSDKFull,
		HistorianCPM, // a historian whose spectra read in CPM
	}

	[Flags]
	public enum CursorTypes
	{
		None = 0,
		Single = 1,
        Harmonic = 2,
        Sideband = 4,
		Difference = 8,
		Simple = 16,
		Bearings = 32,
        Band = 64,
	}

	public enum DatabaseType
	{
		OSIPI,
		CMSFILE,
		OPC,
		MENU,
		INESS,
		REMOTE,
		MAPPING, 
		PISERVER,
		REMOTE_CONFIG,
		Undefined,
		ArchiveFolder,
		ArchiveBackFillFileFolder,
		HDFeatureService,

		// Names the collector's setup screens and the AF collectors use for the same destinations
		// (new values go above these, which take the values of the ones they name).
		AF = OSIPI,
		PIImport = OSIPI,
		XC = CMSFILE,
		XCView = CMSFILE,
		File = CMSFILE,
		Remote = REMOTE,
		Network = REMOTE,
		Mapping = MAPPING,
		NormevexSoft = MAPPING,
		PI = PISERVER,
		PITag = PISERVER,
		// The CMS client's names: a test database is a CMS data file (the navigator opens .cms files
		// and its empty DISCONNECTED.cms as one); a database reached by a connection string is remote.
		Test = CMSFILE,
		SQL = REMOTE
	}

	public enum Default3DViews
	{
		View2D,
		View3DSSW,  // south, south, west
		View3DSW,   // south, west
		View3DSE,   // south, east
	}

	public enum DisplayLimits
	{
		Fifity = 50,
		OneHundred = 100,
		TwoFiftySix = 256,
        FiveHundred = 500,
	}

	public enum LineStyle
	{
		Line,
		Scatter,
		Bar,
		Dot,
		Label,
		FreqMarker,
		State,
		CompressorMap,
		ChannelMarker,
		DangerLimit,
		AlertLimit,
		// The factories' names, at the values their other copies write: an event frame drawn as
		// points, a state bar, an interestingness trend.
		NoLine = Scatter,
		Step = State,
		Dashed = Bar,
		/// <summary>
		/// A compressor map's operating point trace (the templated factory gives "Operating"
		/// traces style 7).
		/// </summary>
		OperatingPoint = CompressorMap,
		Referance = 11,
		Samples,
		Actual,
		WindowedSamples,
		None,
	}

	public enum NXFilters
	{
		/// <summary>
		/// Filter1X is 0 and Filter2X is pinned to 2, so FilterNX becomes 3; the number is not the
		/// harmonic order.
		/// </summary>
		Filter1X,
		Filter2X = 2,
		FilterNX,
	}

	public enum NumberOfLines
	{
		TwoHundred = 200,
		FourHundred = 400,
		EightHundred = 800, 
		SixteenHundred = 1600,
		ThirtyTwoHundered = 3200,
		SixtyFourHundered = 6400,
		TwelveThousandEightHundred = 12800,
	}

	public enum PageLayout
	{
		OnePlot,
		TwoPlotsHorizontal,
		TwoPlotsVertical,
		FourPlot,
	}

	public enum PlaybackDuration
	{
		ThirtySeconds = 30,
		SixtySeconds = 60,
		OneHundredEightySeconds = 180,
		ThreeHundredSeconds = 300,
		SixHundredSeconds = 600,
	}

	[Flags]
	public enum PlotFlags
	{
		None = 0,
		Pinned = 1,
		Frozen = 2,
        FullScreen = 4,
	}

	[Flags]
	public enum PlotTypes
	{
		NoPlot = 0,
		Time = 2,
		Trend = 4,
		Orbit = 8,
		Interestingness = 16,
		AirGap = 32,
		Spectrum = 64,
		OrbitTimeBase = 128,
		Bode = 256,
		ShaftCenterline = 512,
		Compensated = 1024,
		Polar = 2048,
		DataTable = 4096,
		Waterfall = 8192,
		Cascade = 16384,
		Filtered = 32768,
		Full = 65536,
		References = 131072,
		AlarmEvents = 262144, // bit 18
		SystemEvents = 524288,  // bit 19. Note this start the bits relevant to the new alarm recorder
		/// <summary>
		/// Timeline jumps to 2097152 (bit 21), and bit 20 (1048576) is used further down by
		/// RotorProfile; check every member for a clash before adding a new value.
		/// </summary>
		Timeline = 2097152,
		Magnified = 4194304,
		RecipCrankAngle = 8388608,
		Integrated = 16777216,
		RecipRodPosition = 33554432,
        Asynchronous = 67108864,
        RecipDisplacedVolume = 134217728,
        ReferenceDataTable = 268435456,
		CompressorMap    = 536870912,
		RotorProfile = 1048576,
		StatorProfile =  1073741824,
		// Bit 0 and bit 31 were free: the overlay flag and the bar graph take them.
		Overlay = 1,
		Bargraph = int.MinValue,
		/// <summary>
		/// The state-data flags take no bit: clearing them (BaseFactory) leaves the plot kinds alone.
		/// </summary>
		StickyStateData = NoPlot,
		FixedStateData = NoPlot,

		// Names the factories, screens and pages use for the kinds above take the value of the kind
		// they name (new values go above these).
		None = NoPlot,
		Timebase = Time,
		TimeDomain = Time,
		RawSignalLines = Time,
		RodPositionScalar = Time,
		Graph = Trend,
		LineGraph = Trend,
		TorsionalTrend = Trend,
		OrbitTimebase = OrbitTimeBase,
		Airgap = AirGap,
		Compensate = Compensated,
		IsCompensated = Compensated,
		Filter = Filtered,
		NXProcessedData = Filtered,
		Integrate = Integrated,
		Zoom = Magnified,
		ZoomTimeline = Magnified,
		ValueData = Timeline,
		ValueAndDurationInIntervals = Timeline,
		TimeInfoText = Timeline,
		Table = DataTable,
		SummaryPlot = DataTable,
		DataTableAsset = ReferenceDataTable,
		FullSpectrum = Full,
		FullTimeBase = Full,
		OrbitPhaseTrigger = Full,
		Frequency_Spectrum = Spectrum,
		CascadeSpectral = Cascade,
		CascadeContainer = Cascade,
		Frequency_Surface = Cascade,
		WaterfallSpectral = Waterfall,
		WaterfallContainer = Waterfall,
		Frequency_Waterfall = Waterfall,
		AsynchronousSpectral = Asynchronous,
		Vector = Polar,
		PolarGraph = Polar,
		CartesianPolarGraph = Bode,
		Gauge = Bargraph,
		XyPlot = CompressorMap,
		XYPlot = CompressorMap,
		XyGraph = CompressorMap,
		ReferenceSpectrums = References,
		EventFrame = AlarmEvents,
		EventFrameWithSpeed = SystemEvents,
		MotorDataComparison = Interestingness,
		Recip = RecipCrankAngle,
		CrankAngle = RecipCrankAngle,
		RBVA = RecipCrankAngle,
		Recip_Waveform = RecipCrankAngle,
		Recip_Integrity_Waveform = RecipDisplacedVolume,
		RecipThrowWaveform = RecipCrankAngle,
		DisplacedVolume = RecipDisplacedVolume,
		RecipThrowWaveformPv = RecipDisplacedVolume,
		Adiabatic = RecipDisplacedVolume,
		RodPosition = RecipRodPosition,
		RodPositionOrbit = RecipRodPosition,
		Rod_Reversal = RecipRodPosition,
		Piston = RecipRodPosition,
		// Kinds the pagination leaves out: a scatter plot is the XY plot; user and text-editor plots
		// are no plot kind of this build.
		ScatterPlot = XyPlot,
		User = NoPlot,
		TextEditor = NoPlot,
		// Kinds named for a combination take the combination.
		ForceAndGasLoadAndPressure = RecipCrankAngle | RecipDisplacedVolume,
		ForceAndGasLoadAndPressure_NoText = ForceAndGasLoadAndPressure | Overlay,
		ForceAndGasLoadAndPressure_XT = ForceAndGasLoadAndPressure | Time,
		Span = Timeline | Overlay,

		// Page containers, at the values the paginator's order map gives them.
		TrendContainer = 2,
		FeaturedContainer = 4,
		PerformanceContainer = 8,
		Popup = 16,
		BottomContainer = 32,
		GalleryContainer = 64,
		TopContainer = 128,
		StreamingContainer = 256,
		TimelineContainer = 512,
		InsightContainer = 2048,
		RankContainer = 4096,
		JournalContainer = 8192,
		ClipboardContainer = 16384,
		TOPView = 131072,
		TOPNotification = 262144,
		ListContainer = 524288,
		Labeled = 2097152,
		Imported = 4194304,
		PreferenceContainer = 8388608,
		LibraryContainer = 33554432,
		SchedulerContainer = 134217728,
		Administration = 268435456,
		Logger = 536870912,
		TopmostContainer = 0x40000000,
    }
}
