/*
 * Chooses the menu template for a database item, starting from the "RecentDatabaseMenu" resource
 * found from the container. Server and Remote databases look up a resource named after their type
 * plus Append, and any other database uses its DatabaseName plus Append. A key that is not found
 * keeps the default.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Normevex.Core;
using Normevex.Core.Domain.CMS;

namespace Normevex.Client.CMS.Converters
{
	public class DatabaseMenuTemplateSelector : DataTemplateSelector
	{
		public string Append { get; set; } = string.Empty;

		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			var control = container as FrameworkElement;
			var template = (DataTemplate)control?.TryFindResource("RecentDatabaseMenu");
			if (control == null || !(item is Database database))
			{
				return template;
			}
			try
			{
				if (database.Type == DatabaseType.Server
					|| database.Type == DatabaseType.Remote)
				{
					var databaseType = database.Type;

					var resource =
						control.TryFindResource(databaseType.ToString() + Append);
					if (resource != null)
					{
						template = (DataTemplate)resource;
					}
				}
				else
				{
					var resource = control.TryFindResource(database.DatabaseName + Append);
					if (resource != null)
					{
						template = (DataTemplate)resource;
					}
				}
			}
			catch (Exception e)
			{
				// A resource that is not a DataTemplate makes the cast throw; the warning is
				// logged and the default template is returned.
				Log.AtWarning($"Data Template Not Found ({item}) with error {e}");
			}
			return template;
		}
	}
}
