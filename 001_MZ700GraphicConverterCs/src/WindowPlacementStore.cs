/*
 * Persists window bounds, up to ten named parameter presets, the visible conversion kinds and a
 * preview layout in one JSON file. Each save re-reads the whole file and writes a changed copy
 * through a record with-expression, so values not being saved survive. Reads treat I/O, access and
 * JSON errors as absent data and return null or defaults. Writes go through a temporary file and
 * report I/O failure as false. FitToScreens separately moves a saved rectangle onto the screen it
 * overlaps most.
 */
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;

namespace MZ700GraphicConverterCs;

public sealed class WindowPlacementStore(string path)
{
    public const int MaximumPresets = 10;

    public static WindowPlacementStore CreateDefault() => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MZ700GraphicConverter",
        "window-placement.json"));

    public WindowPlacement? Load()
    {
        try
        {
            var placement = JsonSerializer.Deserialize<WindowPlacement>(File.ReadAllText(path));
            // A file written only by preset saves keeps the default Width and Height of 0, so its
            // placement is rejected.
            return placement is { Width: > 0, Height: > 0 } ? placement : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    private Settings ReadSettings()
    {
        try { return JsonSerializer.Deserialize<Settings>(File.ReadAllText(path)) ?? new(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    /// <summary>
    /// Null or invalid entries are dropped, the first of each case-insensitive name is kept, and
    /// then at most ten remain.
    /// </summary>
    public ParameterPreset[] LoadPresets() => (ReadSettings().Presets ?? [])
        .Where(p => p?.IsValid == true)
        .DistinctBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
        .Take(MaximumPresets).ToArray();

    public ConversionKind[]? LoadVisibleMethods()
    {
        var methods = ReadSettings().VisibleMethods;
        // One undefined value, such as a stored number outside the enum, rejects the whole list.
        if (methods is null || !methods.All(method => Enum.IsDefined(method))) return null;
        return [.. methods.Distinct()];
    }

    public PreviewLayout? LoadPreviewLayout()
    {
        var layout = ReadSettings().PreviewLayout;
        return layout?.IsValid == true ? layout : null;
    }

    public bool SavePreset(ParameterPreset preset)
    {
        if (!preset.IsValid) return false;
        var presets = LoadPresets().ToList();
        // The match ignores case, so saving "Foo" replaces a stored "foo" and takes the new
        // casing.
        var index = presets.FindIndex(p => string.Equals(p.Name, preset.Name, StringComparison.OrdinalIgnoreCase));
        if (index >= 0) presets[index] = preset;
        else if (presets.Count < MaximumPresets) presets.Add(preset);
        else return false;
        // Writes the cleaned list from LoadPresets, so invalid or duplicate entries still in the
        // file disappear on any preset save.
        return WriteSettings(ReadSettings() with { Presets = [.. presets] });
    }

    /// <summary>
    /// Deleting an absent name still rewrites the file with the cleaned list; the result only
    /// reports whether the write succeeded.
    /// </summary>
    public bool DeletePreset(string name) => WriteSettings(
        ReadSettings() with { Presets = [.. LoadPresets().Where(p => !string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))] });

    public bool Save(WindowPlacement placement, ConversionKind[]? visibleMethods = null, PreviewLayout? previewLayout = null)
    {
        if (visibleMethods is not null && visibleMethods.Any(method => !Enum.IsDefined(method))) return false;
        if (previewLayout is not null && !previewLayout.IsValid) return false;
        var settings = ReadSettings();
        return WriteSettings(settings with
        {
            X = placement.X,
            Y = placement.Y,
            Width = placement.Width,
            Height = placement.Height,
            Maximized = placement.Maximized,
            VisibleMethods = visibleMethods?.Distinct().ToArray() ?? settings.VisibleMethods,
            PreviewLayout = previewLayout ?? settings.PreviewLayout,
        });
    }

    private bool WriteSettings(Settings settings)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            // The temp file sits beside the target, and Move with overwrite replaces the target
            // only after the full text is written.
            var temp = $"{path}.{Guid.NewGuid():N}.tmp";
            try
            {
                File.WriteAllText(temp, JsonSerializer.Serialize(settings));
                File.Move(temp, path, true);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    public static Rectangle FitToScreens(WindowPlacement placement, IReadOnlyList<Rectangle> workingAreas)
    {
        if (workingAreas.Count == 0) throw new ArgumentException("表示可能な画面がありません。", nameof(workingAreas));
        // Ranks working areas by overlap area, computed in long so X + Width cannot overflow. The
        // sort is stable, so with ties or no overlap the first area listed wins.
        var area = workingAreas.OrderByDescending(area =>
        {
            var width = Math.Max(0L, Math.Min((long)placement.X + placement.Width, area.Right) - Math.Max(placement.X, area.Left));
            var height = Math.Max(0L, Math.Min((long)placement.Y + placement.Height, area.Bottom) - Math.Max(placement.Y, area.Top));
            return width * height;
        }).First();
        // Size is clamped to the area, with the system minimum as the lower bound unless the area
        // is smaller; width 3000 on a 1920-wide area becomes 1920.
        var width = Math.Clamp(placement.Width, Math.Min(SystemInformation.MinimumWindowSize.Width, area.Width), area.Width);
        var height = Math.Clamp(placement.Height, Math.Min(SystemInformation.MinimumWindowSize.Height, area.Height), area.Height);
        // Position is then clamped so the window fits; X 1800 with width 400 in area 0–1920
        // becomes 1520.
        return new Rectangle(
            Math.Clamp(placement.X, area.Left, area.Right - width),
            Math.Clamp(placement.Y, area.Top, area.Bottom - height),
            width,
            height);
    }
    /// <summary>
    /// Defaults cover missing JSON properties, and X through Maximized share their names with
    /// WindowPlacement so Load can read the same file.
    /// </summary>
    private sealed record Settings(int X = 0, int Y = 0, int Width = 0, int Height = 0, bool Maximized = false, ParameterPreset[]? Presets = null, ConversionKind[]? VisibleMethods = null, PreviewLayout? PreviewLayout = null);
}
