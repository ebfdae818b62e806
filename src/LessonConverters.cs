/*
 * WPF value converters for lesson views: one shows a timestamp as local HH:mm, one formats a
 * file's size in decimal megabytes with its download state, and one collapses blank status text.
 * All of them work one way only, since ConvertBack returns Binding.DoNothing.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace PomocZdalna.Nauczyciel;

/// <summary>
/// Mapuje znacznik czasu serwera przechowywany jako UTC na lokalną godzinę.
/// </summary>
public sealed class LessonLocalTimeConverter : IValueConverter
{
    /// <summary>
    /// Input that is not a DateTime gives an empty string; ToLocalTime treats a Kind of Unspecified
    /// as UTC.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is DateTime timestamp ? timestamp.ToLocalTime().ToString("HH:mm", culture) : "";

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        Binding.DoNothing;
}

public sealed class LessonFileDetailsConverter : IValueConverter
{
    /// <summary>
    /// For example, 2500000 bytes shows as 2.50 MB, with the decimal separator taken from the
    /// current culture by the interpolation.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is LessonFile file ? $"{file.Size / 1_000_000.0:F2} MB  ·  {(file.Downloaded ? "Pobrano" : "Do pobrania")}" : "";

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        Binding.DoNothing;
}

/// <summary>Ukrywa puste statusy.</summary>
internal sealed class LessonStatusVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        string.IsNullOrWhiteSpace(value as string) ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
