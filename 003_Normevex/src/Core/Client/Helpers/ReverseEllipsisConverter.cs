/*
 * Shortens text from the left so that its tail fits a character count passed as the converter
 * parameter, cutting at a backslash or space. A null value becomes an empty string, and failures
 * return empty.
 */
namespace Normevex.Core.Client.Helpers
{
   using System;
   using System.Windows.Data;
   using System.Windows.Controls;
   using System.Windows.Media.Animation;
   using System.Globalization;

   using Normevex.Core.Extensions;

   public class ReverseEllipsisConverter : IValueConverter
   {
      public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
      {
         string sString = value == null ? string.Empty : value.ToString();

         try
         {
            var nCharCount = System.Convert.ToInt32(parameter);

            return Reverse(sString, nCharCount);
         }
         catch (Exception ex)
         {
            ex.Log("REC failed");
         }
         finally
         {
         }
         return string.Empty;
      }

      public static string Reverse(string input, int length)
      {
         string reverseString = string.Empty;
         try
         {
            reverseString = input;
            // The cut point is the index that leaves length characters. Text that already fits is
            // returned whole.
            var maximumCount = input.Length - length;
            var indexReverseStart = maximumCount < 0 ? 0 : maximumCount;
            if (indexReverseStart == 0)
            {
               return reverseString;
            }

            if (!string.IsNullOrEmpty(input))
            {
               var ch = input[indexReverseStart];
               // Walks left to the nearest separator so no word is split. E.g. "abc def ghi" with
               // length 5 starts at index 6 ('f'), stops at the space at index 3 and returns "def
               // ghi", which is longer than 5. With no separator the walk stops at index 0, and
               // everything after the first character is kept.
               while ((ch != '\\') && (ch != ' ') && (indexReverseStart != 0))
               {
                  indexReverseStart--;
                  ch = input[indexReverseStart];
               }
               reverseString = input.Substring(indexReverseStart + 1);
            }
         }
         catch (Exception ex)
         {
            ex.Log("REC Yo");
         }
         finally
         {
         }
         return reverseString;
      }

      public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
      {
         throw new NotSupportedException();
      }
   }
}
