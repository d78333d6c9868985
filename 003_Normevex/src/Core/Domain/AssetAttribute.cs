/*
 * Holds one named attribute value of an asset and serializes it with both DataContract and
 * protobuf, using fixed member numbers. The value sits in one of several typed fields, and
 * DataType picks which one is live. The SetValue overloads write a field and then set DataType and
 * IsDirty; SetValue(object) picks the overload through GetDataType. GetValue and GetDisplayValue
 * read the value back by DataType, and enums are resolved through GetTypeByName, whose static
 * cache is shared by every instance and thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using ProtoBuf;
using SubSonic.SqlGeneration.Schema;

namespace Normevex.Core.Domain
{
	[Serializable]
	[DataContract]
	[ProtoContract]
	[DebuggerDisplay("{Name} -> {Key}")]
	public class AssetAttribute : Record, INavigable, INamed, IDescribed
	{
		/// <summary>
		/// Maps a simple class name to the type found for it, and also stores null for names that
		/// were not found, so a failed search is not repeated. Keys are case-sensitive while the
		/// search ignores case, so "Pump" and "pump" get separate entries.
		/// </summary>
		private static readonly ConcurrentDictionary<string, Type> TypeNameCache = 
			new ConcurrentDictionary<string, Type>();

		/// <summary>
		/// These are the data types IsNumeric treats as numeric; FloatArray counts, while Bool and
		/// Enum do not.
		/// </summary>
		private static readonly List<DataType> NumericDataTypes = new List<DataType>
		    {
		        DataType.Double,
		        DataType.Float,
                DataType.FloatArray,
                DataType.Int,
                DataType.Long
		    };

		private Guid<IAsset> parentId = Guid<IAsset>.Empty;
		private Guid<IAsset> referenceAssetId = Guid<IAsset>.Empty;

		/// <summary>
		/// With both name and key at their defaults, Name and Key both read as "Name", because each
		/// falls back on the other when it is empty.
		/// </summary>
		private string name = "Name";
		private string enumTypeName = string.Empty;


		private string stringValue = string.Empty;
		private string uom = string.Empty;
		private string description = string.Empty;

		private List<float> floatArrayValue = new List<float>();

		private List<Tuple<string, int>> enumTypes;
		private string category = string.Empty;
		private string configString = string.Empty;


		private string key = string.Empty;
        private string subunit = string.Empty;

		private int intValue;
		/// <summary>
		/// int.MinValue is the "not set" sentinel checked by the EnumIntValue getter, and it
		/// matches the DefaultValue on that property.
		/// </summary>
		private int enumIntValue = int.MinValue;
		private float floatValue;
		private bool boolValue;
		private bool isReadOnly;
		private bool isSelected;

		private DataType dataType;
		private bool isTrendable;

		private AFConfig config;

		private double doubleValue;

		private bool isHidden;

		private bool isDirty;
		private bool isInvalid;
		private bool isValueHidden;

		public enum AFConfig
		{
			None = 0,
			PIPoint = 1,
			Formula = 2,
			PIPointArray = 3,
			Runuponce = 4,
			Renamed = 5
		}

		public void SetConfig(string configAsString)
		{
			Config = GetConfig(configAsString);
		}

		/// <summary>
		/// The match is exact and case-sensitive; any other text, including null, yields None, and
		/// Runuponce and Renamed are never produced here.
		/// </summary>
		public AFConfig GetConfig(string configAsString)
		{
			switch (configAsString)
			{
				case "PI Point":
					return AFConfig.PIPoint;
				case "Formula":
					return AFConfig.Formula;
				case "PI Point Array":
					return AFConfig.PIPointArray;
				default:
					return AFConfig.None;
			}
		}

		protected override IQueryableRecord GetQuery()
		{
			return new RecordQuery<AssetAttribute>(this);
		}

		[DataMember]
		[ProtoMember(1)]
		public Guid ParentIdRaw
		{
			get { return parentId.RawGuid; }
			// The setter writes the field directly instead of going through Set, unlike the
			// ParentId setter.
			set { parentId = new Guid<IAsset>(value); }
		}

		[IgnoreDataMember]
		[ProtoIgnore]
		[SubSonicIgnore]
		public Guid<IAsset> ParentId
		{
			get { return parentId; }
			set { Set(ref parentId, value); }
		}

		[IgnoreDataMember]
		[ProtoIgnore]
		[SubSonicIgnore]
		public Guid<IAsset> ReferenceAssetId
		{
			get { return referenceAssetId; }
			set { referenceAssetId = value; }
		}

		/// <summary>
		///     Key is the internal unique key. Name is the display name
		/// </summary>
		[DataMember]
		[ProtoMember(2)]
		public string Name
		{
			// An empty name falls back to key. For example, name "" and key "temp1" give Name
			// "temp1" and Key "temp1".
			get { return name.IsNotNullOrEmpty() ? name : key; }
			set { Set(ref name, value); }
		}

		public override string DisplayName
		{
			get { return Name; }
			set { Name = value; }
		}

		[DataMember]
		[ProtoMember(3)]
		public string EnumTypeName
		{
			get { return enumTypeName; }
			set { enumTypeName = value; }
		}

		public List<Tuple<string, int>> EnumTypes
		{
			// When enumTypeName resolves to a type, the list is rebuilt on every read and
			// overwrites any value assigned through the setter; otherwise the stored list is
			// returned, which may be null.
			get
			{
				if (enumTypeName.IsNotNullOrEmpty())
				{
					var enumType = GetTypeByName(enumTypeName);
					if (enumType.IsNotNull())
						enumTypes = Enumeration.BuildResult(enumType);
				}
				return enumTypes;
			}
			set { enumTypes = value; }
		}

		[DataMember]
		[ProtoMember(4)]
		public int IntValue
		{
			get { return intValue; }
			set { Set(ref intValue, value); }
		}

		[DataMember]
		[ProtoMember(5)]
		public float FloatValue
		{
			get { return floatValue; }
			set { Set(ref floatValue, value); }
		}

		[DataMember]
		[ProtoMember(6)]
		public string StringValue
		{
			get { return stringValue; }
			set { Set(ref stringValue, value); }
		}

		[DataMember]
		[ProtoMember(7)]
		public bool BoolValue
		{
			get { return boolValue; }
			set { Set(ref boolValue, value); }
		}

		/// <summary>
		///     Returns 1 for true or 0 for false. Used to match up with AfService BoolValue 
		/// </summary>
		public int BoolIntValue
		{
			get { return boolValue ? 1 : 0; }

			// Any nonzero input counts as true, so setting 5 reads back as 1.
			set { BoolValue = value != 0; }
		}

		[DataMember]
		[ProtoMember(8)]
		public bool IsReadOnly
		{
			get { return isReadOnly; }
			set { Set(ref isReadOnly, value); }
		}

		[DataMember]
		[ProtoMember(9)]
		public string UOM
		{
			// Only the getter translates; GetUnit compares the raw stored uom.
			get { return uom.TranslateGeneratedString(); }
			set { Set(ref uom, value); }
		}

		[DataMember]
		[ProtoMember(10)]
		public string Description
		{
			get { return description; }
			set { Set(ref description, value); }
		}

		[DataMember]
		[ProtoMember(11)]
		public bool IsSelected
		{
			get { return isSelected; }
			set { Set(ref isSelected, value); }
		}

		[DataMember]
		[ProtoMember(12)]
		public DataType DataType
		{
			get { return dataType; }
			set { dataType = value; }
		}


		[DataMember]
		[ProtoMember(13)]
		public List<float> FloatArrayValue
		{
			get { return floatArrayValue; }
			set { Set(ref floatArrayValue, value); }
		}


		[DataMember]
		[ProtoMember(14)]
		public bool IsTrendable
		{
			get { return isTrendable; }
			set { Set(ref isTrendable, value); }
		}

		[DataMember]
		[SubSonicIgnore]
		[ProtoIgnore]
		public AFConfig Config
		{
			get { return config; }
			set { Set(ref config, value); }
		}

		[IgnoreDataMember]
		[ProtoMember(15)]
		public int ConfigId { get { return (int)Config; } set { Config = (AFConfig)value; } }

		[DataMember]
		[ProtoMember(16)]
		public double DoubleValue
		{
			get { return doubleValue; }
			set { Set(ref doubleValue, value); }
		}

		/// <summary>
		/// ProtoMember 17 is not allocated
		/// </summary>
		[DataMember]
		[ProtoMember(18)]
		public string CategoryStrings
		{
			get { return category; }
			set { Set(ref category, value); }
		}

		[DataMember]
		[ProtoMember(19)]
		public string ConfigString
		{
			get { return configString; }
			set { Set(ref configString, value); }
		}

		[DataMember]
		[ProtoMember(20)]
		public bool IsHidden
		{
			get { return isHidden; }
			set { Set(ref isHidden, value); }
		}

		[DataMember]
		[ProtoMember(21)]
		public string Key
		{
			get { return key.IsNotNullOrEmpty() ? key : name; }
			set { Set(ref key, value); }
		}

		[DataMember]
		[ProtoMember(22)]
		public bool IsDirty
		{
			get { return isDirty; }
			set { Set(ref isDirty, value); }
		}

		[DataMember]
		[ProtoMember(23)]
		public bool IsInvalid
		{
			get { return isInvalid; }
			set { Set(ref isInvalid, value); }
		}

		/// <summary>
		/// Used for Spectral Bands: Multivariable tagging. Can store "Kmax" "Kmin" etc
		/// </summary>
		[DataMember]
		[ProtoMember(24)]
		public string Subunit
		{
			get { return subunit; }
			set { Set(ref subunit, value); }
		}

		[DataMember]
		[ProtoMember(25)]
		[DefaultValue(int.MinValue)]
		public int EnumIntValue
		{
			// Reads lazily. When the field is unset and DataType is Enum, IntValue is copied into
			// the field and kept. For example, IntValue 3 gives 3, and it stays 3 even if IntValue
			// later changes. When the field is unset and the type is not Enum, 0 is returned and
			// nothing is stored.
			get
			{
				if (enumIntValue == int.MinValue)
				{
					if (DataType == DataType.Enum)
					{
						enumIntValue = IntValue;
						return enumIntValue;
					}
					return 0;
				}
				return enumIntValue;
			}
			set { Set(ref enumIntValue, value); }
		}

		[DataMember]
		[ProtoMember(26)]
		public bool IsValueHidden
		{
			get { return isValueHidden; }
			set { Set(ref isValueHidden, value); }
		}

		[DataMember]
		[ProtoMember(27)]
		public long LongValue
		{
			get { return longValue; }
			set { Set(ref longValue, value); }
		}


		[IgnoreDataMember]
		[ProtoIgnore]
		[SubSonicIgnore]
		public bool HideValueAndUnit
		{
			// This is derived only; the setter discards what it is given.
			get => IsValueHidden || IsSpectralBand;
			set { ;}
		}

		[IgnoreDataMember]
		[ProtoIgnore]
		[SubSonicIgnore]
		public bool IsSpectralBand
		{
			// The category text is searched with a case-sensitive substring match.
			get => !string.IsNullOrEmpty(CategoryStrings) && CategoryStrings.Contains("Setpoint.Category.Attribute.Bandpass");
			set { ;}
		}

		/// <summary>
		/// For example, Name "Speed", Key "spd" and an int value of 12 give "Speed (spd): 12".
		/// </summary>
		[IgnoreDataMember]
		[ProtoIgnore]
		[SubSonicIgnore]
		public object RelativeId => $"{Name} ({Key}): {GetValue()}";

		private long longValue;

		/// <summary>
		/// First checks the cache. Otherwise it searches the loaded Normevex.Core assembly for the
		/// first type whose simple name matches, ignoring case and namespace. The result is cached
		/// even when it is null.
		/// </summary>
		public static Type GetTypeByName(string className)
		{
			Type result;
			if (TypeNameCache.TryGetValue(className, out result)) return result;
			// First throws if no assembly named Normevex.Core is loaded in the AppDomain yet.
			var assembly = AppDomain.CurrentDomain.GetAssemblies().First(
				x => x.GetName().Name.Equals("Normevex.Core", StringComparison.OrdinalIgnoreCase));
			try
			{
				var type = assembly.GetTypes().FirstOrDefault(t => t.Name.Equals(className, StringComparison.OrdinalIgnoreCase));
				if (type.IsNotNull()) result = type;
			}
			catch (ReflectionTypeLoadException ex)
			{
				// The loader messages are de-duplicated and logged; result stays null, so the name
				// is cached as not found.
				var exceptions = ex.LoaderExceptions.DistinctBy(x => x.Message)
					.Aggregate("", (acc, x) => $"{acc}{x}\n");
				Log.AtInfo($"{assembly.GetName().Name} GetTypes threw {ex} with {exceptions}");
			}
			TypeNameCache.TryAdd(className, result);
			return result;
		}

		/// <summary>
		/// Each typed overload writes only its own field. The other value fields keep their earlier
		/// contents, and DataType decides which one GetValue returns.
		/// </summary>
		public void SetValue(int value)
		{
			IntValue = value;
			DataType = DataType.Int;
			IsDirty = true;
		}

		public void SetValue(long value)
		{
			LongValue = value;
			DataType = DataType.Long;
			IsDirty = true;
		}

		public void SetValue(double value)
		{
			DoubleValue = value;
			DataType = DataType.Double;
			IsDirty = true;
		}

		public void SetValue(float value)
		{
			FloatValue = value;
			DataType = DataType.Float;
			IsDirty = true;
		}

		public void SetValue(string value)
		{
			StringValue = value;
			DataType = DataType.String;
			IsDirty = true;
		}

		public void SetValue(bool value)
		{
			BoolValue = value;
			DataType = DataType.Bool;
			// The enum type name is recorded as well, so enum-type lookups resolve a bool
			// attribute.
			EnumTypeName = "BooleanEnum";
			IsDirty = true;
		}

		public void SetValue(object value)
		{
			// A null value leaves the stored values and IsDirty as they are. It marks the
			// attribute read-only and Undefined, so GetValue then returns null.
			if (value.IsNull())
			{
				IsReadOnly = true;
				DataType = DataType.Undefined;
				return;
			}

			var dataType = GetDataType(value.GetType());
			switch (dataType)
			{
				case DataType.FloatArray:
				{
					// The values are copied into a new list, and doubles are narrowed to float. An
					// empty collection leaves the previous FloatArrayValue in place, but DataType
					// and IsDirty are still set.
					if (value is List<float> lstfloat && lstfloat.Count > 0)
						FloatArrayValue = lstfloat.ToList();
					else if (value is List<double> lstdouble && lstdouble.Count > 0)
						FloatArrayValue = lstdouble.ConvertAll(Convert.ToSingle);
					else if (value is double[] oarray && oarray.Length > 0)
						FloatArrayValue = oarray.ToList().ConvertAll(Convert.ToSingle);
					else if (value is float[] marray && marray.Length > 0)
						FloatArrayValue = marray.ToList();

					DataType = DataType.FloatArray;
					IsDirty = true;
					break;
				}
				case DataType.Bool:
					SetValue(Convert.ToBoolean(value));
					break;
				case DataType.Enum:
					EnumIntValue = (int) value;
					DataType = DataType.Enum;
					// Only the simple type name is stored, and GetDisplayValue later resolves it
					// through GetTypeByName; IntValue is left untouched.
					EnumTypeName = value.GetType().Name;
					IsDirty = true;
					break;
				case DataType.Float:
					SetValue(Convert.ToSingle(value));
					break;
				case DataType.Double:
					SetValue(Convert.ToDouble(value));
					break;
				case DataType.Int:
					SetValue(Convert.ToInt32(value));
					break;
				case DataType.Long:
					SetValue(Convert.ToInt64(value));
					break;
				case DataType.String:
					SetValue(Convert.ToString(value));
					break;
				case DataType.Guid:
					// The value is stored as text through the string overload, and the DataType of
					// String that this sets is then replaced with Guid.
					SetValue(value.ToString());
					DataType = DataType.Guid;
					break;
				default:
					// Types that GetDataType does not map, such as DateTime, are kept as their
					// text with DataType String and made read-only.
					SetValue(value.ToString());
					IsReadOnly = true;
					break;
			}
		}

		public object GetDisplayValue()
		{
			switch (DataType)
			{
				case DataType.String:
					// A 36-character string that parses as a Guid, which is the hyphenated form,
					// is returned as a Guid; other strings fall through to GetValue.
					if (StringValue.Length == 36 && System.Guid.TryParse(StringValue, out var parsedGuid))
						return parsedGuid;
					break;

				case DataType.Enum:
					// An enum type that the lookup does not find, such as one from another assembly,
					// reads back as its number.
					return GetTypeByName(enumTypeName) is Type enumType ? Enum.ToObject(enumType, EnumIntValue) : EnumIntValue;
			}

			return GetValue();
		}

		/// <summary>
		/// The Enum case goes to GetDisplayValue, whose Enum branch returns without calling back
		/// here. The Guid case parses StringValue with the Guid constructor, which throws if the
		/// text is not a Guid.
		/// </summary>
		public object GetValue()
		{
			switch (DataType)
			{
				case DataType.Undefined:
					return null;
				case DataType.Bool:
					return BoolValue;
				case DataType.Enum:
					return GetDisplayValue();
				case DataType.Float:
					return FloatValue;
				case DataType.Int:
					return IntValue;
				case DataType.Long:
					return LongValue;
				case DataType.String:
					return StringValue;
				case DataType.FloatArray:
					return FloatArrayValue;
				case DataType.Double:
					return DoubleValue;
				case DataType.Guid:
					return new System.Guid(StringValue);
				default:
					return StringValue;
			}
		}

		public Unit GetUnit()
		{
			// Looks in the Templates store for a unit whose Name or DisplayName equals the raw
			// uom, and returns null if none matches.
			return All.AllStores[Stores.Templates].All(new Unit())
				.FirstOrDefault(u => u.Name == uom || u.DisplayName == uom);
		}

		public static DataType GetDataType(Type type)
		{
			// The checks run in order: short maps to Int, enums are tested after the primitives,
			// and anything else that is not a float collection, a Guid or an IGuid implementer,
			// such as byte, is Undefined.
			if (type == typeof (int) || type == typeof (short)) return DataType.Int;
			if (type == typeof (long)) return DataType.Long;
			if (type == typeof (float)) return DataType.Float;
			if (type == typeof (double)) return DataType.Double;
			if (type == typeof (string)) return DataType.String;
			if (type == typeof (bool)) return DataType.Bool;
			if (type.IsEnum) return DataType.Enum;
			if (type == typeof (List<float>) ||
			    type == typeof (List<double>) ||
			    type == typeof (double[]) ||
			    type == typeof (float[]))
			    return DataType.FloatArray;
			if (type == typeof (Guid) || type.GetInterfaces().Contains(typeof (IGuid))) return DataType.Guid;
			return DataType.Undefined;
		}

		public static bool IsSupportedType(object value)
		{
			// A null value returns false without calling GetDataType.
			return value.IsNotNull() && GetDataType(value.GetType()) != DataType.Undefined;
		}

		public override T Clone<T>()
		{
		    // The clone fields are assigned directly, bypassing Set. FloatArrayValue is copied
		    // into a new list, so editing one list does not affect the other. referenceAssetId and
		    // enumTypes are not listed, so the clone starts with their defaults.
		    return (T)(object)new AssetAttribute
		    {
		        Id = Id,
		        parentId = parentId,
		        name = name,
		        enumTypeName = enumTypeName,
		        intValue = intValue,
		        longValue = longValue,
		        enumIntValue = enumIntValue,
		        floatValue = floatValue,
		        stringValue = stringValue,
		        boolValue = boolValue,
		        isReadOnly = isReadOnly,
		        uom = uom,
		        subunit = subunit,
		        description = description,
		        isSelected = isSelected,
		        dataType = dataType,
		        floatArrayValue = FloatArrayValue.ToList(),
		        isTrendable = isTrendable,
		        config = config,
		        doubleValue = doubleValue,
		        category = category,
		        configString = configString,
		        isHidden = isHidden,
		        key = key,
		        isDirty = isDirty,
		        isInvalid = isInvalid,
		        isValueHidden = isValueHidden
		    };
		}

		[IgnoreDataMember]
		[ProtoIgnore]
		[SubSonicIgnore]
		public bool IsNumeric
		{
			get { return NumericDataTypes.Contains(DataType); }
			set { ;}
		}

		public override string ToString()
		{
			// An Undefined value, which GetValue returns as null, becomes an empty string.
			return (GetValue()?.ToString()) ?? string.Empty;
		}
	}
}
