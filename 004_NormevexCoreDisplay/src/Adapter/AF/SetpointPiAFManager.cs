/*
 * Sets up a rack for PI and AF from its configuration records and then registers a PI data writer
 * for it. Configure holds AFLock throughout. It checks initialization, finds the rack's
 * SystemRecord and connects to the named PI server. It can add hydro generator channels, then
 * resolves PI points through ConfigurePi, builds AF structure unless WritePiDataOnly is set, and
 * finally calls AddPiDataWriter. ConfigurePi runs its helpers in a fixed order: expected tag
 * names, a search of existing points, adoption or collection of missing points, creation, and then
 * mapping of the created points. Writers are kept per rack id in piDataWriterMap, and
 * HydroGeneratorUnits is reset on each connected Configure.
 */
using Normevex.CoreDisplay.Services;
using Normevex.Core.Domain;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Domain.Service;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Extensions;
using Normevex.CoreDisplay.Interfaces;
using OSIsoft.AF;
using OSIsoft.AF.Asset;
using OSIsoft.AF.Data;
using OSIsoft.AF.PI;
using OSIsoft.AF.Search;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using AFMeasurement = OSIsoft.AF.Asset.AFElement;
using Record = Normevex.Core.Model.Record;
using Channel = Normevex.Core.Domain.Channel;

namespace Normevex.CoreDisplay.Adapter.AF
{
  public partial class SetpointPiAFManager : IAFManager, IAFManagerEvents
  {
    public const string RackErrorStatusSetpointTemplateMismatch =
      "RackErrorStatus_SetpointTemplateMismatch";

    /// <summary>
    /// Not read by this class itself; it is handed unchanged to every PiDataWriter created in
    /// AddPiDataWriter.
    /// </summary>
    private readonly DataQueue afDataQueue;
    private readonly IStore setpointTemplateStore;
    private readonly IStore metadataStore;
    private readonly PiTagManager piTagManager;
    private readonly ITagResolver resolver;
    private readonly System.Guid instrumentRootGuid =
      new System.Guid("fb0070f4-bd1f-dbcd-4446-f9db2c2a6e32");

    public const string StateTable = "AllStates";
    private const string DatabaseLibraryObjectOldPrefix = "Normevex.";
    private const string DatabaseLibraryObjectNewPrefix = "Setpoint.";

    /// <summary>
    /// Each tuple holds the two names taken from a property-name array, the default value and its
    /// value type: the template version as an Int and the culture "EN" as a String.
    /// </summary>
    private readonly IList<Tuple<string, string, object,
      AfExtendedPropertyType>> databaseExtendedProperties =
      new List<Tuple<string, string, object, AfExtendedPropertyType>>
      {
        Tuple.Create(DatabaseVersionPropertyNames[0],
          DatabaseVersionPropertyNames[1],
          (object) TemplateVersion.CurrentVersion, AfExtendedPropertyType.Int),
        Tuple.Create(DatabaseCulturePropertyNames[0],
          DatabaseCulturePropertyNames[1], (object) "EN",
          AfExtendedPropertyType.String)
      };

    private bool hasVerifiedDatabaseExtendedProperties;
    private bool hasVerifiedDatabaseLibrary;
    private bool hasVerifiedUOMDatabase;

    private readonly AFDatabaseManager databaseManager =
      new AFDatabaseManager();

    private readonly AFUOMBuilder uomBuilder = new AFUOMBuilder();

    private bool isInError;
    private readonly IJobService jobService;
    private readonly IList<Tuple<bool, string, System.DateTime>> jobQueue =
      new List<Tuple<bool, string, System.DateTime>>();

    private bool isJobAware;
    private string jobRootName;
    private readonly List<string> channelPaths;

    /// <summary>
    /// Holds one writer per rack id, so configuring the same rack again replaces its writer rather
    /// than adding a second one.
    /// </summary>
    private readonly IDictionary<System.Guid, PiDataWriter> piDataWriterMap =
      new Dictionary<System.Guid, PiDataWriter>();
    private readonly PropertyMap myPropertyMap;
    private int codePage;
    /// <summary>
    /// Replaced with an empty dictionary on every Configure call that reaches a connected PI
    /// server, so entries never carry over between configurations.
    /// </summary>
    protected IDictionary<System.Guid, Measurement> HydroGeneratorUnits =
      new Dictionary<System.Guid, Measurement>();

    public event Action<System.Guid> NewAFDatabaseEvent;
    public event Action ResetEvent;
    public bool IsBackFillSupported { get; set; }
    public bool WritePiDataOnly { get; set; }

    public System.Net.NetworkCredential Credential { get; set; }

    public AFDatabase TestDatabase { get; private set; }

    /// <summary>
    /// SetCulture must run before PropertyMap is built, because the map is created from
    /// GetCulture(). The same codePage value goes to the PiTagManager and, through ConfigurePi, to
    /// the tag exporter.
    /// </summary>
    public SetpointPiAFManager(CultureInfo culture, int codePage,
      IStore templateStore, IStore metadataStore, ITagResolver tagResolver,
      IJobService jobService, DataQueue afOnlyDataQueue)
    {
      this.setpointTemplateStore = templateStore;
      this.metadataStore = metadataStore;
      this.resolver = tagResolver;
      this.jobService = jobService;
      // A null culture falls back to the current culture's two-letter language name, for example
      // "en" for en-US.
      var name = culture != null
        ? culture.TwoLetterISOLanguageName
        : CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
      SetCulture(name);
      myPropertyMap = new PropertyMap(GetCulture());
      this.codePage = codePage;
      this.piTagManager = new PiTagManager(codePage);
      this.afDataQueue = afOnlyDataQueue;
      this.channelPaths = new List<string>();
    }

    /// <summary>
    /// Returns the rack asset id and the effective rack name. It returns (Guid&lt;IAsset&gt;.Empty,
    /// string.Empty) when there are no records, when IsInitialized fails or when the PI connection
    /// cannot be made. It throws when no rack SystemRecord exists or the PI server name is unknown.
    /// </summary>
    public Tuple<Guid<IAsset>, string> Configure(string serverName,
      string databaseName, RackCollectionConfiguration deviceConfig,
      IList<Record> configRecordsIn, string piServerName, string rootPath,
      string instrumentRootPath, string rackVersion, string rackAlias, bool isSpectralBandEnabled = false)
    {
      var result = Tuple.Create(Guid<IAsset>.Empty, string.Empty);

      if (!configRecordsIn.Any())
      {
        return result;
      }

      // The same AFLock is passed to every PiDataWriter, so configuration and writing never run AF
      // work at the same time.
      lock (AFLock)
      {
        var path = System.AppDomain.CurrentDomain.BaseDirectory;

        if (!this.IsInitialized(serverName, databaseName, path, deviceConfig))
        {
          return result;
        }

        // First throws if there is no rack SystemRecord (the one with a rack name). The records
        // cannot be empty, because of the early return at the top.
        var rackRecord =
          (SystemRecord) configRecordsIn.First(
            item => item is SystemRecord &&
                    ((SystemRecord) item).RackName.IsNotNullOrEmpty());
        Guid<IAsset> rackId = rackRecord.AssetId();
        // The server list is refreshed before the lookup, so a server registered after startup can
        // still be found by name.
        var piServers = new PIServers();
        piServers.Refresh();
        var piServer = piServers[piServerName];

        if (piServer == null)
        {
          throw new NullReferenceException("Pi Server (" + piServerName +
                                           ") cannot be found");
        }

        IDictionary<System.Guid, IList<AFAttribute>> attributeMap =
          new Dictionary<System.Guid, IList<AFAttribute>>();

        // Connection exceptions are swallowed on purpose here. Success is judged only by
        // ConnectionInfo.IsConnected below, which logs an error and leaves the empty result.
        try
        {
          if (this.Credential != null)
          {
            piServer.Connect(this.Credential);
          }
          else
          {
            piServer.Connect(false);
          }
        }
        catch
        {
        }

        if (piServer.ConnectionInfo.IsConnected)
        {
          var rackName = rackRecord.RackName;

          // A non-empty alias replaces the record's rack name everywhere below: in PI tag names,
          // in the AF structure and in the returned tuple.
          if (rackAlias.IsNotNullOrEmpty())
          {
            rackName = rackAlias;
          }

          IDictionary<System.Guid, AFMeasurement> afMeasurementMap =
            new Dictionary<System.Guid, AFMeasurement>();
          this.HydroGeneratorUnits =
            new Dictionary<System.Guid, Measurement>();
          // Records are copied into a new list, so the hydro generator channels and measurements
          // added below never change the caller's configRecordsIn.
          var recordsForPiPointCreation = new List<Record>();
          recordsForPiPointCreation.Append(configRecordsIn);

          var rowCheck = isSpectralBandEnabled ? "enabled" : "disabled";
          Log.AtInfo($"spectral band is {rowCheck}");
          if (isSpectralBandEnabled)
          {
            var hydroGeneratorChannels =
              this.CreateHydroGeneratorChannels(configRecordsIn);
            recordsForPiPointCreation.Append(hydroGeneratorChannels);
            var hydroGeneratorMeasurements = hydroGeneratorChannels
              .SelectMany(c => c.Measurements).ToList();
            recordsForPiPointCreation
              .Append(hydroGeneratorMeasurements);
            Log.AtInfo(
              $"added {hydroGeneratorChannels.Count} hydro generator channels and {hydroGeneratorMeasurements.Count} measurements");
          }

          // The map is keyed by record id and gives the resolved PIPoint for each SetpointTagType.
          // It feeds both the AF setup and the data writer.
          var tagNameMap =
            this.ConfigurePi(recordsForPiPointCreation, piServer, 
              rackId, rackName, System.Environment.MachineName);
          if (!this.WritePiDataOnly)
          {
            this.ConfigureAF(recordsForPiPointCreation, rackRecord, rackName,
              piServer,
              rootPath, instrumentRootPath, rackVersion, afMeasurementMap,
              attributeMap, tagNameMap);
          }
          // Relays come from the original records only, not from the added hydro generator
          // records.
          var relays = GetRelays(configRecordsIn);
          var canCompress = false;
          // canCompress stays false if the feature query throws. Values are replaced only when
          // both IsBackFillSupported and the server feature are true.
          try
          {
            canCompress = piServer.Supports((PIServerFeature) 6);
          }
          catch (Exception e)
          {
            Log.AtError($"PIServer::Supports method failed with {e}");
          }
          this.AddPiDataWriter(rackId, piServer,
            attributeMap, afMeasurementMap, tagNameMap, relays, this.IsBackFillSupported && canCompress);
          result = Tuple.Create(rackId, rackName);
        }
        else
        {
          Log.AtError("Cannot connect to PI Server: " + piServerName);
        }
      }

      return result;
    }

    /// <summary>
    /// The Remove call only lets the log show whether an older writer existed, because the indexer
    /// assignment would replace it anyway. The new writer shares TestDatabase, the property map,
    /// the AF data queue and AFLock with this manager.
    /// </summary>
    public void AddPiDataWriter(System.Guid rackId, PIServer piServer,
      IDictionary<System.Guid, IList<AFAttribute>> attributeMap,
      IDictionary<System.Guid, AFMeasurement> afElementMap,
      IDictionary<System.Guid, IDictionary<SetpointTagType, PIPoint>> piTagMap,
      IDictionary<System.Guid, string> beltSpeedFullModbusReagisters,
      bool canReplaceValues)
    {
      var oldItemRemoved = this.piDataWriterMap.Remove(rackId);
      Log.AtInfo("Adding PI data writer: " + rackId + " Removed: " + oldItemRemoved);
      this.piDataWriterMap[rackId] = 
        new PiDataWriter(piServer, this.TestDatabase, rackId, 
          piTagMap, attributeMap, afElementMap, this.GetVersion(),
          this.myPropertyMap, this.afDataQueue, AFLock){CanReplaceValues = canReplaceValues, WritePiDataOnly = WritePiDataOnly};
    }

    /// <summary>
    /// activeChannelMeasurements and waveforms start empty and are filled by GetExpectedTagNameMap.
    /// They are then reused when building attributes for the missing tags. existingPoints is filled
    /// first by adopted or found points, then by newly created ones.
    /// </summary>
    private IDictionary<System.Guid, IDictionary<SetpointTagType, PIPoint>>
      ConfigurePi(
        IList<Record> configRecords, PIServer piServer, System.Guid rackId,
        string rackName, string serviceName)
    {
      var existingPoints =
        new Dictionary<System.Guid, IDictionary<SetpointTagType, PIPoint>>();
      var activeChannelMeasurements = new List<Measurement>();
      var waveforms = new List<Waveform>();
      var idToTagNameMap = GetExpectedTagNameMap(configRecords, this.resolver,
        this.codePage, rackId,
        rackName, serviceName, activeChannelMeasurements, waveforms);
      var existingPiTags = GetExistingPoints(rackName, piServer, this.piTagManager);
      var missingPiTags =
        GetMissingPoints(existingPoints, idToTagNameMap, piServer,
          piTagManager, existingPiTags);
      var defaultPiTagAttributes = GetDefaultPiTagAttributes(
        configRecords, rackName, serviceName, activeChannelMeasurements,
        waveforms, missingPiTags);
      AFListResults<string, PIPoint> createPiTagResult =
        this.piTagManager.CreatePiPoints(piServer, defaultPiTagAttributes);
      GetCreatedPoints(existingPoints, idToTagNameMap, piServer,
        createPiTagResult);
      LogTagsForInformation(existingPoints);
      return existingPoints;
    }

    /// <summary>
    /// Each tuple holds the tag type, the tag name, the instrument tag and an alternative
    /// instrument tag, which GetMissingPoints uses as a second lookup key. The two list arguments
    /// are outputs: they are added to and never cleared, so callers should pass empty lists.
    /// </summary>
    public static IDictionary<Guid,
      IList<Tuple<SetpointTagType, string, string, string>>>
      GetExpectedTagNameMap(IList<Record> configRecords,
        ITagResolver resolver, int codePage, Guid rackId, string rackName,
        string serviceName,
        IList<Measurement> activeChannelMeasurements,
        IList<Waveform> waveforms)
    {
      // A channel counts when it is active or a supported virtual channel. Only non-simulated
      // measurements whose ParentId matches such a channel are collected, so measurements of
      // inactive channels get no tags.
      var activeChannels = configRecords.OfType<Channel>()
        .Where(c => c.IsActive || c.IsSupportedVirtualChannel()).ToList();
      foreach (var activeChannel in activeChannels)
      {
        var measurements = configRecords.OfType<Measurement>()
          .Where(c =>
            c.ParentId == activeChannel.Id &&
            !c.IsSimulated(configRecords)).ToList();
        activeChannelMeasurements.Append(measurements);
      }

      waveforms.Append(configRecords.OfType<Waveform>().ToList());
      var tagExporter = new SetpointTagExporter(resolver, codePage);
      return tagExporter.CreateIdToTagMap(configRecords,
        activeChannelMeasurements, waveforms, rackId, rackName,
        serviceName);
    }

    /// <summary>
    /// Only the RackServiceStatus point of each record is logged; records without that tag type are
    /// skipped silently.
    /// </summary>
    private void LogTagsForInformation(
      IDictionary<System.Guid,
        IDictionary<SetpointTagType, PIPoint>> tagInfoMap)
    {
      foreach (var kvp in tagInfoMap)
      {
        var id = kvp.Key;
        PIPoint point;
        if (kvp.Value.TryGetValue(SetpointTagType.RackServiceStatus,
          out point))
        {
          var tagInfo = this.piTagManager.GetCurrentAttributes(point);
          Log.AtInfo(
            "SetpointPiAfManager Key: " + id + " Tag: " + point.Name +
            " Instrument Tag: " + tagInfo.InstrumentTag + " Span: " +
            tagInfo.Span + " CompDev: " + tagInfo.CompressionDeviation +
            " ExcDev: " + tagInfo.ExceptionDeviation + " IsCompressing: " +
            tagInfo.IsCompressing + " IsArchiving: " + tagInfo.IsArchiving +
            " EngUnits: " + tagInfo.EngineeringUnits + " PointType: " +
            tagInfo.PointType + " Descriptor: " +
            tagInfo.Description + " IsStep: " + tagInfo.IsStep +
            " CompMax: " + tagInfo.CompressionMaximum +
            " ExcMin: " + tagInfo.ExceptionMinimum +
            " ExcMax: " + tagInfo.ExceptionMaximum +
            " Zero: " + tagInfo.Zero);
        }
      }
    }

    /// <summary>
    /// A null result means nothing was created and leaves existingPoints as it is. Any creation
    /// error is logged per tag and then thrown, so partial success is never mapped.
    /// </summary>
    private void GetCreatedPoints(
      IDictionary<System.Guid, IDictionary<SetpointTagType, PIPoint>>
        existingPoints,
      IDictionary<Guid, IList<Tuple<SetpointTagType, string, string, string>>>
        idToTagNameMap, PIServer piServer,
      AFListResults<string, PIPoint> createResults)
    {
      if (createResults == null)
      {
        return;
      }

      if (createResults.HasErrors)
      {
        foreach (var failedPointCreate in createResults.Errors)
        {
          Log.AtError(
            $"Failure to CreatePiPoint: {failedPointCreate.Key} ({failedPointCreate.Value})");
        }

        throw new PIServerPointCreationException(piServer);
      }

      IList<AFValue> errorValues = new List<AFValue>();
      foreach (var tagNameKvp in idToTagNameMap)
      {
        foreach (var tagInfo in tagNameKvp.Value)
        {
          var type = tagInfo.Item1;
          var instrumentTag = tagInfo.Item3;
          // Created points are matched by their instrumenttag attribute, case-insensitively under
          // the manager's culture. This is a linear scan per expected tag, and expected tags with
          // no created point are simply skipped.
          var point = createResults.FirstOrDefault(pt =>
          {
            var found = false;
            var val = pt.GetAttribute("instrumenttag");
            if (val != null)
            {
              found = string.Compare(val.ToString(), instrumentTag, true,
                GetCulture()) == 0;
            }

            return found;
          });
          if (point != null)
          {
            var currentValue = point.CurrentValue();
            // A freshly created point whose current value is bad has that value collected. All
            // such values are then removed in one batch write below.
            if (currentValue != null && AFHelper.IsBad(currentValue))
            {
              errorValues.Add(currentValue);
            }

            IDictionary<SetpointTagType, PIPoint> pointIdentifiers;
            if (!existingPoints.TryGetValue(tagNameKvp.Key, out pointIdentifiers))
            {
              pointIdentifiers = new Dictionary<SetpointTagType, PIPoint>();
              existingPoints[tagNameKvp.Key] = pointIdentifiers;
            }

            pointIdentifiers[type] = point;
          }
        }
      }

      if (errorValues.Any())
      {
        AFHelper.WritePiValues(errorValues, piServer,
          AFUpdateOption.Remove,
          errorValues.Count);
      }
    }

    /// <summary>
    /// The lookup order is: exact instrument tag among existing points, then the alternative
    /// instrument tag, then the tag name on the server. Only the last two lookups mark a point for
    /// adoption. For example, a point found only by name has its attributes rewritten to the
    /// expected instrument tag. The returned list holds instrument tags, not tag names.
    /// </summary>
    public static IList<string> GetMissingPoints(
      IDictionary<System.Guid, IDictionary<SetpointTagType, PIPoint>>
        existingPoints,
      IDictionary<Guid, IList<Tuple<SetpointTagType, string, string, string>>>
        idToTagNameMap, PIServer piServer, PiTagManager tagManager,
      IList<PIPoint> existingPiTags)
    {
      IList<string> missingPiTags = new List<string>();
      foreach (var tagNameKvp in idToTagNameMap)
      {
        foreach (var tagInfo in tagNameKvp.Value)
        {
          var needsAdoption = false;
          var type = tagInfo.Item1;
          var tagName = tagInfo.Item2;
          var instrumentTag = tagInfo.Item3;
          var outOfBoundsTag = tagInfo.Item4;
          var point = FindPiPointWithInstrumentTag(existingPiTags, instrumentTag);
          if (point == null)
          {
            needsAdoption = true;
            point = FindPiPointWithInstrumentTag(existingPiTags, outOfBoundsTag);
            if (point == null)
            {
              point = FindPiPointWithName(piServer, tagName);
            }
          }

          if (point == null)
          {
            missingPiTags.Add(instrumentTag);
          }
          else
          {
            if (needsAdoption)
            {
              var updatedAttributes =
                tagManager.GetUpdatedAttributes(point, instrumentTag);
              var updateResult = tagManager.SetAttributes(point, updatedAttributes);
              // A failed attribute update throws at once, so later tags are not processed and no
              // missing list is returned.
              if (updateResult != null && updateResult.HasErrors)
              {
                foreach (var kvp in updateResult.Errors)
                {
                  kvp.Value.Log("Failed to update " + kvp.Key);
                }

                throw new PIServerPointCreationException(piServer);
              }
            }
            IDictionary<SetpointTagType, PIPoint> pointIdentifiers;
            if (!existingPoints.TryGetValue(tagNameKvp.Key, out pointIdentifiers))
            {
              pointIdentifiers = new Dictionary<SetpointTagType, PIPoint>();
              existingPoints[tagNameKvp.Key] = pointIdentifiers;
            }

            pointIdentifiers[type] = point;
          }
        }
      }

      Log.AtDebug("Missing pi points " + string.Join(",", missingPiTags));
      return missingPiTags;
    }

    /// <summary>
    /// Two queries are run on instrumenttag, and their results are combined: one with the rack
    /// prefix (rackName "R1" gives "R1*") and one with the service prefix followed by this
    /// machine's name.
    /// </summary>
    public static IList<PIPoint> GetExistingPoints(string rackName, PIServer piServer,
      PiTagManager tagManager)
    {
      IList<string> pointAttributes =
        new List<string>(PiTagManager.PiPointAttributes);
      var pointNamePrefix = rackName + "*";
      var servicePrefix = PiTagManager.ServiceTagPrefix +
                          System.Environment.MachineName + "*";
      var pointList = tagManager.FindPoints(piServer,
        new List<IEnumerable<PIPointQuery>>
        {
          new List<PIPointQuery>
          {
            new PIPointQuery("instrumenttag",
              AFSearchOperator.Equal, pointNamePrefix)
          }
        },
        pointAttributes).ToList();
      // get all service points that match this system:
      pointList.Append(
        tagManager.FindPoints(piServer,
          new List<IEnumerable<PIPointQuery>>
          {
            new List<PIPointQuery>
            {
              new PIPointQuery("instrumenttag",
                AFSearchOperator.Equal, servicePrefix)
            }
          },
          pointAttributes));
      return pointList;
    }

    /// <summary>
    /// Leaves the result null when the server has no point with that name, and the caller then
    /// treats the tag as missing.
    /// </summary>
    private static PIPoint FindPiPointWithName(PIServer piServer,
      string tagName)
    {
      PIPoint.TryFindPIPoint(piServer, tagName, out var point);
      return point;
    }

    /// <summary>
    /// The comparison ignores case under the current culture, unlike GetCreatedPoints, which
    /// compares under GetCulture(). Points with no instrumenttag attribute never match.
    /// </summary>
    private static PIPoint FindPiPointWithInstrumentTag(
      IList<PIPoint> existingPiTags, string instrumentTag)
    {
      return existingPiTags.FirstOrDefault(pt =>
      {
        var found = false;
        var val = pt.GetAttribute("instrumenttag");
        if (val != null)
        {
          found = string.Compare(val.ToString(), instrumentTag, true) == 0;
        }

        return found;
      });
    }
  }
}
