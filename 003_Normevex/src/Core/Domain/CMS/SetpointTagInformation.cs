/*
 * Holds one exported point row. Most values live in a string-keyed attribute dictionary, and their
 * getters convert the stored object or return a fixed default when the key is absent. Identity,
 * names, channel type and row number are plain properties. ExceptionDeviationSetting is built on
 * demand from the other attributes. The dictionary given to the constructor is kept by reference
 * and handed out by GetAttributes, so writes through either side are shared.
 */
using System;
using System.Collections.Generic;
using Normevex.Core.DataTranslator;
using Normevex.Core.Interfaces;

namespace Normevex.Core.Domain.CMS
{
	public class SetpointTagInformation 
	{
		/// <summary>
		/// Empty ids and names, with a fresh dictionary.
		/// </summary>
		public SetpointTagInformation()
			: this(string.Empty, Guid.Empty, Guid.Empty, string.Empty, new Dictionary<string, object>())
		{
		}

		/// <summary>
		/// Replaced by the constructor argument. Passing null there makes every attribute getter
		/// and setter throw NullReferenceException.
		/// </summary>
		protected IDictionary<string, object> attributes = new Dictionary<string, object>();

		public SetpointTagInformation(string path, Guid id, Guid measTypeId, string name, IDictionary<string, object> attributes)
		{
			this.Id = id;
			this.MeasurementTypeId = measTypeId;
			this.Path = path;
			this.SetpointTagName = name;
			// Both names start equal and can be changed separately afterwards.
			this.InstrumentTagName = name;
			this.attributes = attributes;
		}

		/// <summary>
		/// A missing key yields null, which each property turns into its own default.
		/// </summary>
		protected object GetAttribute(string attribute)
		{
			object val = null;
			attributes.TryGetValue(attribute, out val);
			return val;
		}

		protected void SetAttribute(string attribute, object value)
		{
			attributes[attribute] = value;
		}

		/// <summary>
		/// When nothing non-null is stored and ExceptionDeviation is above 0, a setting is built
		/// and stored, so later reads return the same object. The alternate deviation is a quarter
		/// of the exception deviation: 2 gives 0.5. Assigning null stores null, which still allows
		/// the on-demand build; with deviation 0 the getter returns null.
		/// </summary>
		public IExceptionDeviation ExceptionDeviationSetting
		{
			get
			{
				var valObj = GetAttribute("EXCEPTIONDEVIATIONSETTING");
				if (valObj == null && this.ExceptionDeviation > 0)
				{
					this.SetAttribute("EXCEPTIONDEVIATIONSETTING", new RackExceptionDeviationSetting(this.ExceptionDeviation)
					{
						ExceptionMaxTimeSpanInSeconds = new TimeSpan(0, 0, this.ExceptionMaximum),
						ExceptionMinTimeSpanInSeconds = new TimeSpan(0, 0, this.ExceptionMinimum),
						IsStepValue = this.IsStep,
						AlternateExceptionDeviation = this.ExceptionDeviation / 4,
						MeasurementTypeId = this.MeasurementTypeId,
						RunningAverageSeconds = 0
					});
				}

				return (IExceptionDeviation)GetAttribute("EXCEPTIONDEVIATIONSETTING");
			}
			set
			{
				this.SetAttribute("EXCEPTIONDEVIATIONSETTING", value);
			}
		}

		public Guid Id { get; set; }
		public Guid MeasurementTypeId { get; set; }
		public string Path { get; set; }
		public string SetpointTagName { get; set; }
		public string InstrumentTagName { get; set; }
		public string ChannelType { get; set; }

		/// <summary>
		/// Derived, not stored: zero -10 and span 60 give 50.
		/// </summary>
		public float Maximum { get { return this.Zero + this.Span; } }

		/// <summary>
		/// Fixed values whose setters ignore input, so any mapping can assign these columns without
		/// effect.
		/// </summary>
		public string Selected { get { return "x"; } set { /* This is empty for extensibility purposes*/ } }
		public string NewName { get { return ""; } set { /* This is empty for extensibility purposes*/ } }
		public string ObjectType { get { return "PIPoint"; } set { /* This is empty for extensibility purposes*/ } }

		public string Description
		{
			get
			{
				var valObj = GetAttribute("descriptor");
				if (valObj != null) return valObj.ToString();
				return string.Empty;
			}
			set
			{
				this.SetAttribute("descriptor", value);
			}
		}

		public string PointSecurity
		{
			get
			{
				var valObj = GetAttribute("ptsecurity");
				if (valObj != null) return valObj.ToString();
				return string.Empty;
			}
			set
			{
				this.SetAttribute("ptsecurity", value);
			}
		}

		public string DataSecurity
		{
			get
			{
				var valObj = GetAttribute("datasecurity");
				if (valObj != null) return valObj.ToString();
				return string.Empty;
			}
			set
			{
				this.SetAttribute("datasecurity", value);
			}
		}

		public string EngineeringUnits
		{
			get
			{
				var valObj = GetAttribute("engunits");
				if (valObj != null) return valObj.ToString();
				return string.Empty;
			}
			set
			{
				this.SetAttribute("engunits", value);
			}
		}
		/// <summary>
		/// The user designated span/range between table zero and  the maximum value.
		/// </summary>
		public static float SpanDefault=100f;

		public float Span	
		{
			get
			{
				var valObj = GetAttribute("span");
				// Accepts any convertible stored value, so a boxed int or double also reads back
				// as float.
				if (valObj != null) return Convert.ToSingle(valObj);
				return SpanDefault;
			}
			set
			{
				this.SetAttribute("span", value);
			}
		}

		public float Zero
		{
			get
			{
				var valObj = GetAttribute("zero");
				if (valObj != null) return Convert.ToSingle(valObj);
				return 0f;
			}
			set
			{
				this.SetAttribute("zero", value);
			}
		}

		public float CompressionDeviation
		{
			get
			{
				var valObj = GetAttribute("compdev");
				if (valObj != null) return Convert.ToSingle(valObj);
				return 0f;
			}
			set
			{
				this.SetAttribute("compdev", value);
			}
		}

		public float ExceptionDeviation
		{
			get
			{
				var valObj = GetAttribute("excdev");
				if (valObj != null) return Convert.ToSingle(valObj);
				return 0f;
			}
			set
			{
				this.SetAttribute("excdev", value);
			}
		}

		public string Source
		{
			get
			{
				var valObj = GetAttribute("pointsource");
				if (valObj != null) return valObj.ToString();
				return string.Empty;
			}
			set
			{
				this.SetAttribute("pointsource", value);
			}
		}

		public int IsCompressing
		{
			get
			{
				var valObj = GetAttribute("compressing");
				// Convert.ToInt16 throws OverflowException for stored values outside the short
				// range.
				if (valObj != null) return Convert.ToInt16(valObj);
				return 1;
			}
			set
			{
				this.SetAttribute("compressing", value);
			}
		}

		public int IsArchiving
		{
			get
			{
				var valObj = GetAttribute("archiving");
				if (valObj != null) return Convert.ToInt16(valObj);
				return 1;
			}
			set
			{
				this.SetAttribute("archiving", value);
			}
		}

		public bool IsStep
		{
			get
			{
				var valObj = GetAttribute("step");
				if (valObj != null) return Convert.ToBoolean(valObj);
				return false;
			}
			set
			{
				this.SetAttribute("step", value);
			}
		}	
		
		public int Shutdown
		{
			get
			{
				var valObj = GetAttribute("shutdown");
				if (valObj != null) return Convert.ToInt32(valObj);
				return 0;
			}
			set
			{
				this.SetAttribute("shutdown", value);
			}
		}	
		
		public int CompressionMaximum
		{
			get
			{
				var valObj = GetAttribute("compmax");
				if (valObj != null) return Convert.ToInt32(valObj);
				// 3600 seconds applies only when no compmax value was ever set.
				return 3600;
			}
			set
			{
				this.SetAttribute("compmax", value);
			}
		}	
		
		public int ExceptionMaximum
		{
			get
			{
				var valObj = GetAttribute("excmax");
				if (valObj != null) return Convert.ToInt32(valObj);
				return 60;
			}
			set
			{
				this.SetAttribute("excmax", value);
			}
		}	
		
		public int ExceptionMinimum
		{
			get
			{
				var valObj = GetAttribute("excmin");
				if (valObj != null) return Convert.ToInt32(valObj);
				return 0;
			}
			set
			{
				this.SetAttribute("excmin", value);
			}
		}	
		
		public SetpointPointType PointType
		{
			get
			{
				var valObj = GetAttribute("pointtype");
				// Direct cast: a stored string or other incompatible object throws
				// InvalidCastException.
				if (valObj != null) return (SetpointPointType)valObj;
				return SetpointPointType.Float32;
			}
			set
			{
				this.SetAttribute("pointtype", value);
			}
		}

		public string InstrumentTag
		{
			get
			{
				var valObj = GetAttribute("instrumenttag");
				if (valObj != null) return valObj.ToString();
				return string.Empty;
			}
			set
			{
				this.SetAttribute("instrumenttag", value);
			}
		}

		public int AdapterAverageInSeconds
		{
			get
			{
				// Stored under the generic userint1 key, so that is the attribute name this value
				// is kept as.
				var valObj = GetAttribute("userint1");
				if (valObj != null) return Convert.ToInt32(valObj);
				return 0;
			}
			set
			{
				this.SetAttribute("userint1", value);
			}
		}

		public float AdapterTransientExceptionDeviation
		{
			get
			{
				var valObj = GetAttribute("userreal1");
				if (valObj != null) return Convert.ToSingle(valObj);
				return 0f;
			}
			set
			{
				this.SetAttribute("userreal1", value);
			}
		}

		/// <summary>
		/// Kept outside the attribute dictionary, so GetAttributes does not include it.
		/// </summary>
		public int RowNumber { get; set; }

		/// <summary>
		/// Returns the live dictionary, not a copy.
		/// </summary>
		public IDictionary<string, object> GetAttributes()
		{
			return this.attributes;
		}

	}
}
