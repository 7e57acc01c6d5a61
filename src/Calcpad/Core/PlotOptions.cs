/*
 * Holds every option for a single plot: size, axis ranges and labels, log and reverse flags,
 * series line styles, color-map settings and table options. The constructor copies the rendering
 * preferences from a PlotSettings instance and fills everything else with defaults, so each new
 * object starts from the same baseline. GetDashPattern converts a series' line style into the dash
 * array used to draw it.
 */
namespace Calcpad.Core;

internal class PlotOptions
{
    public PlotOptions(PlotSettings settings)
    {
        Width = 500;
        Height = 300;
        // All range, step and grid values start as NaN rather than 0. NaN compares unequal to
        // every value, itself included, so checking whether one was set needs double.IsNaN, not
        // ==.
        MinX = double.NaN;
        MinY = double.NaN;
        MaxX = double.NaN;
        MaxY = double.NaN;
        MinZ = double.NaN;
        MaxZ = double.NaN;
        StepX = double.NaN;
        StepY = double.NaN;
        GridX = double.NaN;
        GridY = double.NaN;
        // settings is read without a null check, so passing null throws a NullReferenceException
        // here.
        IsSvg = settings.VectorGraphics;
        IsAdaptive = settings.IsAdaptive;
        // Ten default series, each with its own color, a solid line and thickness 1. The setter
        // allows the whole array to be replaced.
        Series =
        [
            new("Series1", "Tomato", LineStyles.Solid, 1),
            new("Series2", "YellowGreen", LineStyles.Solid, 1),
            new("Series3", "CornflowerBlue", LineStyles.Solid, 1),
            new("Series4", "#f0d000", LineStyles.Solid, 1),
            new("Series5", "MediumVioletRed", LineStyles.Solid, 1),
            new("Series6", "MediumSpringGreen", LineStyles.Solid, 1),
            new("Series7", "BlueViolet", LineStyles.Solid, 1),
            new("Series8", "LightSalmon", LineStyles.Solid, 1),
            new("Series9", "DeepPink", LineStyles.Solid, 1),
            new("Series10", "DarkTurquoise", LineStyles.Solid, 1)
        ];
        Palette = settings.Palette;
        Shadows = settings.Shadows;
        Smooth = settings.SmoothScale;
        LightDirection = settings.LightDirection;
        MapStep = 10;
        Table = new();
    }

    /// <summary>
    /// Because this is a struct, Series[i].Color = x edits the array element in place, but copying
    /// an element into a local variable and editing it leaves the array unchanged.
    /// </summary>
    internal struct SeriesItem(string name, string color, LineStyles style, double thickness)
    {
        internal string Name { readonly get; set; } = name;
        internal string Color { readonly get; set; } = color;
        internal LineStyles Style { readonly get; set; } = style;
        internal double Thickness { readonly get; set; } = thickness;
    }

    internal bool ShowLegend { get; set; }
    internal int Width { get; set; }
    internal int Height { get; set; }
    internal string? Title { get; set; }
    internal string? LabelX { get; set; }
    internal string? LabelY { get; set; }
    internal bool IsLogX { get; set; }
    internal bool IsLogY { get; set; }
    internal bool ReverseX { get; set; }
    internal bool ReverseY { get; set; }
    internal bool ReverseZ { get; set; }
    internal bool FlipAxes { get; set; }
    internal double MinX { get; set; }
    internal double MinY { get; set; }
    internal double MaxX { get; set; }
    internal double MaxY { get; set; }
    internal double MinZ { get; set; }
    internal double MaxZ { get; set; }
    internal double StepX { get; set; }
    internal double StepY { get; set; }
    internal double GridX { get; set; }
    internal double GridY { get; set; }
    internal string? FormatXAxis { get; set; }
    internal string? FormatYAxis { get; set; }
    internal bool IsSvg { get; set; }
    internal bool IsAdaptive { get; set; }
    internal SeriesItem[] Series { get; set; }
    internal PlotSettings.Palettes Palette { get; set; }
    internal bool Shadows { get; set; }
    internal bool Smooth { get; set; }
    internal PlotSettings.LightDirections LightDirection { get; set; }
    internal int MapStep { get; set; }
    internal bool Stack { get; set; }
    internal bool Dots { get; set; }
    internal bool DataTags { get; set; }
    internal bool DropLines { get; set; }
    /// <summary>
    /// There is no setter, so the TableOptions created in the constructor can be edited but never
    /// replaced.
    /// </summary>
    internal TableOptions Table { get; }
    internal enum LineStyles { Solid, Dash, LongDash, Dot, DashDot, DashDotDot }
    /// <summary>
    /// Each call returns a new array of alternating dash and gap lengths; for example, DashDot
    /// gives 4 on, 2 off, 1 on, 2 off. Solid and any unlisted value return null.
    /// </summary>
    internal static float[]? GetDashPattern(LineStyles style) => style switch
    {
        LineStyles.Dash => [4f, 2f],
        LineStyles.LongDash => [8f, 3f],
        LineStyles.Dot => [1f, 2f],
        LineStyles.DashDot => [4f, 2f, 1f, 2f],
        LineStyles.DashDotDot => [4f, 2f, 1f, 2f, 1f, 2f],
        _ => null,
    };
}
