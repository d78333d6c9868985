/*
 * Exposes a WPF user control's bindable inputs as dependency properties: tree locations, point and
 * asset records, all locations, selected assets, two attribute collections and a
 * channel-visibility flag. Each property pairs a DependencyProperty field registered against this
 * type with a CLR wrapper that only forwards to GetValue and SetValue. The XAML markup and the
 * hosting view bind through these properties, and the constructor just loads that markup. No
 * property has a coerce or change callback, so setting one only stores the value.
 */
using Normevex.Client.CMS.ViewModels;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Model;
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace Normevex.Client.CMS.Windows
{
    /// <summary>
    /// Interaction logic for AssetNavigatorSelector.xaml
    /// </summary>
    public partial class AssetNavigatorSelector : UserControl
    {
        /// <summary>
        /// Registered with no metadata, so the value is null until a host sets or binds it. The
        /// same holds for every property here except ShowChannels.
        /// </summary>
        public static readonly DependencyProperty AssetsTreeProperty =
            DependencyProperty.Register(nameof(AssetsTree), typeof(ObservableCollection<TreeLocation>), typeof(AssetNavigatorSelector));

        public static readonly DependencyProperty PointsProperty =
            DependencyProperty.Register(nameof(Points), typeof(ObservableCollection<Record>), typeof(AssetNavigatorSelector));

        public static readonly DependencyProperty AllPointsProperty =
            DependencyProperty.Register(nameof(AllPoints), typeof(ObservableCollection<Location>), typeof(AssetNavigatorSelector));

        public static readonly DependencyProperty AssetsProperty =
            DependencyProperty.Register(nameof(Assets), typeof(ObservableCollection<Record>), typeof(AssetNavigatorSelector));

        /// <summary>
        /// The registered name is "ShowChannels", and bindings use that name; the field name is
        /// only the CLR handle. PropertyMetadata(true) shows channels by default when nothing is
        /// bound.
        /// </summary>
        public static readonly DependencyProperty ShowChannelsBindingProperty =
            DependencyProperty.Register(nameof(ShowChannels), typeof(Boolean), typeof(AssetNavigatorSelector), new PropertyMetadata(true));

        /// <summary>
        /// The control never creates this collection itself, so a host must supply it. The getter
        /// returns whatever instance was bound, which may be null.
        /// </summary>
        public static readonly DependencyProperty SelectedAssetsBindingProperty =
           DependencyProperty.Register(nameof(SelectedAssets), typeof(ObservableCollection<Record>), typeof(AssetNavigatorSelector));

        public static readonly DependencyProperty ContextAssetPropertiesBindingProperty =
           DependencyProperty.Register(nameof(ContextAssetAttributes), typeof(Core.Client.ManualObservableCollection<Core.Domain.AssetAttribute>), typeof(AssetNavigatorSelector));

        public static readonly DependencyProperty ContextAssetQuickViewAttributesBindingProperty =
          DependencyProperty.Register(nameof(ContextAssetQuickViewAttributes), typeof(Core.Client.ManualObservableCollection<Core.Domain.AssetAttribute>), typeof(AssetNavigatorSelector));

        public ObservableCollection<TreeLocation> AssetsTree
        {
            // WPF rejects values of a type other than the one registered, so this cast holds for
            // any stored value, including null.
            get => (ObservableCollection<TreeLocation>)GetValue(AssetsTreeProperty);
            // Bindings and XAML call SetValue directly and skip this setter, so logic added here
            // would not run for bound values.
            set => SetValue(AssetsTreeProperty, value);
        }

        public ObservableCollection<Record> Points
        {
            get => (ObservableCollection<Record>)GetValue(PointsProperty);
            set => SetValue(PointsProperty, value);
        }

        public ObservableCollection<Location> AllPoints
        {
            get => (ObservableCollection<Location>)GetValue(AllPointsProperty);
            set => SetValue(AllPointsProperty, value);
        }

        public ObservableCollection<Record> Assets
        {
            get => (ObservableCollection<Record>)GetValue(AssetsProperty);
            set => SetValue(AssetsProperty, value);
        }

        public bool ShowChannels
        {
            // Unboxing is safe without a null check because the default of true means there is
            // always a bool stored.
            get => (bool)GetValue(ShowChannelsBindingProperty);

            set => SetValue(ShowChannelsBindingProperty, value);
        }

        public ObservableCollection<Record> SelectedAssets
        {
            get => (ObservableCollection<Record>)GetValue(SelectedAssetsBindingProperty);

            set => SetValue(SelectedAssetsBindingProperty, value);
        }

        public Core.Client.ManualObservableCollection<Core.Domain.AssetAttribute> ContextAssetAttributes
        {
            get => (Core.Client.ManualObservableCollection<Core.Domain.AssetAttribute>)GetValue(ContextAssetPropertiesBindingProperty);

            set => SetValue(ContextAssetPropertiesBindingProperty, value);
        }

        public Core.Client.ManualObservableCollection<Core.Domain.AssetAttribute> ContextAssetQuickViewAttributes
        {
            get => (Core.Client.ManualObservableCollection<Core.Domain.AssetAttribute>)GetValue(ContextAssetQuickViewAttributesBindingProperty);

            set => SetValue(ContextAssetQuickViewAttributesBindingProperty, value);
        }

        public AssetNavigatorSelector()
        {
            InitializeComponent();
        }
    }
}
