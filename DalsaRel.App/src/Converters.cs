/*
 * Two one-way-oriented binding converters: one turns an enum value into a bool by comparing its
 * text with the binding parameter, and the other turns a preset kind or group name into an
 * upper-case label in the current localization culture.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using DalsaRel.Core;

namespace DalsaRel.App;

public sealed class EnumEqualsConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => Equals(value?.ToString(), parameter?.ToString());

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a true value parses the parameter into the target enum type; false yields
        // Binding.DoNothing, so clearing a radio option leaves the bound value untouched.
        if (value is bool b && b && parameter is string s)
            return Enum.Parse(targetType, s);
        return Binding.DoNothing;
    }
}

public sealed class KindNameConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A non-empty string passes through as the group name, an empty string gets the main group
        // label, and any other value becomes empty.
        string name = value switch
        {
            PresetKind.Video => Loc.T("opt.kind.video"),
            PresetKind.Audio => Loc.T("opt.kind.audio"),
            PresetKind.Image => Loc.T("opt.kind.image"),
            string s when s.Length > 0 => s,
            string => Loc.T("group.main"),
            _ => "",
        };
        return name.ToUpper(Loc.Culture);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
