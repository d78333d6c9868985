using System;
using System.Text;

namespace Normevex.Client.CMS.ViewModels
{
	/// <summary>
	/// Bookmarks over AF. A quick view URL has the form
	/// cms://&lt;server&gt;/&lt;dbname&gt;/&lt;assetpath&gt;?QuickView=&lt;base64url user&gt;&amp;StartTime=*-1h&amp;EndTime=*;
	/// its parts are passed on as start-up arguments that begin with the AfUrl…Parameter prefixes.
	/// </summary>
	public class AFBookmarkManager
	{
		#region Url parameters

		public const string UrlParameterQuickView = "QuickView";
		public const string UrlParameterStartTime = "StartTime";
		public const string UrlParameterEndTime = "EndTime";

		public const string AfUrlServerParameter = "Server=";
		public const string AfUrlDatabaseParameter = "Database=";
		public const string AfUrlAssetPathParameter = "AssetPath=";
		public const string AfUrlQuickViewParameter = UrlParameterQuickView + "=";
		public const string AfUrlStartTimeParameter = UrlParameterStartTime + "=";
		public const string AfUrlEndTimeParameter = UrlParameterEndTime + "=";

		#endregion

		/// <summary>
		/// Decodes base64url text ('-' and '_' for '+' and '/', padding left off) to a UTF-8
		/// string.
		/// </summary>
		public static string Base64UrlDecode(string encoded)
		{
			var base64 = encoded.Replace('-', '+').Replace('_', '/');
			base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
			return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
		}
	}
}
