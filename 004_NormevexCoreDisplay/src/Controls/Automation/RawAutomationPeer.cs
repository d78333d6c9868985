/*
 * Exposes an element's visual descendants to UI Automation by walking the visual tree. Each
 * UIElement child that yields a peer becomes a child peer. A child that yields no peer is passed
 * through, and its own descendants take its place. GroupItem children get another
 * RawAutomationPeer, so grouping containers are walked the same way. Visual children that are not
 * UIElements are skipped along with their subtrees.
 */
namespace Normevex.CoreDisplay.Controls.Automation
{
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Automation.Peers;
    using System.Windows.Controls;
    using System.Windows.Media;

    /// <summary>
    /// Automation peer that reports the owner's visual descendants as its children.
    /// </summary>
    public class RawAutomationPeer : UIElementAutomationPeer
    {
        public RawAutomationPeer(UIElement owner)
            : base(owner)
        {
        }

        /// <summary>
        /// Returns a fresh list on each call, filled by a recursive walk that starts at the owner.
        /// </summary>
        protected override List<AutomationPeer> GetChildrenCore()
        {
            var children = new List<AutomationPeer>();
            children.AddRange(GetChildPeers(Owner));
            return children;
        }

        private IEnumerable<AutomationPeer> GetChildPeers(UIElement element)
        {
            var newPeers = new List<AutomationPeer>();
            for (int index = 0; index < VisualTreeHelper.GetChildrenCount(element); ++index)
            {
                UIElement child = VisualTreeHelper.GetChild(element, index) as UIElement;
                if (child != null)
                {
                    AutomationPeer newPeer;
                    if (child is GroupItem)
                    {
                        newPeer = new RawAutomationPeer(child);
                    }
                    else
                    {
                        newPeer =
                            UIElementAutomationPeer.CreatePeerForElement(child);
                    }

                    // For example, owner → element without a peer → TextBlock makes the TextBlock
                    // a direct child.
                    if (newPeer == null)
                    {
                        newPeers.AddRange(GetChildPeers(child));
                    }
                    else
                    {
                        newPeers.Add(newPeer);
                    }
                }
            }

            return newPeers;
        }
    }
}
