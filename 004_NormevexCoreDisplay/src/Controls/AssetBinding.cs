/*
 * Provides a WPF binding that turns a bound asset, or an asset ID, into a value found by following
 * AssetPath from that asset. The binding creates its own InnerAssetConverter, and its AssetPath
 * and FormatConverter setters copy each new value into that converter. On conversion, the
 * converter hands AssetPath and the source value to PropertyResolver, which calls back into
 * Container.Provider.ResolvePath. It then optionally passes the result through FormatConverter.
 */
using Normevex.Core;
using Normevex.Core.Client.Helpers.CMS;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Setpoint.Core.Domain.CMS;

namespace Normevex.CoreDisplay.Controls
{
    public class AssetBinding : Binding
    {
        public AssetBinding()
    : base()
        {
            // The converter's AssetPath starts as null here and is filled only when the AssetPath
            // property is later assigned.
            Converter = new InnerAssetConverter();
        }
        public AssetBinding(string path, string asset_path)
            : base(path)
        {
            // OneTime mode reads the source a single time, so the path is resolved once and later
            // source changes are not picked up.
            Mode = BindingMode.OneTime;
            AssetPath = asset_path;
            Converter = new InnerAssetConverter() { AssetPath = this.AssetPath };
        }

        string assetpath = "";

        public string AssetPath
        {
            get
            {
                return assetpath;
            }
            set
            {
                assetpath = value;
                // Copies the value into the inner converter so the binding and converter use the
                // same path. Converter must still be an InnerAssetConverter for this cast to reach
                // it.
                if (Converter != null)
                    ((this.Converter as InnerAssetConverter)).AssetPath = value;
            }
        }

        IValueConverter formatConverter;

        public IValueConverter FormatConverter
        {
            get
            {
                return formatConverter;
            }
            set
            {
                formatConverter = value;
                if (Converter != null)
                    ((this.Converter as InnerAssetConverter)).FormatConverter = value;
            }
        }

        internal class InnerAssetConverter : IValueConverter
        {
            public string AssetPath { get; set; }
            public IValueConverter FormatConverter { get; set; }
            public InnerAssetConverter()
            {

            }

            static PropertyResolver.Resolver axv;

            /// <summary>
            /// Accepts three source shapes: an IParent is passed through as the owner, a Guid is
            /// wrapped in a TempParent, and any other value is parsed as a Guid from its text. Text
            /// that is not a Guid leaves rv null, and a null value throws at ToString, is logged in
            /// the catch, and also returns null.
            /// </summary>
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                object rv = null;

                try
                {

                    if (value is IParent)
                        rv = PropertyResolver.ResolveProperty(AssetPath, value, (owner, propertyName, UOM) =>
                             {
                                 return Container.Provider.ResolvePath(owner as IParent, propertyName, UOM);

                             });
                    else if (value is Guid)
                        rv = PropertyResolver.ResolveProperty(AssetPath, value, (owner, propertyName, UOM) =>
                        {
                            return Container.Provider.ResolvePath(new TempParent() { ChildId = (Guid)value }, propertyName, UOM);

                        });
                    else
                    {
                        Guid attemptedConversion;
                        if (Guid.TryParse(value.ToString(), out attemptedConversion))
                            rv = PropertyResolver.ResolveProperty(AssetPath, attemptedConversion, (owner, propertyName, UOM) =>
                            {
                                return Container.Provider.ResolvePath(new TempParent() { ChildId = attemptedConversion }, propertyName, UOM);

                            });
                    }

                    // Formatting runs only on a found value, so a failed lookup stays null rather
                    // than reaching FormatConverter.
                    if (rv != null && FormatConverter != null)
                    {
                        rv = FormatConverter.Convert(rv, targetType, parameter, culture);
                    }
                }
                catch (Exception ex)
                {
                    ex.Log("Failed to convert to visibility");
                }

                return rv;
            }

            public object ConvertBack(object value, Type targetType,
                object parameter, CultureInfo culture)
            {
                // Binding.DoNothing tells the binding engine to leave the source untouched, so
                // edits in the target are never written back.
                return DoNothing;
            }

            // A stand-in parent whose ID can be set manually, so a path can be resolved from an asset ID alone.
            class TempParent : IParent
            {
                public Guid ChildId
                {
                    get;
                    set;
                }
            }
        }
    }
}
