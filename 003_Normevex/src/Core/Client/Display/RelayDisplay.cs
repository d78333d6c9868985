/*
 * Presents one relay as a bindable item, with its number, slot, name and configuration, and visual
 * state derived from the Status flags of the assigned Data record. Tripped, bypassed and
 * client-bypass states are read from those flags. Colours, styles, opacity and status text are
 * computed from them on each read, using resources looked up in UI.MainControl. Setting RelayData
 * forwards Status changes of the record to every derived property. Selection goes through
 * ActiveItem, which paints the number brush blue, and both RelayColor and IsSelected depend on
 * that brush.
 */
using Normevex.Core.Domain;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using ProtoBuf;
using System;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Media;
using SubSonic.SqlGeneration.Schema;

namespace Normevex.Core.Client.Display{

    [DataContract]
    public class RelayDisplay : Record, IActiveItem, INameId{

        public RelayDisplay(){
            // The number brush is assigned here only when a main control exists; otherwise it
            // stays null until ActiveItem or RelayColor sets it.
            if (UI.MainControl != null)
                RelayNumberColor = (SolidColorBrush)UI.MainControl.FindResource("RelayNotTrippedStroke");
        }

        [DataMember, SubSonicIgnore]
        public Data RelayData{
            get => relayData;
            set{
                relayData = value;
                // Each call maps a Status change on the new record to a notification for one
                // derived property; the flag properties read relayData.Status, so they need a
                // record set before they are read.
                RedirectNotification(relayData, "Status", "RelayColor");
                RedirectNotification(relayData, "Status", "RelayNumberColor");
                RedirectNotification(relayData, "Status", "RelayIsTripped");
                RedirectNotification(relayData, "Status", "RelayStyle");
                RedirectNotification(relayData, "Status", "RelayIsBypassed");
                RedirectNotification(relayData, "Status", "BypassButtonText");
                RedirectNotification(relayData, "Status", "StatusTextColor");
                RedirectNotification(relayData, "Status", "StatusText");
                RedirectNotification(relayData, "Status", "RelayOpacity");
                RedirectNotification(relayData, "Status", "StatusColor");
            }
        }

        [DataMember, SubSonicIgnore]
        public int RelayNumber{
            get => relayNumber;
            set => Set(ref relayNumber, value);
        }

        [IgnoreDataMember, ProtoIgnore, SubSonicIgnore]
        public Style RelayStyle => !RelayIsTripped
            ? (Style)UI.MainControl.FindResource("CircularGlassButton")
            : (Style)UI.MainControl.FindResource("CircularGlassButtonBright");

        [IgnoreDataMember, SubSonicIgnore]
        public double RelayOpacity{
            get{
                // Example: a configured relay is fully opaque, and an unconfigured one shows at
                // 0.5 when selected and 0.3 otherwise.
                if (IsConfigured) return 1;
                return IsSelected ? 0.5 : 0.3;
            }
        }

        [IgnoreDataMember, SubSonicIgnore, ProtoIgnore]
        public bool IsSelected{
            // Selection is inferred from the number brush being blue, which only the ActiveItem
            // setter assigns; RelayColor leaves it in place while the relay is selected.
            get{
                var isSelected = false;
                RelayNumberColor.IsNotNull().If(() => {
                    // Brushes are compared by their string form, so any solid brush of the same
                    // colour counts as selected.
                    isSelected = RelayNumberColor.ToString() == new SolidColorBrush(Colors.Blue).ToString();
                });
                return isSelected;
            }
        }

        [DataMember, SubSonicIgnore]
        public bool IsConfigured { get; set; }

        [IgnoreDataMember, SubSonicIgnore]
        public SolidColorBrush RelayNumberColor { get; set; }
        [IgnoreDataMember, SubSonicIgnore]
        public int Slot => Convert.ToInt32(SlotName);

        [DataMember, SubSonicIgnore]
        public string SlotName{
            get => slotName;
            set => Set(ref slotName, value);
        }

        [DataMember, SubSonicIgnore]
        public string RelayName{
            get => relayName;
            set => Set(ref relayName, value);
        }

        [IgnoreDataMember, SubSonicIgnore]
        public bool ActiveItem{
            get => relaySelected;
            set{
                relaySelected = value;
                if (relaySelected)
                    RelayNumberColor = new SolidColorBrush(Colors.Blue);
                else {
                    // The read is done for its side effect: with relaySelected now false, the
                    // getter puts back the tripped or not-tripped stroke on the number brush.
                    var unused = RelayColor;
                }
                // Both notifications are raised on selection and on deselection, so number colour
                // and opacity refresh either way.
                Notify("RelayNumberColor");
                Notify("RelayOpacity");
            }
        }

        [IgnoreDataMember, SubSonicIgnore]
        public SolidColorBrush RelayColor{
            // This getter also sets RelayNumberColor when the relay is not selected and raises its
            // change, so reading it keeps a blue selection brush.
            get{
                SolidColorBrush color;
                if (RelayIsTripped.Equals(true)) {
                    color = (SolidColorBrush)UI.MainControl.FindResource("RelayTrippedBrush");
                    if (!relaySelected)
                        RelayNumberColor = (SolidColorBrush)UI.MainControl.FindResource("RelayTrippedStroke");
                }
                else {
                    color = (SolidColorBrush)UI.MainControl.FindResource("TransparentBrush");
                    if (!relaySelected)
                        RelayNumberColor = (SolidColorBrush)UI.MainControl.FindResource("RelayNotTrippedStroke");
                }
                Notify("RelayNumberColor");
                return color;
            }
        }

        [IgnoreDataMember, SubSonicIgnore]
        public Color StatusColor{
            get{
                var colorBrush = Colors.Transparent;
                if (RelayIsTripped)
                    colorBrush = Colors.Red;
                return colorBrush;
            }
        }

        [IgnoreDataMember, SubSonicIgnore]
        public string StatusText{
            get {
                // The checks run in this order: not configured, then tripped, then bypassed, else
                // not tripped; a configured relay that is both tripped and bypassed therefore
                // shows IsTripped.
                if (!IsConfigured)
                    return statusText = StringTable.Get("NotConfigured");
                if (RelayIsTripped)
                    return statusText = StringTable.Get("IsTripped");
                return statusText = RelayIsBypassed ? StringTable.Get("Bypass") : StringTable.Get("NotTripped");
            }
            // The setter only changes the cached field, which the next get overwrites.
            set => statusText = value;
        }

        [IgnoreDataMember, SubSonicIgnore]
        public SolidColorBrush StatusTextColor {
            get{
                var brush = new SolidColorBrush(Colors.White);
                if (StatusColor.Equals(Colors.Yellow)) brush = new SolidColorBrush(Colors.Black);
                return brush;
            }
        }

        [IgnoreDataMember, SubSonicIgnore]
        public string BypassButtonText => StringTable.Get(ClientBypassEnabled ? "DisableBypass" : "EnableBypass");

        [IgnoreDataMember, SubSonicIgnore]
        public bool ClientBypassEnabled {
            // These three flag properties take their state only from RelayData, because their
            // setters do nothing.
            get { return EnumExtensions.HasFlag(relayData.Status, RelayDataStatus.ClientBypass); }
            set { }
        }

        [IgnoreDataMember, SubSonicIgnore]
        public bool RelayIsBypassed {
            get { return EnumExtensions.HasFlag(relayData.Status, RelayDataStatus.Bypass); }
            set { }
        }

        [IgnoreDataMember, SubSonicIgnore]
        public bool RelayIsTripped {
            get { return EnumExtensions.HasFlag(relayData.Status, RelayDataStatus.IsTripped); }
            set { }
        }

        #region INameId Members

        public string NameId{
            get {
                // The getter resets the field before returning, so NameId always reads
                // "RelayDisplay", whatever value was set.
                NameId = "RelayDisplay";
                return nameId;
            }
            set => nameId = value;
        }

        #endregion

        protected override IQueryableRecord GetQuery(){
			return new RecordQuery<RelayDisplay>(this);
		}

        private string slotName = string.Empty;
        private Data relayData;
        private int relayNumber;
        private string relayName = string.Empty;
        private bool relaySelected;
        private string statusText = string.Empty;
        private string nameId = string.Empty;
    }
}
