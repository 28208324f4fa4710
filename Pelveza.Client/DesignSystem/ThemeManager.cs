using System;
using System.Windows;

namespace Pelveza.Client.DesignSystem;

public enum AppTheme
{
    Light,
    Dark,
}

/// <summary>
/// Swaps the active brush palette by replacing the theme dictionary in
/// <c>Application.Current.Resources</c>.
/// </summary>
public static class ThemeManager
{
    private const string LightSource = "pack://application:,,,/Pelveza.Client.DesignSystem;component/Theme/Brushes.Light.xaml";
    private const string DarkSource = "pack://application:,,,/Pelveza.Client.DesignSystem;component/Theme/Brushes.Dark.xaml";

    /// <summary>
    /// Starts as Light, the enum default, until Apply runs, so Toggle before any Apply goes to
    /// Dark.
    /// </summary>
    public static AppTheme Current { get; private set; }

    /// <summary>
    /// Replaces the current theme merged dictionary with the requested palette,
    /// preserving any other entries.
    /// </summary>
    public static void Apply(AppTheme theme)
    {
        var app = Application.Current;
        // With no running application nothing changes, not even Current.
        if (app is null) { return; }

        var replacement = new ResourceDictionary
        {
            Source = new Uri(theme == AppTheme.Dark ? DarkSource : LightSource),
        };

        // Swap the first theme brush dictionary found in the merged dictionary tree.
        if (!TrySwap(app.Resources, replacement))
        {
            // Not found anywhere — just append at application root.
            app.Resources.MergedDictionaries.Add(replacement);
        }

        Current = theme;
    }

    /// <summary>Toggles between Light and Dark.</summary>
    public static void Toggle() => Apply(Current == AppTheme.Dark ? AppTheme.Light : AppTheme.Dark);

    /// <summary>
    /// Recursively searches the dictionary tree for one that came from the design
    /// system theme folder and swaps it in place. Returns whether a replacement
    /// happened.
    /// </summary>
    private static bool TrySwap(ResourceDictionary parent, ResourceDictionary replacement)
    {
        var children = parent.MergedDictionaries;
        for (var i = 0; i < children.Count; i++)
        {
            if (IsThemeBrushDictionary(children[i]))
            {
                // Removing and inserting at the same index keeps the palette's position among its
                // siblings, so dictionaries merged after it still take precedence over its
                // brushes.
                children.RemoveAt(i);
                children.Insert(i, replacement);
                return true;
            }

            // Depth-first: a nested theme dictionary is found before later siblings, and only the
            // first match anywhere is replaced.
            if (TrySwap(children[i], replacement))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Matches by file name in the source URI, so any dictionary loaded from a Brushes.Light or
    /// Brushes.Dark file counts, whatever its folder or casing.
    /// </summary>
    private static bool IsThemeBrushDictionary(ResourceDictionary d)
        => d.Source != null
           && (d.Source.OriginalString.Contains("Brushes.Light", StringComparison.OrdinalIgnoreCase)
               || d.Source.OriginalString.Contains("Brushes.Dark", StringComparison.OrdinalIgnoreCase));
}
