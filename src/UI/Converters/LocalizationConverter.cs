using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using Avalonia.Data.Converters;

namespace BeldeBex.UI.Converters
{
    /// <summary>
    /// Gives every text of the launcher from Locales/{language}.json: the current UI language's
    /// file, English where that language has none, and the key itself where no string is found.
    /// In XAML the key is the ConverterParameter.
    /// </summary>
    public class LocalizationConverter : IValueConverter
    {
        private static readonly Dictionary<string, string> _strings =
            _LoadStrings(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName) ?? _LoadStrings("en")!;

        public static string Convert(string key)
        {
            return _strings.TryGetValue(key, out string? text) ? text : key;
        }

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return Convert(parameter as string ?? "");
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        private static Dictionary<string, string>? _LoadStrings(string language)
        {
            using Stream? stream = typeof(LocalizationConverter).Assembly.GetManifestResourceStream($"BeldeBex.Locales.{language}.json");
            return stream is null ? null : JsonSerializer.Deserialize<Dictionary<string, string>>(stream);
        }
    }
}
