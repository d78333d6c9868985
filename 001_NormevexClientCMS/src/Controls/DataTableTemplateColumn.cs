/*
 * DataGrid template column whose clipboard copy formats double cell values with FormatString, two
 * decimal places by default.
 */
using System;
using Normevex.Core.Extensions;

namespace Normevex.Client.CMS.Controls
{
    using System.Windows;
    using System.Windows.Controls;
    public class DataTableTemplateColumn : DataGridTemplateColumn
    {
        public string FormatString { get; set; } = "{0:F2}";

        public override object OnCopyingCellClipboardContent(object item)
        {
            var content = base.OnCopyingCellClipboardContent(item);
            return FormatContent(content);
        }

        public object FormatContent(object content)
        {
            try
            {
                // Only boxed doubles are formatted. Other content, including null, is returned
                // unchanged. The original double is also returned when FormatString is invalid and
                // string.Format throws.
                if (content is double)
                {
                    var value = (double)content;
                    content = string.Format(FormatString, value);
                }
            }
            catch (FormatException ex)
            {
                ex.Log("Failed to format string");
            }

            return content;
        }
    }
}
