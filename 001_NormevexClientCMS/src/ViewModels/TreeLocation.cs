/*
 * Wraps a Location in a tree node whose tri-state TreeSelection (true, false, or null for partly
 * selected) spreads down to children and is recomputed up through ancestors. SetTreeSelection does
 * the work: it stores the value, optionally copies non-null values to the wrapped location's
 * IsSelected, flags whether that wrapped location differs, and then recurses. Calls toward
 * children only go down and calls toward parents only go up, so a change never bounces back. When
 * the caller defers wrapped updates, the node where the change began raises
 * InvokeUpdateWrappedLocation instead.
 */
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core;
using Setpoint.Core;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Normevex.Client.CMS.ViewModels
{
    public class TreeLocation : Location
    {
        #region Fields
        private bool? treeSelection = false;
        private bool isItemSelected;
        private bool isExpanded;
        #endregion

        #region Properties
        public bool IsItemSelected
        {
            get { return isItemSelected; }
            set { Set(ref isItemSelected, value); }
        }

        public bool IsExpanded
        {
            get { return isExpanded; }
            set { Set(ref isExpanded, value); }
        }

        /// <summary>
        /// Children are reached through this collection and parents through ParentLocation, so
        /// whoever builds the tree must set both sides, or propagation stops at the gap.
        /// </summary>
        public ObservableCollection<TreeLocation> ChildTreeLocations { get; set; } = new ObservableCollection<TreeLocation>();

        /// <summary>
        /// The setter passes false for updateWrappedLocation, so no node in the cascade writes
        /// WrappedLocation.IsSelected. Instead the originating node raises
        /// InvokeUpdateWrappedLocation, and each node's WrappedLocationNeedUpdate shows which
        /// wrapped locations differ.
        /// </summary>
        public bool? TreeSelection
        {
            get { return treeSelection; }
            set { SetTreeSelection(value, UpdateDirections.Both, false); }
        }

        public bool WrappedLocationNeedUpdate { get; set; }

        public static string TTACompressorMapTemplate { get { return Strings.TemplateName_Element_TTA_Compressor_Map; } }
        #endregion

        public event Action InvokeUpdateWrappedLocation;

        #region Methods
        public void SetTreeSelection(bool? value, UpdateDirections updateDirection = UpdateDirections.Both, bool updateWrappedLocation = true)
        {
            // Cleared first so that a true left from an earlier call does not survive when the
            // value is null or there is no wrapped location.
            WrappedLocationNeedUpdate = false;
            var setNewValueResult = Set(ref treeSelection, value);

            // A null (partial) state is never copied to the wrapped location, which keeps its last
            // true or false.
            if (WrappedLocation != null && value != null)
            {
                setNewValueResult |= WrappedLocation.IsSelected != value.Value;
                // Only locations accepted by IsPointLocation, IsMeasurementLocation or
                // IsTTALocation are flagged, and other types keep the flag false even when their
                // selection changes.
                WrappedLocationNeedUpdate = setNewValueResult && (IsPointLocation(WrappedLocation) || IsMeasurementLocation(WrappedLocation) || IsTTALocation(WrappedLocation));
                if (updateWrappedLocation)
                {
                    WrappedLocation.IsSelected = value.Value;
                }
            }

            // Point and RegularMeasurement wrapped locations end propagation, so neither children
            // nor ancestors are updated from here. UpdateChildren likewise never pushes a parent's
            // value into children of these two types.
            if (IsMeasurementLocation(WrappedLocation))
            {
                if (!updateWrappedLocation)
                {
                    InvokeUpdateWrappedLocation?.Invoke();
                }

                return;
            }

            switch (updateDirection)
            {
                // Only this case and the measurement branch raise the event, and recursive calls
                // always pass Up or Down, so one change from the setter raises it once.
                case UpdateDirections.Both:
                    UpdateChildren(updateWrappedLocation);
                    UpdateAncestors(updateWrappedLocation);
                    if (!updateWrappedLocation)
                    {
                        InvokeUpdateWrappedLocation?.Invoke();
                    }

                    break;
                case UpdateDirections.Up:
                    UpdateAncestors(updateWrappedLocation);
                    break;
                case UpdateDirections.Down:
                    UpdateChildren(updateWrappedLocation);
                    break;
                case UpdateDirections.None:
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(updateDirection));
            }
        }

        private static bool IsMeasurementLocation(Location location)
        {
            if (location != null)
            {
                NormevexAFElementType type = location.AssetType;
                return type == NormevexAFElementType.Point || type == NormevexAFElementType.RegularMeasurement;
            }
            return false;
        }

        private static bool IsPointLocation(Location location)
        {
            if (location != null)
            {
                NormevexAFElementType type = location.AssetType;
                return type == NormevexAFElementType.Attribute || type == NormevexAFElementType.MappedPiTag;
            }
            return false;
        }

        private bool IsTTALocation(Location location)
        {
            return location != null && location.AssetType == NormevexAFElementType.Location && location.Template == TTACompressorMapTemplate;
        }

        public TreeLocation ParentLocation { get; set; }

        public Location WrappedLocation { get; set; }

        /// <summary>
        /// Only these container-like types can become true or partial from their children, and
        /// GetSelectionState forces any other parent to false.
        /// </summary>
        private bool SupportMoreSelectionStates()
        {
            return AssetType == NormevexAFElementType.Location ||
                AssetType == NormevexAFElementType.Folder ||
                AssetType == NormevexAFElementType.ControlBand ||
                AssetType == NormevexAFElementType.BandRow ||
                AssetType == NormevexAFElementType.Calculation || 
                AssetType == NormevexAFElementType.MemoResource;
        }
        #endregion

        #region Child Methods
        
        private void UpdateChildren(bool invokeUpdateMany = false)
        {
            foreach (var child in ChildTreeLocations)
            {
                var type = child.AssetType;
                var isPointOrMeasurement = type == NormevexAFElementType.Point ||
                    type == NormevexAFElementType.RegularMeasurement;

                if (!isPointOrMeasurement)
                {
                    child.SetTreeSelection(treeSelection, UpdateDirections.Down, invokeUpdateMany);
                }
            }
        }
        #endregion

        #region Parent Methods
        private void UpdateAncestors(bool invokeUpdateMany = false)
        {
            if (ParentLocation == null) return;
            // The parent's state is recomputed from all its children and pushed Up, so each
            // ancestor is re-evaluated in turn up to the root.
            ParentLocation.SetTreeSelection(GetSelectionState(ParentLocation), UpdateDirections.Up, invokeUpdateMany);
        }

        private static bool? GetSelectionState(TreeLocation location)
        {
            if (!location.SupportMoreSelectionStates())
            {
                return false;
            }

            // Example: children true,true give true, and false,false give false. Children
            // true,false or null,false give null, because GetValueOrDefault(true) counts a partial
            // child as selected in Any.
            if (location.ChildTreeLocations.All(c => c.TreeSelection.GetValueOrDefault()))
            {
                return true;
            }

            var containsTrue = location.ChildTreeLocations.Any(c => c.TreeSelection.GetValueOrDefault(true));
            return containsTrue ? null : new bool?(false);
        }

        public enum UpdateDirections
        {
            Both,
            Up,
            Down,
            None
        }
        #endregion
    }
}
