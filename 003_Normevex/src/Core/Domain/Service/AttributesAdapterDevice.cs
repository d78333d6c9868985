/*
 * Builds default attribute rows that describe an asset's connection settings, grouped by category.
 * Each subclass of AdapterAttributes overrides GetDefaultAttributes to return tuples of key,
 * display name, data type, value and category string, taken from its constructor arguments or
 * fixed defaults. The shared Get turns every tuple into an AssetAttribute under one parent id.
 * Some subclasses extend their parent's list by calling base.GetDefaultAttributes and adding rows,
 * which relies on each override returning a fresh, mutable list on every call. File connection
 * groups build their keys and categories from a short type code, so several file groups can sit on
 * one asset without key clashes.
 */
using System;
using System.Collections.Generic;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.Core.Domain.Service
{
    public class AdapterAttributes : IAdapterAttributes
    {
        /// <summary>
        /// Maps each default tuple to an AssetAttribute with a new random Id and the given parent
        /// id. Only the value slot that matches the DataType is filled; the other slots keep false,
        /// an empty string or zero, so a reader must switch on DataType to find the real value.
        /// Because Ids come from Guid.NewGuid, two calls produce different Ids for the same
        /// defaults. When there are no defaults, the result is an empty list.
        /// </summary>
        public IList<AssetAttribute> Get(in Guid<IAsset> parentId)
        {
            var attributes = new List<AssetAttribute>();
            // Deconstruction splits each tuple in item order: key, name, data type, value,
            // category.
            foreach (var (key, name, dataType, value, category) in GetDefaultAttributes())
            {
                // A Guid value is kept as its string form in StringValue. String and Guid values
                // go through ToString, so they must not be null, while Convert.ToBoolean of null
                // gives false. For Enum, the type name comes from the boxed value's runtime type,
                // and the (int) unboxing cast only succeeds when the enum's underlying type is
                // int.
                attributes.Add(new AssetAttribute()
                {
                    Id = Guid.NewGuid(),
                    Key = key,
                    Name = name,
                    DataType = dataType,
                    BoolValue = dataType == DataType.Bool ? Convert.ToBoolean(value) : false,
                    StringValue = dataType == DataType.String || dataType == DataType.Guid? value.ToString() : "",
                    DoubleValue = dataType == DataType.Double ? Convert.ToDouble(value) : 0,
                    FloatValue = dataType == DataType.Float ? Convert.ToSingle(value) : 0,
                    IntValue = dataType == DataType.Int ? Convert.ToInt32(value) : 0,
                    EnumTypeName = dataType == DataType.Enum ? value.GetType().Name : string.Empty,
                    EnumIntValue = dataType == DataType.Enum ? (int)value : 0,
                    CategoryStrings = category,
                    ParentId = parentId,
                });
            }
            return attributes;
        }

        /// <summary>
        /// The base set is empty, so a plain AdapterAttributes yields no attributes. Overrides
        /// build a new List on each call, so derived classes can add rows to what
        /// base.GetDefaultAttributes returns without touching shared state.
        /// </summary>
        public virtual IList<Tuple<string, string, DataType, object, string>> GetDefaultAttributes()
        {
            return new List<Tuple<string, string, DataType, object, string>>();
        }
    }

    /// <summary>
    /// Yields three rows in DeviceConnectionCategory: the device name as a string, the device type
    /// as an enum and the collection flag as a bool.
    /// </summary>
    public class DeviceConnectionAttributes : AdapterAttributes
    {
        private readonly DeviceType deviceType;
        private readonly string deviceName;
        private readonly bool collectionEnabled;

        public DeviceConnectionAttributes(DeviceType devType, string devName, bool isEnabled)
        {
            deviceType = devType;
            deviceName = devName;
            collectionEnabled = isEnabled;
        }

        public override IList<Tuple<string, string, DataType, object, string>> GetDefaultAttributes()
        {
            return new List<Tuple<string, string, DataType, object, string>>()
            {
                Tuple.Create("DeviceName", "Device Name", DataType.String, (object)deviceName, "DeviceConnectionCategory"),
                Tuple.Create("DeviceType", "Device Type", DataType.Enum, (object)deviceType, "DeviceConnectionCategory"),
                Tuple.Create("CollectionEnabled", "Collection Enabled", DataType.Bool, (object)collectionEnabled, "DeviceConnectionCategory"),
            };
        }
    }

    /// <summary>
    /// Yields the PI server name, an alias that always starts as an empty string, and the active
    /// flag, all in PIConnectionCategory.
    /// </summary>
    public class PIConnectionAttributes : AdapterAttributes
    {
        private readonly string piServerName;
        private readonly bool isPiActive;

        public PIConnectionAttributes(string serverName, bool isActive)
        {
            piServerName = serverName;
            isPiActive = isActive;
        }

        public override IList<Tuple<string, string, DataType, object, string>> GetDefaultAttributes()
        {
            return new List<Tuple<string, string, DataType, object, string>>()
            {
                Tuple.Create("PIServerName", "PI Server Name", DataType.String, (object)piServerName, "PIConnectionCategory"),
                Tuple.Create("PIAlias", "PI Alias", DataType.String, (object)"", "PIConnectionCategory"),
                Tuple.Create("PIActive", "Is Active", DataType.Bool, (object)isPiActive, "PIConnectionCategory"),
            };
        }
    }

    /// <summary>
    /// The XC, HD and SD groups differ only in the type code they pass down, which prefixes every
    /// key and category. For example, code "XC" gives keys such as "XCFileFolder" and the category
    /// "XCFileConnectionCategory".
    /// </summary>
    public class XcConnectionAttributes : FileConnectionAttributes
    {
        public XcConnectionAttributes(string folderName, string databaseName, bool isXcActive) :
            base("XC", folderName, databaseName, isXcActive)
        { }
    }

    public class HdConnectionAttributes : FileConnectionAttributes
    {
        public HdConnectionAttributes(string folderName, string databaseName, bool isHdActive) :
            base("HD", folderName, databaseName, isHdActive)
        { }
    }

    public class SdConnectionAttributes : FileConnectionAttributes
    {
        public SdConnectionAttributes(string folderName, string databaseName, bool isSdActive) :
            base("SD", folderName, databaseName, isSdActive)
        { }
    }

    /// <summary>
    /// Yields four rows, all keyed and categorised by the type code: folder, database name, active
    /// flag, and the code itself as a string value. The code is concatenated as given, so a null
    /// code gives unprefixed keys such as "FileFolder".
    /// </summary>
    public class FileConnectionAttributes : AdapterAttributes
    {
        private readonly string folder;
        private readonly string databaseName;
        private readonly bool isActive;
        private readonly string fileType;

        public FileConnectionAttributes(string type, string folderName, string database, bool active)
        {
            fileType = type;
            folder = folderName;
            databaseName = database;
            isActive = active;
        }

        public override IList<Tuple<string, string, DataType, object, string>> GetDefaultAttributes()
        {
            return new List<Tuple<string, string, DataType, object, string>>()
            {
                Tuple.Create(fileType + "FileFolder", "File Folder", DataType.String, (object)folder, fileType + "FileConnectionCategory"),
                Tuple.Create(fileType + "FileDatabaseName", "Database Name", DataType.String, (object)databaseName, fileType + "FileConnectionCategory"),
                Tuple.Create(fileType + "FileActive", "Is Active", DataType.Bool, (object)isActive, fileType + "FileConnectionCategory"),
                Tuple.Create(fileType + "FileType", "File Type", DataType.String, (object)fileType, fileType + "FileConnectionCategory"),
            };
        }
    }

    /// <summary>
    /// Yields one bool row whose key is the given type string plus "Enabled"; for example,
    /// "AfImporter" gives "AfImporterEnabled". Every type shares the display name "Is Active" and
    /// the category "EnabledCategory".
    /// </summary>
    public class EnabledAttributes : AdapterAttributes
    {
        private readonly string deviceType;
        private readonly bool isEnabled;
        
        public EnabledAttributes(string type, bool active)
        {
            deviceType = type;
            isEnabled = active;
        }

        public override IList<Tuple<string, string, DataType, object, string>> GetDefaultAttributes()
        {
            return new List<Tuple<string, string, DataType, object, string>>()
            {
                Tuple.Create(deviceType + "Enabled", "Is Active", DataType.Bool, (object)isEnabled, "EnabledCategory"),
            };
        }
    }

    /// <summary>
    /// Yields three remote-data flags that always start false, since no constructor arguments feed
    /// them.
    /// </summary>
    public class RemoteDataConnectionAttributes : AdapterAttributes
    {
        public override IList<Tuple<string, string, DataType, object, string>> GetDefaultAttributes()
        {
            return new List<Tuple<string, string, DataType, object, string>>()
            {
                Tuple.Create("IsRemoteConfigEnabled", "Is Configured", DataType.Bool, (object)false, "RemoteDataConnectionCategory"),
                Tuple.Create("IsRemoteDataSharingEnabled", "Is Enabled", DataType.Bool, (object)false, "RemoteDataConnectionCategory"),
                Tuple.Create("IsRemoteDataSupported", "Can Remote", DataType.Bool, (object)false, "RemoteDataConnectionCategory"),
            };
        }
    }

    /// <summary>
    /// The device connection group of a rack or other device of the rack family: name, type and collection
    /// flag, with its address, port, whether it needs the connection protocols, and its rack set
    /// file. Address and port start empty and zero.
    /// </summary>
    public class SetpointDeviceConnectionAttributes : DeviceConnectionAttributes
    {
        private readonly bool needsConnectionProtocols;

        public SetpointDeviceConnectionAttributes(DeviceType devType, string devName, bool isEnabled, bool needsProtocols)
            : base(devType, devName, isEnabled)
        {
            needsConnectionProtocols = needsProtocols;
        }

        public override IList<Tuple<string, string, DataType, object, string>> GetDefaultAttributes()
        {
            // The base rows come first, so the list holds name, type and collection flag followed
            // by these four rows, all in DeviceConnectionCategory.
            var attributes = base.GetDefaultAttributes();
            attributes.Add(Tuple.Create("DeviceIPAddress", "IP Address", DataType.String, (object)string.Empty, "DeviceConnectionCategory"));
            // The port is typed Int, so Get places it in IntValue, starting at 0.
            attributes.Add(Tuple.Create("DevicePort", "Port", DataType.Int, (object)0, "DeviceConnectionCategory"));
            attributes.Add(Tuple.Create("DeviceNeedsConnectionProtocols", "Needs Connection Protocols", DataType.Bool, (object)needsConnectionProtocols, "DeviceConnectionCategory"));
            attributes.Add(Tuple.Create("RackSetFile", "Rack Set File", DataType.String, (object)string.Empty, "DeviceConnectionCategory"));
            return attributes;
        }
    }

    /// <summary>
    /// How a device's data is collected; both flags start false.
    /// </summary>
    public class DeviceCollectionAttributes : AdapterAttributes
    {
        public override IList<Tuple<string, string, DataType, object, string>> GetDefaultAttributes()
        {
            return new List<Tuple<string, string, DataType, object, string>>()
            {
                Tuple.Create("SetTimeEnabled", "Set Time", DataType.Bool, (object)false, "DeviceCollectionCategory"),
                Tuple.Create("AdaptiveCompressionEnabled", "Adaptive Compression", DataType.Bool, (object)false, "DeviceCollectionCategory"),
            };
        }
    }

    /// <summary>
    /// The AF server and database the data is shared to. The root path starts empty and test
    /// stand mode off.
    /// </summary>
    public class AFConnectionAttributes : AdapterAttributes
    {
        private readonly string afServerName;
        private readonly string afDatabaseName;
        private readonly bool isAfActive;

        public AFConnectionAttributes(string serverName, string databaseName, bool isActive)
        {
            afServerName = serverName;
            afDatabaseName = databaseName;
            isAfActive = isActive;
        }

        public override IList<Tuple<string, string, DataType, object, string>> GetDefaultAttributes()
        {
            return new List<Tuple<string, string, DataType, object, string>>()
            {
                Tuple.Create("AFServerName", "AF Server Name", DataType.String, (object)afServerName, "AFConnectionCategory"),
                Tuple.Create("AFDatabaseName", "AF Database Name", DataType.String, (object)afDatabaseName, "AFConnectionCategory"),
                Tuple.Create("AFActive", "Is Active", DataType.Bool, (object)isAfActive, "AFConnectionCategory"),
                Tuple.Create("AFRootPath", "AF Root Path", DataType.String, (object)string.Empty, "AFConnectionCategory"),
                Tuple.Create("AFTestStandMode", "Test Stand Mode", DataType.Bool, (object)false, "AFConnectionCategory"),
            };
        }
    }

    /// <summary>
    /// The one-way link: a file connection of type "DD" on the read folder, plus the folder the
    /// data is written to.
    /// </summary>
    public class DataDiodeConnectionAttributes : FileConnectionAttributes
    {
        /// <summary>
        /// The write folder is kept here because the base stores only one folder, which this class
        /// fills with the read folder.
        /// </summary>
        private readonly string writeFolder;

        public DataDiodeConnectionAttributes(string readFolderName, string writeFolderName, string databaseName, bool isDataDiodeActive) :
            base("DD", readFolderName, databaseName, isDataDiodeActive)
        {
            writeFolder = writeFolderName;
        }

        public override IList<Tuple<string, string, DataType, object, string>> GetDefaultAttributes()
        {
            var attributes = base.GetDefaultAttributes();
            // The category is spelled with the DD code so this row joins the group the base builds
            // from type "DD". Changing the code passed to base would split this row from its
            // group.
            attributes.Add(Tuple.Create("DDWriteFileFolder", "Write File Folder", DataType.String, (object)writeFolder, "DDFileConnectionCategory"));
            return attributes;
        }
    }
}
