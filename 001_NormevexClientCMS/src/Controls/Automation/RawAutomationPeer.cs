/*
 * Builds an automation peer whose children come from walking the owner's visual tree. Each visual
 * child is matched in the order of the switch cases. A GroupItem recurses as a new raw peer. The
 * chart canvas, SafeChartAxis titles, and Fluent text box and check box internals get the
 * dedicated peers from this namespace. Any other element uses its own peer. When an element has no
 * peer, its children are spliced in flat at this level.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using Normevex.Client.CMS.Controls.Charts;

namespace Normevex.Client.CMS.Controls.Automation
{
    public class RawAutomationPeer : UIElementAutomationPeer
    {
        public RawAutomationPeer(UIElement owner) : base(owner)
        {
        }

        protected override List<AutomationPeer> GetChildrenCore()
        {
            return GetChildPeers(Owner);
        }

        private List<AutomationPeer> GetChildPeers(UIElement element)
        {
            var res = new List<AutomationPeer>();

            for (Int32 i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                var child = VisualTreeHelper.GetChild(element, i) as UIElement;
                switch (child)
                {
                    case null:
                        break;
                    case GroupItem groupItem:
                        res.Add(new RawAutomationPeer(groupItem));
                        break;
                    case Canvas canvas when canvas.Name == "PART_ChartCanvas":
                        res.Add(new ChartCanvasAutomationPeer(canvas));
                        break;
                    // Only TextBlocks created by a SafeChartAxis template count as axis titles;
                    // other text blocks fall through to default.
                    case TextBlock textBlock when textBlock.TemplatedParent is SafeChartAxis:
                        res.Add(new AxisTitleAutomationPeer(textBlock));
                        break;
                    case TextBox textBox when textBox.TemplatedParent is Fluent.TextBox:
                        // The AutomationId is read from the outer Fluent.TextBox. When none is
                        // returned, the peer gets an empty string.
                        var automationId = AutomationProperties.GetAutomationId(textBox.TemplatedParent);
                        res.Add(new FluentTextBoxAutomationPeer(textBox, automationId ?? String.Empty));
                        break;
                    // TryGetInnerGrid runs as part of the match, so a Fluent check box without an
                    // inner grid falls through to default.
                    case Fluent.CheckBox checkBox when FluentCheckBoxAutomationPeer.TryGetInnerGrid(checkBox, out var innerGrid):
                        res.Add(new FluentCheckBoxAutomationPeer(checkBox, innerGrid));
                        break;
                    default:
                        // When CreatePeerForElement returns null, recursing keeps the element's
                        // descendants visible, attached directly to this peer.
                        var peer = CreatePeerForElement(child);
                        if (peer == null)
                        {
                            res.AddRange(GetChildPeers(child));
                        }
                        else
                        {
                            res.Add(peer);
                        }

                        break;
                }
            }

            return res;
        }
    }
}
