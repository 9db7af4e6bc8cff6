/*
 * Adds a language selector and an attribution badge to a WPF window and translates the window's
 * visible text in place. Attach wraps the window's content in a Grid and overlays a panel at the
 * top right. The chosen language is saved to a per-user text file and reapplied when the window
 * loads. Apply walks the logical tree and keeps each element's original text in its Tag, so every
 * switch translates from the original and not from an earlier translation.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Velbelix.PortMapping.Shared;

namespace Velbelix.RemoteDsk.UI;

public static class WpfLocalization
{
    private static readonly string LanguagePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "VELBELIX", "RemoteDsk", "language.txt");

    private sealed record LocalizationOriginal(string Value);

    public static void Attach(Window window)
    {
        if (window.Content is not UIElement content)
            return;

        var root = new Grid();
        // An element can have only one logical parent, so the content is detached first; adding it
        // to the Grid while the window still owns it would throw.
        window.Content = null;
        root.Children.Add(content);

        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 10, 14, 0)
        };

        var attribution = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(14, 35, 65)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(44, 103, 170)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(9, 5, 9, 5),
            Margin = new Thickness(0, 0, 8, 0),
            Cursor = Cursors.Hand,
            ToolTip = "https://vendor.example"
        };
        attribution.Child = new TextBlock
        {
            Text = "🇺🇦  Зроблено в Україні",
            Foreground = new SolidColorBrush(Color.FromRgb(116, 187, 255)),
            FontSize = 11,
            FontWeight = FontWeights.SemiBold
        };
        // UseShellExecute makes the operating system open the address in the default browser.
        attribution.MouseLeftButtonUp += (_, _) => Process.Start(new ProcessStartInfo("https://vendor.example") { UseShellExecute = true });
        // The int casts tie SelectedIndex to UiLanguage values, so the item order must match the
        // enum's numbering.
        var selector = new ComboBox { Width = 112, Height = 28, ItemsSource = new[] { "English", "Deutsch", "Українська" }, SelectedIndex = (int)Load(), ToolTip = "Language / Sprache / Мова" };
        selector.SelectionChanged += (_, _) =>
        {
            // SelectedIndex is -1 when nothing is selected, and Math.Max maps that to value 0.
            var language = (UiLanguage)Math.Max(0, selector.SelectedIndex);
            Save(language);
            Apply(window, language);
        };

        panel.Children.Add(attribution);
        panel.Children.Add(selector);
        // The high z-index keeps the panel above the wrapped content, which shares the same Grid
        // cell.
        Panel.SetZIndex(panel, 1000);
        root.Children.Add(panel);
        window.Content = root;

        // Loaded fires after the tree is built, so the saved language reaches every element,
        // including the badge's own TextBlock.
        window.Loaded += (_, _) => Apply(window, Load());
    }

    private static void Apply(DependencyObject root, UiLanguage language)
    {
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
            Apply(child, language);

        // Only string content is captured. A Tag already holding other data is replaced, and text
        // that code changes after the first capture is not picked up.
        if (root is TextBlock textBlock && textBlock.Tag is not LocalizationOriginal)
            textBlock.Tag = new LocalizationOriginal(textBlock.Text);
        if (root is ContentControl control && control.Content is string text && control.Tag is not LocalizationOriginal)
            control.Tag = new LocalizationOriginal(text);

        if (root is TextBlock translatedTextBlock && translatedTextBlock.Tag is LocalizationOriginal textOriginal)
            translatedTextBlock.Text = UiLocalization.Translate(textOriginal.Value, language);
        if (root is ContentControl translatedControl && translatedControl.Tag is LocalizationOriginal controlOriginal)
            translatedControl.Content = UiLocalization.Translate(controlOriginal.Value, language);
    }

    private static UiLanguage Load()
    {
        try
        {
            // A missing or unreadable file, or text that TryParse rejects, gives English.
            return Enum.TryParse<UiLanguage>(File.ReadAllText(LanguagePath), out var language)
                ? language
                : UiLanguage.English;
        }
        catch
        {
            return UiLanguage.English;
        }
    }

    private static void Save(UiLanguage language)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(LanguagePath)!);
        File.WriteAllText(LanguagePath, language.ToString());
    }
}
