/*
 * Selects a WPF DataTemplate for a database menu item by resource lookup from the container, with
 * "RecentDatabaseMenu" as the fallback. Items whose Type is OSIPI or CMSFILE are looked up by type
 * name plus Append, and all others by DatabaseName plus Append. The item is read dynamically, and
 * lookup errors are logged before the fallback is returned.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;

#pragma warning disable 659  // ignore missing GetHashCode
namespace Normevex.Core.Client.Helpers
{
    /// <summary>
    /// Template selector to get resource dictionary for menu: 
    /// Type of OSIPI : template found by database type
    /// Type of CMSFILE : template found by database type
    /// Other database : template found by database name
    /// </summary>
    public class DatabaseMenuTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Suffix added to each lookup key; for example, Type OSIPI with Append "Menu" looks up
        /// "OSIPIMenu".
        /// </summary>
        public string Append { get; set; }

        public DatabaseMenuTemplateSelector() {
            // Empty by default, so the keys are the bare type or database name.
            Append = string.Empty;
        }
        
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            var FE = container as FrameworkElement;
            // Fallback, kept whenever no specific key resolves.
            var template = (DataTemplate)FE.TryFindResource("RecentDatabaseMenu");
            
            try
            {
                if (item == null) {
                    return template;
                }
                // The item is read through dynamic binding, so an item lacking Type or
                // DatabaseName throws at runtime, and the inner catch handles it.
                dynamic menuitem = item;
                if (!FE.IsNull())
                {
                    try
                    {
                        //DatabaseType is osipi or cmsfile
                        if (menuitem.Type == DatabaseType.OSIPI || menuitem.Type == DatabaseType.CMSFILE)
                        {
                            var menuitemdata = FE.TryFindResource(menuitem.Type.ToString() + Append);
                            // TryFindResource yields null for a missing key, which leaves the
                            // fallback in place.
                            if (menuitemdata != null)
                            {
                                template = (DataTemplate)menuitemdata;
                            }
                        }
                        else
                        {
                            var menuitemdata = FE.TryFindResource(menuitem.DatabaseName.ToString() + Append);
                            if (menuitemdata != null)
                            {
                                template = (DataTemplate)menuitemdata;
                            }
                        }
                        return template;
                    }
                    catch (Exception ex)
                    {
                        // After this warning, execution falls through to the final return of the
                        // fallback.
                        Log.AtWarning("Data Template Not Found (" + item + ") with error " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the inner block and logs them, then returns the
                // fallback.
                ex.Log("DataTemplate Not found");
            }
            return template;
        }
    }
}
