using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.IO.Path;

namespace NewLauncherBRINOLIO;

/// <summary>
/// Draws each theme's season decoration and, for <c>--export-templates</c>, renders every theme and
/// preview state to a PNG.
/// </summary>
public static class LauncherTemplateExporter
{
    /// <summary>The states that MainWindow.ConfigurePreview knows.</summary>
    private static readonly string[] States = ["ready", "downloading", "error"];

    private static readonly Dictionary<string, string[]> SeasonColours = new()
    {
        ["original"] = ["#8EAFC3", "#DCE8F0", "#5F8FB0"],
        ["christmas"] = ["#FFFFFF", "#D7EEFF", "#B8323C"],
        ["halloween"] = ["#E07B24", "#9B4DCA", "#F2C14E"],
        ["happyeaster"] = ["#E9A7C0", "#B5E2A8", "#FFF3A6"],
        ["newyears"] = ["#D4AF37", "#FFF4D1", "#7FDBFF"],
        ["valentine"] = ["#E0607E", "#FFB3C1", "#FFFFFF"],
    };

    /// <summary>
    /// Adds small ellipses, the shapes that MainWindow animates, within width by height. A fixed seed
    /// places them the same way on every run; an unknown key draws original's.
    /// </summary>
    public static void AddSeasonDecoration(Canvas canvas, string themeKey, double width, double height)
    {
        var colours = SeasonColours.GetValueOrDefault(themeKey) ?? SeasonColours["original"];
        var random = new Random(1180);
        for (var i = 0; i < 24; i++)
        {
            var size = 3 + random.NextDouble() * 7;
            var dot = new Ellipse
            {
                Width = size,
                Height = size,
                Fill = (Brush)new BrushConverter().ConvertFromString(colours[i % colours.Length])!,
                Opacity = 0.6
            };
            Canvas.SetLeft(dot, random.NextDouble() * (width - size));
            Canvas.SetTop(dot, random.NextDouble() * (height - size));
            canvas.Children.Add(dot);
        }
    }

    /// <summary>
    /// Writes {theme}-{state}.png for every theme and state, and checks the preview contract once per
    /// theme; a failed check throws, naming it.
    /// </summary>
    public static void ExportAll(string outputPath)
    {
        // Closing a preview must not end the application in the middle of the export.
        Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        Directory.CreateDirectory(outputPath);
        foreach (var (key, _) in MainWindow.LauncherThemes)
        {
            foreach (var state in States)
            {
                var preview = new MainWindow(previewMode: true);
                try
                {
                    preview.ConfigurePreview(key, state, animate: false);
                    preview.Show();
                    // Runs the dispatcher until loading, layout and rendering are done.
                    preview.Dispatcher.Invoke(() => { }, DispatcherPriority.ApplicationIdle);
                    SavePng((FrameworkElement)preview.Content, Path.Combine(outputPath, $"{key}-{state}.png"));
                    // After the render: the checks leave play locked.
                    if (state != States[0]) continue;
                    var failed = preview.CheckPreviewContract().Where(c => !c.Value).Select(c => c.Key).ToList();
                    if (failed.Count > 0)
                    {
                        throw new InvalidOperationException($"The {key} preview failed: {string.Join(", ", failed)}.");
                    }
                }
                finally
                {
                    preview.Close();
                }
            }
        }
    }

    private static void SavePng(FrameworkElement content, string path)
    {
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(content.ActualWidth), (int)Math.Ceiling(content.ActualHeight),
            96, 96, PixelFormats.Pbgra32);
        bitmap.Render(content);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var file = File.Create(path);
        encoder.Save(file);
    }
}
