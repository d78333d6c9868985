/*
 * Overrides an element's automation name and class name while keeping RawAutomationPeer's
 * visual-tree child walking. A null argument falls back to the base peer's value.
 */
using System;
using System.Windows;
using System.Windows.Automation.Peers;
using Normevex.CoreDisplay.Controls.Automation;

namespace Normevex.Client.CMS.Controls.Automation
{
    public class CustomAutomationPeer : RawAutomationPeer
    {
        private readonly String className;
        private readonly String elementName;

        public CustomAutomationPeer(UIElement owner, String className = null, String elementName = null) : base(owner)
        {
            this.className = className;
            this.elementName = elementName;
        }

        /// <summary>
        /// StateMarkerLabel passes its Text as the name. InspectableInvisibleWrapper passes its
        /// Name positionally, so it becomes the class name instead.
        /// </summary>
        protected override string GetNameCore()
        {
            return elementName ?? base.GetNameCore();
        }

        protected override string GetClassNameCore()
        {
            return className ?? base.GetClassNameCore();
        }
    }
}
