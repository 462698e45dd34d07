/*
 * Turns a language code into that language's native display name for MAUI bindings.
 */
using System;
using System.Globalization;
using Microsoft.Maui.Controls;

namespace LanriRix.Maui;

public sealed class LanguageNameConverter : IValueConverter
{
   public object Convert(object value, Type targetType,
      object parameter, CultureInfo culture)
   {
      // Null becomes "en", and "pt" becomes "pt-BR".
      var code = value?.ToString() == "pt" ? "pt-BR" : value?.ToString() ?? "en";
      try
      {
         return CultureInfo.GetCultureInfo(code).NativeName;
      }
      catch (CultureNotFoundException)
      {
         // Unknown codes are shown as given.
         return value?.ToString() ?? "";
      }
   }

   public object ConvertBack(object value, Type targetType,
      object parameter, CultureInfo culture)
   {
      // One-way only.
      throw new NotSupportedException();
   }
}
