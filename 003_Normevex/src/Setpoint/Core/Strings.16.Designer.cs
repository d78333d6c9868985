namespace Setpoint.Core {
    public partial class Strings {
        public static string ToolTip_FilterEventListTitle {
            get {
                return ResourceManager.GetString("ToolTip_FilterEventListTitle", resourceCulture);
            }
        }
        public static string ToolTip_FourPlots {
            get {
                return ResourceManager.GetString("ToolTip_FourPlots", resourceCulture);
            }
        }
        public static string ToolTip_FourPlotsTitle {
            get {
                return ResourceManager.GetString("ToolTip_FourPlotsTitle", resourceCulture);
            }
        }
        public static string ToolTip_GoToTime {
            get {
                return ResourceManager.GetString("ToolTip_GoToTime", resourceCulture);
            }
        }
        public static string ToolTip_GoToTimeTitle {
            get {
                return ResourceManager.GetString("ToolTip_GoToTimeTitle", resourceCulture);
            }
        }
        public static string ToolTip_Historical {
            get {
                return ResourceManager.GetString("ToolTip_Historical", resourceCulture);
            }
        }
        public static string ToolTip_Integrate {
            get {
                return ResourceManager.GetString("ToolTip_Integrate", resourceCulture);
            }
        }
        public static string ToolTip_IntegrateTitle {
            get {
                return ResourceManager.GetString("ToolTip_IntegrateTitle", resourceCulture);
            }
        }
        public static string ToolTip_Live {
            get {
                return ResourceManager.GetString("ToolTip_Live", resourceCulture);
            }
        }
        public static string ToolTip_MaxDisplayedWaveforms {
            get {
                return ResourceManager.GetString("ToolTip_MaxDisplayedWaveforms", resourceCulture);
            }
        }
        public static string ToolTip_MaxDisplayedWaveformsTitle {
            get {
                return ResourceManager.GetString("ToolTip_MaxDisplayedWaveformsTitle", resourceCulture);
            }
        }
        public static string ToolTip_OnePlot {
            get {
                return ResourceManager.GetString("ToolTip_OnePlot", resourceCulture);
            }
        }
        public static string ToolTip_OnePlotTitle {
            get {
                return ResourceManager.GetString("ToolTip_OnePlotTitle", resourceCulture);
            }
        }
        public static string ToolTip_OverlayReferenceData {
            get {
                return ResourceManager.GetString("ToolTip_OverlayReferenceData", resourceCulture);
            }
        }
        public static string ToolTip_OverlayReferenceDataTitle {
            get {
                return ResourceManager.GetString("ToolTip_OverlayReferenceDataTitle", resourceCulture);
            }
        }
        public static string ToolTip_PinPlot {
            get {
                return ResourceManager.GetString("ToolTip_PinPlot", resourceCulture);
            }
        }
        public static string ToolTip_PinPlotTitle {
            get {
                return ResourceManager.GetString("ToolTip_PinPlotTitle", resourceCulture);
            }
        }
        public static string ToolTip_Playback {
            get {
                return ResourceManager.GetString("ToolTip_Playback", resourceCulture);
            }
        }
        public static string ToolTip_PlaybackData {
            get {
                return ResourceManager.GetString("ToolTip_PlaybackData", resourceCulture);
            }
        }
        public static string ToolTip_PlaybackDataTitle {
            get {
                return ResourceManager.GetString("ToolTip_PlaybackDataTitle", resourceCulture);
            }
        }
        public static string ToolTip_Reset_ComparePlots_ {
            get {
                return ResourceManager.GetString("ToolTip_Reset(ComparePlots)", resourceCulture);
            }
        }
        public static string ToolTip_Reset_ComparePlots_Title {
            get {
                return ResourceManager.GetString("ToolTip_Reset(ComparePlots)Title", resourceCulture);
            }
        }
        public static string ToolTip_Selecta3DView {
            get {
                return ResourceManager.GetString("ToolTip_Selecta3DView", resourceCulture);
            }
        }
        public static string ToolTip_Selecta3DViewTitle {
            get {
                return ResourceManager.GetString("ToolTip_Selecta3DViewTitle", resourceCulture);
            }
        }
        public static string ToolTip_SelectBookmark {
            get {
                return ResourceManager.GetString("ToolTip_SelectBookmark", resourceCulture);
            }
        }
        public static string ToolTip_SelectBookmarkTitle {
            get {
                return ResourceManager.GetString("ToolTip_SelectBookmarkTitle", resourceCulture);
            }
        }
        public static string ToolTip_SelectFilter {
            get {
                return ResourceManager.GetString("ToolTip_SelectFilter", resourceCulture);
            }
        }
        public static string ToolTip_SelectFilterTitle {
            get {
                return ResourceManager.GetString("ToolTip_SelectFilterTitle", resourceCulture);
            }
        }
        public static string ToolTip_SelectNumberofCycles {
            get {
                return ResourceManager.GetString("ToolTip_SelectNumberofCycles", resourceCulture);
            }
        }
        public static string ToolTip_SelectNumberofCyclesTitle {
            get {
                return ResourceManager.GetString("ToolTip_SelectNumberofCyclesTitle", resourceCulture);
            }
        }
        public static string ToolTip_SelectPage {
            get {
                return ResourceManager.GetString("ToolTip_SelectPage", resourceCulture);
            }
        }
        public static string ToolTip_SelectPageTitle {
            get {
                return ResourceManager.GetString("ToolTip_SelectPageTitle", resourceCulture);
            }
        }
        public static string ToolTip_SelectPointOrder {
            get {
                return ResourceManager.GetString("ToolTip_SelectPointOrder", resourceCulture);
            }
        }
        public static string ToolTip_SelectPointOrderTitle {
            get {
                return ResourceManager.GetString("ToolTip_SelectPointOrderTitle", resourceCulture);
            }
        }
        public static string ToolTip_SelectRevolutionstoDisplay {
            get {
                return ResourceManager.GetString("ToolTip_SelectRevolutionstoDisplay", resourceCulture);
            }
        }
        public static string ToolTip_SelectRevolutionstoDisplayTitle {
            get {
                return ResourceManager.GetString("ToolTip_SelectRevolutionstoDisplayTitle", resourceCulture);
            }
        }
        public static string ToolTip_SelectSecondstoDisplay {
            get {
                return ResourceManager.GetString("ToolTip_SelectSecondstoDisplay", resourceCulture);
            }
        }
        public static string ToolTip_SelectSecondstoDisplayTitle {
            get {
                return ResourceManager.GetString("ToolTip_SelectSecondstoDisplayTitle", resourceCulture);
            }
        }
        public static string ToolTip_SelectSpectrumLines {
            get {
                return ResourceManager.GetString("ToolTip_SelectSpectrumLines", resourceCulture);
            }
        }
        public static string ToolTip_SelectSpectrumLinesTitle {
            get {
                return ResourceManager.GetString("ToolTip_SelectSpectrumLinesTitle", resourceCulture);
            }
        }
        public static string ToolTip_SelectStateFilter {
            get {
                return ResourceManager.GetString("ToolTip_SelectStateFilter", resourceCulture);
            }
        }
        public static string ToolTip_SelectStateFilterTitle {
            get {
                return ResourceManager.GetString("ToolTip_SelectStateFilterTitle", resourceCulture);
            }
        }
        public static string ToolTip_Show1XAmplitude {
            get {
                return ResourceManager.GetString("ToolTip_Show1XAmplitude", resourceCulture);
            }
        }
        public static string ToolTip_Show1XAmplitudeTitle {
            get {
                return ResourceManager.GetString("ToolTip_Show1XAmplitudeTitle", resourceCulture);
            }
        }
        public static string ToolTip_Show1XPhase {
            get {
                return ResourceManager.GetString("ToolTip_Show1XPhase", resourceCulture);
            }
        }
        public static string ToolTip_Show1XPhaseTitle {
            get {
                return ResourceManager.GetString("ToolTip_Show1XPhaseTitle", resourceCulture);
            }
        }
        public static string ToolTip_Show1XVector {
            get {
                return ResourceManager.GetString("ToolTip_Show1XVector", resourceCulture);
            }
        }
        public static string ToolTip_Show1XVectorTitle {
            get {
                return ResourceManager.GetString("ToolTip_Show1XVectorTitle", resourceCulture);
            }
        }
        public static string ToolTip_Show2X {
            get {
                return ResourceManager.GetString("ToolTip_Show2X", resourceCulture);
            }
        }
        public static string ToolTip_Show2XAmplitude {
            get {
                return ResourceManager.GetString("ToolTip_Show2XAmplitude", resourceCulture);
            }
        }
        public static string ToolTip_Show2XAmplitudeTitle {
            get {
                return ResourceManager.GetString("ToolTip_Show2XAmplitudeTitle", resourceCulture);
            }
        }
        public static string ToolTip_Show2XPhase {
            get {
                return ResourceManager.GetString("ToolTip_Show2XPhase", resourceCulture);
            }
        }
        public static string ToolTip_Show2XPhaseTitle {
            get {
                return ResourceManager.GetString("ToolTip_Show2XPhaseTitle", resourceCulture);
            }
        }
        public static string ToolTip_Show2XTitle {
            get {
                return ResourceManager.GetString("ToolTip_Show2XTitle", resourceCulture);
            }
        }
        public static string ToolTip_Show3DPlotWalls {
            get {
                return ResourceManager.GetString("ToolTip_Show3DPlotWalls", resourceCulture);
            }
        }
        public static string ToolTip_Show3DPlotWallsTitle {
            get {
                return ResourceManager.GetString("ToolTip_Show3DPlotWallsTitle", resourceCulture);
            }
        }
        public static string ToolTip_ShowAdiabaticCurve {
            get {
                return ResourceManager.GetString("ToolTip_ShowAdiabaticCurve", resourceCulture);
            }
        }
        public static string ToolTip_ShowAdiabaticCurveTile {
            get {
                return ResourceManager.GetString("ToolTip_ShowAdiabaticCurveTile", resourceCulture);
            }
        }
        public static string ToolTip_ShowAirGapplot {
            get {
                return ResourceManager.GetString("ToolTip_ShowAirGapplot", resourceCulture);
            }
        }
        public static string ToolTip_ShowAirGapplotTitle {
            get {
                return ResourceManager.GetString("ToolTip_ShowAirGapplotTitle", resourceCulture);
            }
        }
        public static string ToolTip_ShowAllMeasurements {
            get {
                return ResourceManager.GetString("ToolTip_ShowAllMeasurements", resourceCulture);
            }
        }
        public static string ToolTip_ShowAllMeasurementsTitle {
            get {
                return ResourceManager.GetString("ToolTip_ShowAllMeasurementsTitle", resourceCulture);
            }
        }
        public static string ToolTip_ShowAssetPath {
            get {
                return ResourceManager.GetString("ToolTip_ShowAssetPath", resourceCulture);
            }
        }
        public static string ToolTip_ShowAssetPathTitle {
            get {
                return ResourceManager.GetString("ToolTip_ShowAssetPathTitle", resourceCulture);
            }
        }
        public static string ToolTip_ShowAsynchSynchorBoth {
            get {
                return ResourceManager.GetString("ToolTip_ShowAsynchSynchorBoth", resourceCulture);
            }
        }
        public static string ToolTip_ShowAsynchSynchorBothTitle {
            get {
                return ResourceManager.GetString("ToolTip_ShowAsynchSynchorBothTitle", resourceCulture);
            }
        }
        public static string ToolTip_ShowBandpass {
            get {
                return ResourceManager.GetString("ToolTip_ShowBandpass", resourceCulture);
            }
        }
        public static string ToolTip_ShowBandpassTitle {
            get {
                return ResourceManager.GetString("ToolTip_ShowBandpassTitle", resourceCulture);
            }
        }
        public static string ToolTip_ShowBodeDirect {
            get {
                return ResourceManager.GetString("ToolTip_ShowBodeDirect", resourceCulture);
            }
        }
        public static string ToolTip_ShowBodeDirectTitle {
            get {
                return ResourceManager.GetString("ToolTip_ShowBodeDirectTitle", resourceCulture);
            }
        }
        public static string ToolTip_ShowCompressorMapplot {
            get {
                return ResourceManager.GetString("ToolTip_ShowCompressorMapplot", resourceCulture);
            }
        }
        public static string ToolTip_ShowCompressorMapplotTitle {
            get {
                return ResourceManager.GetString("ToolTip_ShowCompressorMapplotTitle", resourceCulture);
            }
        }
        public static string ToolTip_ShowDataAnnotations {
            get {
                return ResourceManager.GetString("ToolTip_ShowDataAnnotations", resourceCulture);
            }
        }
        public static string ToolTip_ShowDataAnnotationsTitle {
            get {
                return ResourceManager.GetString("ToolTip_ShowDataAnnotationsTitle", resourceCulture);
            }
        }
        public static string ToolTip_ShowDirect {
            get {
                return ResourceManager.GetString("ToolTip_ShowDirect", resourceCulture);
            }
        }
        public static string ToolTip_ShowDirectTitle {
            get {
                return ResourceManager.GetString("ToolTip_ShowDirectTitle", resourceCulture);
            }
        }
        public static string ToolTip_ShowFullSpectrum {
            get {
                return ResourceManager.GetString("ToolTip_ShowFullSpectrum", resourceCulture);
            }
        }
        public static string ToolTip_ShowFullSpectrumTitle {
            get {
                return ResourceManager.GetString("ToolTip_ShowFullSpectrumTitle", resourceCulture);
            }
        }
        public static string ToolTip_ShowGap_Bias {
            get {
                return ResourceManager.GetString("ToolTip_ShowGap/Bias", resourceCulture);
            }
        }
        public static string ToolTip_ShowGap_BiasTitle {
            get {
                return ResourceManager.GetString("ToolTip_ShowGap/BiasTitle", resourceCulture);
            }
        }
        public static string ToolTip_ShowHelp {
            get {
                return ResourceManager.GetString("ToolTip_ShowHelp", resourceCulture);
            }
        }
        public static string ToolTip_ShowHelpTitle {
            get {
                return ResourceManager.GetString("ToolTip_ShowHelpTitle", resourceCulture);
            }
        }
        public static string ToolTip_ShowHistoricalData {
            get {
                return ResourceManager.GetString("ToolTip_ShowHistoricalData", resourceCulture);
            }
        }
        public static string ToolTip_ShowHistoricalDataTitle {
            get {
                return ResourceManager.GetString("ToolTip_ShowHistoricalDataTitle", resourceCulture);
            }
        }
        public static string ToolTip_ShowHydroMeasurements {
            get {
                return ResourceManager.GetString("ToolTip_ShowHydroMeasurements", resourceCulture);
            }
        }
        public static string ToolTip_ShowHydroMeasurementsTitle {
            get {
                return ResourceManager.GetString("ToolTip_ShowHydroMeasurementsTitle", resourceCulture);
            }
        }
        public static string ToolTip_ShowLiveData {
            get {
                return ResourceManager.GetString("ToolTip_ShowLiveData", resourceCulture);
            }
        }
        public static string ToolTip_ShowLiveDataTitle {
            get {
                return ResourceManager.GetString("ToolTip_ShowLiveDataTitle", resourceCulture);
            }
        }
        public static string ToolTip_ShowNotes {
            get {
                return ResourceManager.GetString("ToolTip_ShowNotes", resourceCulture);
            }
        }
        public static string ToolTip_ShowNotesTitle {
            get {
                return ResourceManager.GetString("ToolTip_ShowNotesTitle", resourceCulture);
            }
        }
        public static string ToolTip_ShownX {
            get {
                return ResourceManager.GetString("ToolTip_ShownX", resourceCulture);
            }
        }
        public static string ToolTip_ShownXAmplitude {
            get {
                return ResourceManager.GetString("ToolTip_ShownXAmplitude", resourceCulture);
            }
        }
        public static string ToolTip_ShownXAmplitudeTitle {
            get {
                return ResourceManager.GetString("ToolTip_ShownXAmplitudeTitle", resourceCulture);
            }
        }
        public static string ToolTip_ShownXPhase {
            get {
                return ResourceManager.GetString("ToolTip_ShownXPhase", resourceCulture);
            }
        }
        public static string ToolTip_ShownXPhaseTitle {
            get {
                return ResourceManager.GetString("ToolTip_ShownXPhaseTitle", resourceCulture);
            }
        }
        public static string ToolTip_ShownXTitle {
            get {
                return ResourceManager.GetString("ToolTip_ShownXTitle", resourceCulture);
            }
        }
        public static string ToolTip_ShowOrders_nX_ {
            get {
                return ResourceManager.GetString("ToolTip_ShowOrders(nX)", resourceCulture);
            }
        }
        public static string ToolTip_ShowOrders_nX_Title {
            get {
                return ResourceManager.GetString("ToolTip_ShowOrders(nX)Title", resourceCulture);
            }
        }
        public static string ToolTip_ShowOther {
            get {
                return ResourceManager.GetString("ToolTip_ShowOther", resourceCulture);
            }
        }
        public static string ToolTip_ShowOthers {
            get {
                return ResourceManager.GetString("ToolTip_ShowOthers", resourceCulture);
            }
        }
        public static string ToolTip_ShowOthersTitle {
            get {
                return ResourceManager.GetString("ToolTip_ShowOthersTitle", resourceCulture);
            }
        }
        public static string ToolTip_ShowOtherTitle {
            get {
                return ResourceManager.GetString("ToolTip_ShowOtherTitle", resourceCulture);
            }
        }
        public static string ToolTip_ShowPointList {
            get {
                return ResourceManager.GetString("ToolTip_ShowPointList", resourceCulture);
            }
        }
        public static string ToolTip_ShowPointListTitle {
            get {
                return ResourceManager.GetString("ToolTip_ShowPointListTitle", resourceCulture);
            }
        }
        public static string ToolTip_ShowPolarTime {
            get {
                return ResourceManager.GetString("ToolTip_ShowPolarTime", resourceCulture);
            }
        }
        public static string ToolTip_ShowPolarTimeTitle {
            get {
                return ResourceManager.GetString("ToolTip_ShowPolarTimeTitle", resourceCulture);
            }
        }
        public static string ToolTip_ShowPosition {
            get {
                return ResourceManager.GetString("ToolTip_ShowPosition", resourceCulture);
            }
        }
        public static string ToolTip_ShowPositionTitle {
            get {
                return ResourceManager.GetString("ToolTip_ShowPositionTitle", resourceCulture);
            }
        }
        public static string ToolTip_ShowPressure {
            get {
                return ResourceManager.GetString("ToolTip_ShowPressure", resourceCulture);
            }
        }
        public static string ToolTip_ShowPressureTitle {
            get {
                return ResourceManager.GetString("ToolTip_ShowPressureTitle", resourceCulture);
            }
        }
        public static string ToolTip_ShowQuickView {
            get {
                return ResourceManager.GetString("ToolTip_ShowQuickView", resourceCulture);
            }
        }
        public static string ToolTip_ShowQuickViewTitle {
            get {
                return ResourceManager.GetString("ToolTip_ShowQuickViewTitle", resourceCulture);
            }
        }
        public static string ToolTip_ShowRodPosition {
            get {
                return ResourceManager.GetString("ToolTip_ShowRodPosition", resourceCulture);
            }
        }
        public static string ToolTip_ShowRodPositionTitle {
            get {
                return ResourceManager.GetString("ToolTip_ShowRodPositionTitle", resourceCulture);
            }
        }
        public static string ToolTip_ShowRotorProfilePlot {
            get {
                return ResourceManager.GetString("ToolTip_ShowRotorProfilePlot", resourceCulture);
            }
        }
        public static string ToolTip_ShowRotorProfilePlotTitle {
            get {
                return ResourceManager.GetString("ToolTip_ShowRotorProfilePlotTitle", resourceCulture);
            }
        }
        public static string ToolTip_ShowShaftCenterlineTime {
            get {
                return ResourceManager.GetString("ToolTip_ShowShaftCenterlineTime", resourceCulture);
            }
        }
        public static string ToolTip_ShowShaftCenterlineTimeTitle {
            get {
                return ResourceManager.GetString("ToolTip_ShowShaftCenterlineTimeTitle", resourceCulture);
            }
        }
        public static string ToolTip_ShowStates {
            get {
                return ResourceManager.GetString("ToolTip_ShowStates", resourceCulture);
            }
        }
        public static string ToolTip_ShowStatesTitle {
            get {
                return ResourceManager.GetString("ToolTip_ShowStatesTitle", resourceCulture);
            }
        }
        public static string ToolTip_ShowStatorProfilePlot {
            get {
                return ResourceManager.GetString("ToolTip_ShowStatorProfilePlot", resourceCulture);
            }
        }
        public static string ToolTip_ShowStatorProfilePlotTitle {
            get {
                return ResourceManager.GetString("ToolTip_ShowStatorProfilePlotTitle", resourceCulture);
            }
        }
        public static string ToolTip_ShowTemperature {
            get {
                return ResourceManager.GetString("ToolTip_ShowTemperature", resourceCulture);
            }
        }
        public static string ToolTip_ShowTemperatureTitle {
            get {
                return ResourceManager.GetString("ToolTip_ShowTemperatureTitle", resourceCulture);
            }
        }
        public static string ToolTip_ShowtheBodeplot {
            get {
                return ResourceManager.GetString("ToolTip_ShowtheBodeplot", resourceCulture);
            }
        }
        public static string ToolTip_ShowtheBodeplotTitle {
            get {
                return ResourceManager.GetString("ToolTip_ShowtheBodeplotTitle", resourceCulture);
            }
        }
        public static string ToolTip_ShowtheCascadeplot {
            get {
                return ResourceManager.GetString("ToolTip_ShowtheCascadeplot", resourceCulture);
            }
        }
        public static string ToolTip_ShowtheCascadeplotTitle {
            get {
                return ResourceManager.GetString("ToolTip_ShowtheCascadeplotTitle", resourceCulture);
            }
        }
        public static string ToolTip_ShowtheCrankAngle {
            get {
                return ResourceManager.GetString("ToolTip_ShowtheCrankAngle", resourceCulture);
            }
        }
        public static string ToolTip_ShowtheCrankAngleTitle {
            get {
                return ResourceManager.GetString("ToolTip_ShowtheCrankAngleTitle", resourceCulture);
            }
        }
        public static string ToolTip_ShowtheDataTable {
            get {
                return ResourceManager.GetString("ToolTip_ShowtheDataTable", resourceCulture);
            }
        }
        public static string ToolTip_ShowtheDataTableTitle {
            get {
                return ResourceManager.GetString("ToolTip_ShowtheDataTableTitle", resourceCulture);
            }
        }
        public static string ToolTip_ShowtheDisplacedVolume {
            get {
                return ResourceManager.GetString("ToolTip_ShowtheDisplacedVolume", resourceCulture);
            }
        }
        public static string ToolTip_ShowtheDisplacedVolumeTitle {
            get {
                return ResourceManager.GetString("ToolTip_ShowtheDisplacedVolumeTitle", resourceCulture);
            }
        }
        public static string ToolTip_ShowtheLargeTrend {
            get {
                return ResourceManager.GetString("ToolTip_ShowtheLargeTrend", resourceCulture);
            }
        }
        public static string ToolTip_ShowtheLargeTrendTitle {
            get {
                return ResourceManager.GetString("ToolTip_ShowtheLargeTrendTitle", resourceCulture);
            }
        }
        public static string ToolTip_ShowtheOrbitplot {
            get {
                return ResourceManager.GetString("ToolTip_ShowtheOrbitplot", resourceCulture);
            }
        }
        public static string ToolTip_ShowtheOrbitplotTitle {
            get {
                return ResourceManager.GetString("ToolTip_ShowtheOrbitplotTitle", resourceCulture);
            }
        }
        public static string ToolTip_ShowthePolarplot {
            get {
                return ResourceManager.GetString("ToolTip_ShowthePolarplot", resourceCulture);
            }
        }
        public static string ToolTip_ShowthePolarplotTitle {
            get {
                return ResourceManager.GetString("ToolTip_ShowthePolarplotTitle", resourceCulture);
            }
        }
        public static string ToolTip_ShowtheShaftCenterline {
            get {
                return ResourceManager.GetString("ToolTip_ShowtheShaftCenterline", resourceCulture);
            }
        }
        public static string ToolTip_ShowtheShaftCenterlineTitle {
            get {
                return ResourceManager.GetString("ToolTip_ShowtheShaftCenterlineTitle", resourceCulture);
            }
        }
        public static string ToolTip_ShowtheSpectrumplot {
            get {
                return ResourceManager.GetString("ToolTip_ShowtheSpectrumplot", resourceCulture);
            }
        }
        public static string ToolTip_ShowtheSpectrumplotTitle {
            get {
                return ResourceManager.GetString("ToolTip_ShowtheSpectrumplotTitle", resourceCulture);
            }
        }
        public static string ToolTip_ShowtheTimeline {
            get {
                return ResourceManager.GetString("ToolTip_ShowtheTimeline", resourceCulture);
            }
        }
        public static string ToolTip_ShowtheTimelineTitle {
            get {
                return ResourceManager.GetString("ToolTip_ShowtheTimelineTitle", resourceCulture);
            }
        }
        public static string ToolTip_ShowtheWaterfallplot {
            get {
                return ResourceManager.GetString("ToolTip_ShowtheWaterfallplot", resourceCulture);
            }
        }
        public static string ToolTip_ShowtheWaterfallplotTitle {
            get {
                return ResourceManager.GetString("ToolTip_ShowtheWaterfallplotTitle", resourceCulture);
            }
        }
        public static string ToolTip_ShowtheZoomTrend {
            get {
                return ResourceManager.GetString("ToolTip_ShowtheZoomTrend", resourceCulture);
            }
        }
        public static string ToolTip_ShowtheZoomTrendTitle {
            get {
                return ResourceManager.GetString("ToolTip_ShowtheZoomTrendTitle", resourceCulture);
            }
        }
        public static string ToolTip_ShowTimebaseWaveform {
            get {
                return ResourceManager.GetString("ToolTip_ShowTimebaseWaveform", resourceCulture);
            }
        }
        public static string ToolTip_ShowTimebaseWaveformTitle {
            get {
                return ResourceManager.GetString("ToolTip_ShowTimebaseWaveformTitle", resourceCulture);
            }
        }
        public static string ToolTip_ShowTimeRange {
            get {
                return ResourceManager.GetString("ToolTip_ShowTimeRange", resourceCulture);
            }
        }
        public static string ToolTip_ShowTimeRangeTitle {
            get {
                return ResourceManager.GetString("ToolTip_ShowTimeRangeTitle", resourceCulture);
            }
        }
        public static string ToolTip_ShowTitle {
            get {
                return ResourceManager.GetString("ToolTip_ShowTitle", resourceCulture);
            }
        }
        public static string ToolTip_ShowTitleTitle {
            get {
                return ResourceManager.GetString("ToolTip_ShowTitleTitle", resourceCulture);
            }
        }
        public static string ToolTip_ShowWaveformLocationTickMarks {
            get {
                return ResourceManager.GetString("ToolTip_ShowWaveformLocationTickMarks", resourceCulture);
            }
        }
        public static string ToolTip_ShowWaveformLocationTickMarksTitle {
            get {
                return ResourceManager.GetString("ToolTip_ShowWaveformLocationTickMarksTitle", resourceCulture);
            }
        }
        public static string ToolTip_SpectrumWindowType {
            get {
                return ResourceManager.GetString("ToolTip_SpectrumWindowType", resourceCulture);
            }
        }
        public static string ToolTip_SpectrumWindowTypeTitle {
            get {
                return ResourceManager.GetString("ToolTip_SpectrumWindowTypeTitle", resourceCulture);
            }
        }
        public static string ToolTip_StartHere {
            get {
                return ResourceManager.GetString("ToolTip_StartHere", resourceCulture);
            }
        }
        public static string ToolTip_StartHereTitle {
            get {
                return ResourceManager.GetString("ToolTip_StartHereTitle", resourceCulture);
            }
        }
        public static string ToolTip_TellMeMore {
            get {
                return ResourceManager.GetString("ToolTip_TellMeMore", resourceCulture);
            }
        }
        public static string ToolTip_TwoPlots {
            get {
                return ResourceManager.GetString("ToolTip_TwoPlots", resourceCulture);
            }
        }
        public static string ToolTip_TwoPlotsTitle {
            get {
                return ResourceManager.GetString("ToolTip_TwoPlotsTitle", resourceCulture);
            }
        }
        public static string ToolTip_TwoPlotsVertical {
            get {
                return ResourceManager.GetString("ToolTip_TwoPlotsVertical", resourceCulture);
            }
        }
        public static string ToolTip_TwoPlotsVerticalTitle {
            get {
                return ResourceManager.GetString("ToolTip_TwoPlotsVerticalTitle", resourceCulture);
            }
        }
        public static string ToolTip_ViewReferenceData {
            get {
                return ResourceManager.GetString("ToolTip_ViewReferenceData", resourceCulture);
            }
        }
        public static string ToolTip_ViewReferenceDataTitle {
            get {
                return ResourceManager.GetString("ToolTip_ViewReferenceDataTitle", resourceCulture);
            }
        }
        public static string ToolTip_ZoomIn {
            get {
                return ResourceManager.GetString("ToolTip_ZoomIn", resourceCulture);
            }
        }
        public static string ToolTip_ZoomInTitle {
            get {
                return ResourceManager.GetString("ToolTip_ZoomInTitle", resourceCulture);
            }
        }
        public static string ToolTip_ZoomOut {
            get {
                return ResourceManager.GetString("ToolTip_ZoomOut", resourceCulture);
            }
        }
        public static string ToolTip_ZoomOutTitle {
            get {
                return ResourceManager.GetString("ToolTip_ZoomOutTitle", resourceCulture);
            }
        }
        public static string TooManyStatesInRange {
            get {
                return ResourceManager.GetString("TooManyStatesInRange", resourceCulture);
            }
        }
        public static string TooManyWaveformsInRange {
            get {
                return ResourceManager.GetString("TooManyWaveformsInRange", resourceCulture);
            }
        }
        public static string Top {
            get {
                return ResourceManager.GetString("Top", resourceCulture);
            }
        }
        public static string TotalDaysRemainingHD {
            get {
                return ResourceManager.GetString("TotalDaysRemainingHD", resourceCulture);
            }
        }
        public static string TotalDaysRemainingSD {
            get {
                return ResourceManager.GetString("TotalDaysRemainingSD", resourceCulture);
            }
        }
        public static string TransducerOrientationFormat {
            get {
                return ResourceManager.GetString("TransducerOrientationFormat", resourceCulture);
            }
        }
        public static string TransducerOrientationTopDeadCenter {
            get {
                return ResourceManager.GetString("TransducerOrientationTopDeadCenter", resourceCulture);
            }
        }
        public static string Transient {
            get {
                return ResourceManager.GetString("Transient", resourceCulture);
            }
        }
        public static string TransientPlots {
            get {
                return ResourceManager.GetString("TransientPlots", resourceCulture);
            }
        }
        public static string Trend {
            get {
                return ResourceManager.GetString("Trend", resourceCulture);
            }
        }
        public static string TrendDisplay {
            get {
                return ResourceManager.GetString("TrendDisplay", resourceCulture);
            }
        }
        public static string TrendFilterAddSpeed {
            get {
                return ResourceManager.GetString("TrendFilterAddSpeed", resourceCulture);
            }
        }
        public static string TrendFractionNX {
            get {
                return ResourceManager.GetString("TrendFractionNX", resourceCulture);
            }
        }
        public static string TrendPlots {
            get {
                return ResourceManager.GetString("TrendPlots", resourceCulture);
            }
        }
        public static string TrialEndsInNDays {
            get {
                return ResourceManager.GetString("TrialEndsInNDays", resourceCulture);
            }
        }
        public static string TripMultiplyControl {
            get {
                return ResourceManager.GetString("TripMultiplyControl", resourceCulture);
            }
        }
        public static string TripMultiplyControl_Description {
            get {
                return ResourceManager.GetString("TripMultiplyControl_Description", resourceCulture);
            }
        }
        public static string Troubleshooting {
            get {
                return ResourceManager.GetString("Troubleshooting", resourceCulture);
            }
        }
    }
}
