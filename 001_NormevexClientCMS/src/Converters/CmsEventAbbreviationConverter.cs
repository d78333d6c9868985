using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Linq;

namespace Normevex.Client.CMS.Converters
{
	/// <summary>
	/// Provides a character abbreviation of a specified value based on the first two words of the proposed content.
	/// For example, a value of "State Event" would return "SE".
	/// </summary>
	public class CmsEventAbbreviationConverter : IValueConverter
	{
		/// <summary>
		/// A simple cache dictionary that stores commonly utilised or expensively-calculated abbreviation content to prevent further need for calculation on conversion.
		/// </summary>
		private static readonly Dictionary<string, string> abbreviationCache = new Dictionary<string, string>();

		/// <see cref="IValueConverter.Convert"/>
		/// <remarks> If 'value' is NOT a 'string' object, return DependencyProperty.UnsetValue which results in the binding being ignored. </remarks>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Non-string values, null included, leave the binding unchanged.
			if (!(value is string stringContent))
			{
				return DependencyProperty.UnsetValue;
			}

			// The cache is static and shared by all instances, grows without bound, and is keyed
			// by the untrimmed input.
			if (abbreviationCache.TryGetValue(stringContent, out var cachedContent))
			{
				return cachedContent; 
			}

			var newContent = "";
			// Splitting on single spaces yields empty entries for repeated spaces, so empty words
			// are filtered out below.
			var splitContent = stringContent.Trim().Split(' ');

			// Take at most the first two non-empty words and append the upper-cased first character of each.
			foreach (var word in splitContent.Where(w => w.Length >= 1).Take(2))
			{
				newContent += char.ToUpper(word[0]);
			}
			
			// Cache and provide the capitalised abbreviation.
			abbreviationCache.Add(stringContent, newContent);
			// Text with no words, such as "   ", caches and returns an empty string; one word
			// gives one letter.
			return newContent;
		}

		/// <see cref="IValueConverter.ConvertBack"/>
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return DependencyProperty.UnsetValue;
		}
	}
}
