/*
 * Reads, validates and writes plot and table options named by a prefix and a member, such as
 * "Plot.Width", "Plot.Series3.Color" or "Table.CellAlign", against a PlotOptions instance. Frozen
 * name sets keyed by prefix in Types drive IsPlotOption, which sorts a name into known, known
 * prefix with an unknown member, or unknown. Read turns a stored setting into a Value, and Write
 * parses a Value back, first replacing a NaN input with the matching default. Table options go
 * through a dictionary of getter and setter pairs, while plain and series plot options use switch
 * statements, and Reset and ResetTable copy writable properties from a defaults object by
 * reflection.
 */
using Calcpad.OpenXml;
using System.Collections.Frozen;
using System.Globalization;
using System.Reflection;

namespace Calcpad.Core;

/// <summary>
/// Static field initializers run in declaration order, so each set must be declared before any
/// initializer that uses it: TableOptionAccessors before TableOptions, and every set before Types.
/// </summary>
public static class OptionsParser
{
    /// <summary>
    /// Line style names accepted after the "Style." prefix, compared case-sensitively.
    /// </summary>
    public static readonly FrozenSet<string> Styles = Enum.GetNames<PlotOptions.LineStyles>().ToFrozenSet(StringComparer.Ordinal);

    /// <summary>
    /// Option names valid after "Plot."; a name added here also needs matching cases in the Read
    /// and Write switches, or it passes IsPlotOption but throws InvalidSyntax when read or written.
    /// </summary>
    public static readonly FrozenSet<string> PlotOptions = new[]
    {
        "Title",
        "Legend",
        "Width",
        "Height",
        "LabelX",
        "LabelY",
        "LogX",
        "LogY",
        "ReverseX",
        "ReverseY",
        "ReverseZ",
        "FlipAxes",
        "MinX",
        "MinY",
        "MaxX",
        "MaxY",
        "MinZ",
        "MaxZ",
        "Limits",
        "StepX",
        "StepY",
        "Step",
        "GridX",
        "GridY",
        "Grid",
        "FormatXAxis",
        "FormatYAxis",
        "Svg",
        "Adaptive",
        "Series1",
        "Series2",
        "Series3",
        "Series4",
        "Series5",
        "Series6",
        "Series7",
        "Series8",
        "Series9",
        "Series10",
        "Palette",
        "Shadows",
        "Smooth",
        "LightDirection",
        "MapStep",
        "Stack",
        "Dots",
        "DataTags",
        "DropLines"
    }.ToFrozenSet(StringComparer.Ordinal);

    /// <summary>
    /// Command names rather than settings; IsMethod accepts them after either "Plot." or "Table.",
    /// and IsPlotOption treats them as valid members of those two prefixes.
    /// </summary>
    public static readonly FrozenSet<string> PlotMethods = new[]
    {
        "Reset"
    }.ToFrozenSet(StringComparer.Ordinal);

    /// <summary>
    /// Light direction names accepted after the "Direction." prefix.
    /// </summary>
    public static readonly FrozenSet<string> Directions = Enum.GetNames<PlotSettings.LightDirections>().ToFrozenSet(StringComparer.Ordinal);

    /// <summary>
    /// Built by reflection from all instance properties of SeriesItem, public or not; IsPlotOption
    /// checks the part after "Plot.SeriesN." against it, while Read and Write handle only Name,
    /// Color, Style and Thickness and throw InvalidSyntax for any other name.
    /// </summary>
    public static readonly FrozenSet<string> SeriesProperties = typeof(PlotOptions.SeriesItem)
        .GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
        .Select(p => p.Name).ToFrozenSet(StringComparer.Ordinal);

    /// <summary>
    /// Names of the static SKColor fields on SKColors; ParseColor accepts them with or without a
    /// "Color." prefix and stores the bare name.
    /// </summary>
    public static readonly FrozenSet<string> ColorNames = typeof(SkiaSharp.SKColors)
        .GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.FieldType == typeof(SkiaSharp.SKColor))
        .Select(f => f.Name).ToFrozenSet(StringComparer.Ordinal);

    /// <summary>
    /// DataPlotKind names other than Chart, lowercased and matched ignoring case.
    /// </summary>
    public static readonly FrozenSet<string> ChartSeriesKinds = Enum.GetNames<DataPlotKind>().Where(k => k != nameof(DataPlotKind.Chart)).Select(k => k.ToLowerInvariant()).ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Read turns the stored option into a Value; Write receives the full option name only for
    /// error messages, together with the new Value.
    /// </summary>
    private readonly record struct TableOptionAccessor(Func<TableOptions, Value> Read, Action<TableOptions, string, Value> Write);

    /// <summary>
    /// Keyed by the text after "Table."; its keys also form the TableOptions set, so one entry here
    /// makes a name both valid and readable and writable.
    /// </summary>
    private static readonly FrozenDictionary<string, TableOptionAccessor> TableOptionAccessors
        = new Dictionary<string, TableOptionAccessor>(StringComparer.Ordinal)
    {
        ["Style"] = new(o => EnumValue(o.Style, TableStylePrefix),
                        (o, s, v) => o.Style = ParseEnum<TableStyles>(s, v, TableStylePrefix)),
        ["CellAlign"] = new(o => AlignmentsValue(o.CellAlign),
                        (o, s, v) => o.CellAlign = ParseAlignments(s, v)),
        ["HeadAlign"] = new(o => AlignmentsValue(o.HeadAlign),
                        (o, s, v) => o.HeadAlign = ParseAlignments(s, v)),
        ["MergeCells"] = new(o => MergesValue(o.MergeCells),
                        (o, s, v) => o.MergeCells = ParseMerges(s, v)),
        ["MergeHeaders"] = new(o => BoolValue(o.MergeHeaders),
                        (o, s, v) => o.MergeHeaders = ParseBool(s, v)),
        ["CellColor"] = ColorAccessor(o => o.CellColor, (o, c) => o.CellColor = c),
        ["CellFill"] = ColorAccessor(o => o.CellFill, (o, c) => o.CellFill = c),
        ["AltColor"] = ColorAccessor(o => o.AltColor, (o, c) => o.AltColor = c),
        ["AltFill"] = ColorAccessor(o => o.AltFill, (o, c) => o.AltFill = c),
        ["HeadColor"] = ColorAccessor(o => o.HeadColor, (o, c) => o.HeadColor = c),
        ["HeadFill"] = ColorAccessor(o => o.HeadFill, (o, c) => o.HeadFill = c)
    }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>
    /// Reading a null color gives NaN, and a named color gains the "Color." prefix so the result
    /// can be written back; writing NaN clears the color to null, and anything else must pass
    /// ParseColor.
    /// </summary>
    private static TableOptionAccessor ColorAccessor(Func<TableOptions, string?> get, Action<TableOptions, string?> set)
        => new(o => ColorValue(get(o)),
               (o, s, v) => set(o, IsNaN(v) ? null : ParseColor(s, v)));

    /// <summary>
    /// Derived from the accessor keys, so it cannot drift from what ReadTable and WriteTable
    /// support.
    /// </summary>
    public static readonly FrozenSet<string> TableOptions = TableOptionAccessors.Keys.ToFrozenSet(StringComparer.Ordinal);

    public static readonly FrozenSet<string> TableStyles = Enum.GetNames<TableStyles>().ToFrozenSet(StringComparer.Ordinal);

    public static readonly FrozenSet<string> Alignments = Enum.GetNames<TableAlignments>().ToFrozenSet(StringComparer.Ordinal);

    public static readonly FrozenSet<string> Palettes = Enum.GetNames<PlotSettings.Palettes>().ToFrozenSet(StringComparer.Ordinal);

    private const string PlotPrefix = "Plot.";
    private const string TablePrefix = "Table.";
    private const string TableStylePrefix = "TableStyle.";
    private const string AlignPrefix = "Align.";
    /// <summary>
    /// IsPlotOption matches these keys with StartsWith and returns at the first hit; the
    /// enumeration order of a frozen dictionary is unspecified, so this works only because no key
    /// is a prefix of another.
    /// </summary>
    public static readonly FrozenDictionary<string, FrozenSet<string>> Types = new Dictionary<string, FrozenSet<string>>(StringComparer.Ordinal)
    {
        [PlotPrefix] = PlotOptions,
        ["Color."] = ColorNames,
        ["Style."] = Styles,
        ["Direction."] = Directions,
        ["Palette."] = Palettes,
        [TablePrefix] = TableOptions,
        [TableStylePrefix] = TableStyles,
        [AlignPrefix] = Alignments
    }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>
    /// Ordinal and case-sensitive, so "Plot.Reset" and "Table.Reset" match but "plot.reset" does
    /// not.
    /// </summary>
    public static bool IsMethod(string s) =>
        (s.StartsWith(PlotPrefix, StringComparison.Ordinal) && PlotMethods.Contains(s[PlotPrefix.Length..])) ||
        (s.StartsWith(TablePrefix, StringComparison.Ordinal) && PlotMethods.Contains(s[TablePrefix.Length..]));

    /// <summary>
    /// Enum.TryParse also accepts numeric text such as "99", which can yield an undefined value, so
    /// IsDefined must pass too; any other input gives null.
    /// </summary>
    public static float[]? GetDashPattern(string style) =>
        Enum.TryParse<PlotOptions.LineStyles>(style, out var lineStyle) && Enum.IsDefined(lineStyle)
            ? Calcpad.Core.PlotOptions.GetDashPattern(lineStyle)
            : null;

    /// <summary>
    /// Returns true for a known name, null when the prefix is known but the member is not, and
    /// false when no prefix matches; Read maps null to InvalidPlotOption and false to
    /// InvalidSyntax.
    /// </summary>
    public static bool? IsPlotOption(string s)
    {
        var span = s.AsSpan();
        if (span.StartsWith("Plot.Series"))
        {
            // Anything shorter than "Plot.Series10.A" gives null, which also ensures slice below
            // has at least four characters, so slice[0] exists.
            if (span.Length < "Plot.Series10.A".Length)
                return null;
            // Eleven is the length of "Plot.Series", so slice starts at the series number, for
            // example "3.Color" or "10.Name".
            var slice = span[11..];
            char c = slice[0];
            int dotIndex = slice.IndexOf('.');
            // Accepts one digit from 1 to 9 followed by a dot, or "10" followed by a dot; "0.Name"
            // and "11.Name" fall through to null.
            if ((dotIndex == 1 && c is >= '1' and <= '9')
                || (dotIndex == 2 && slice.StartsWith("10")))
            {
                return SeriesProperties.Contains(slice[(dotIndex + 1)..].ToString()) ? true : null;
            }
            return null;
        }
        // The member after the matched prefix must be in that prefix's set; for "Plot." and
        // "Table." a command name such as Reset also counts.
        foreach (var kv in Types)
        {
            if (span.StartsWith(kv.Key))
            {
                var par = span[kv.Key.Length..].ToString();
                return kv.Value.Contains(par) || ((kv.Value == PlotOptions || kv.Value == TableOptions) && PlotMethods.Contains(par)) ? true : null;
            }
        }
        return false;
    }

    /// <summary>
    /// A table option is read through its accessor; a name with another known prefix, such as
    /// "Color.Red", is returned as its own text so it can serve as a value; a null option reaches
    /// GetOptionName, which throws InvalidSyntax.
    /// </summary>
    internal static Value Read(string option, PlotOptions plotOptions)
    {
        if (option != null && IsTableOption(option))
            return ReadTable(option, plotOptions.Table);
        if (option != null && !option.StartsWith(PlotPrefix, StringComparison.Ordinal))
        {
            // Series names cannot reach here because they begin with "Plot.", so IsPlotOption only
            // checks the Types prefixes.
            var isOption = IsPlotOption(option!);
            if (isOption is null)
                throw Exceptions.InvalidPlotOption();
            if (isOption is false)
                throw Exceptions.InvalidSyntax(option!);
            else
                return TextValue(option);
        }

        string name = GetOptionName(option!);

        // Series numbers 1 to 10 map to indexes 0 to 9, and the color read keeps its "Color."
        // prefix so ParseColor can take it back.
        if (TryGetSeries(name, out int index, out string seriesProperty))
        {
            ref var item = ref plotOptions.Series[index];
            return seriesProperty switch
            {
                "Name" => TextValue(item.Name),
                "Color" => TextValue(FormatColor(item.Color)),
                "Style" => EnumValue(item.Style, "Style."),
                "Thickness" => new(item.Thickness),
                _ => throw Exceptions.InvalidSyntax(option!)
            };
        }

        // Booleans read as 1 or 0, enums as prefixed text, and unset text as NaN; Limits gives
        // [MinX, MinY, MinZ, MaxX, MaxY, MaxZ] when either Z bound is set and [MinX, MinY, MaxX,
        // MaxY] otherwise, the same layouts WriteLimits accepts.
        return name switch
        {
            "Title" => TextValue(plotOptions.Title),
            "Legend" => BoolValue(plotOptions.ShowLegend),
            "Width" => new(plotOptions.Width),
            "Height" => new(plotOptions.Height),
            "LabelX" => TextValue(plotOptions.LabelX),
            "LabelY" => TextValue(plotOptions.LabelY),
            "LogX" => BoolValue(plotOptions.IsLogX),
            "LogY" => BoolValue(plotOptions.IsLogY),
            "ReverseX" => BoolValue(plotOptions.ReverseX),
            "ReverseY" => BoolValue(plotOptions.ReverseY),
            "ReverseZ" => BoolValue(plotOptions.ReverseZ),
            "FlipAxes" => BoolValue(plotOptions.FlipAxes),
            "MinX" => new(plotOptions.MinX),
            "MinY" => new(plotOptions.MinY),
            "MaxX" => new(plotOptions.MaxX),
            "MaxY" => new(plotOptions.MaxY),
            "MinZ" => new(plotOptions.MinZ),
            "MaxZ" => new(plotOptions.MaxZ),
            "Limits" => !double.IsNaN(plotOptions.MinZ) || !double.IsNaN(plotOptions.MaxZ)
                                             ? ListValue(plotOptions.MinX, plotOptions.MinY, plotOptions.MinZ, plotOptions.MaxX, plotOptions.MaxY, plotOptions.MaxZ)
                                             : ListValue(plotOptions.MinX, plotOptions.MinY, plotOptions.MaxX, plotOptions.MaxY),
            "StepX" => new(plotOptions.StepX),
            "StepY" => new(plotOptions.StepY),
            "Step" => ListValue(plotOptions.StepX, plotOptions.StepY),
            "GridX" => new(plotOptions.GridX),
            "GridY" => new(plotOptions.GridY),
            "Grid" => ListValue(plotOptions.GridX, plotOptions.GridY),
            "FormatXAxis" => TextValue(plotOptions.FormatXAxis),
            "FormatYAxis" => TextValue(plotOptions.FormatYAxis),
            "Svg" => BoolValue(plotOptions.IsSvg),
            "Adaptive" => BoolValue(plotOptions.IsAdaptive),
            "Palette" => EnumValue(plotOptions.Palette, "Palette."),
            "Shadows" => BoolValue(plotOptions.Shadows),
            "Smooth" => BoolValue(plotOptions.Smooth),
            "LightDirection" => EnumValue(plotOptions.LightDirection, "Direction."),
            "MapStep" => new(plotOptions.MapStep),
            "Stack" => BoolValue(plotOptions.Stack),
            "Dots" => BoolValue(plotOptions.Dots),
            "DataTags" => BoolValue(plotOptions.DataTags),
            "DropLines" => BoolValue(plotOptions.DropLines),
            _ => throw Exceptions.InvalidSyntax(option!)
        };
    }

    /// <summary>
    /// A NaN input means "use the default": it is replaced by the value read from defaults unless
    /// that is NaN too, in which case NaN reaches the parser. For example, NaN written to
    /// "Plot.Width" with a default width of 400 stores 400.
    /// </summary>
    internal static void Write(string option, Value value, PlotOptions plotOptions, PlotOptions defaults)
    {
        bool isNaN = IsNaN(value);
        if (isNaN)
        {
            // Reading from defaults also validates the option name, so an unknown name throws here
            // before anything is written.
            var defaultValue = Read(option, defaults);
            if (!IsNaN(defaultValue))
                value = defaultValue;
        }

        // Table options get the same NaN-to-default substitution as plot options, because it runs
        // before this branch.
        if (IsTableOption(option))
        {
            WriteTable(option, value, plotOptions.Table);
            return;
        }

        string name = GetOptionName(option);

        if (TryGetSeries(name, out int index, out string seriesProperty))
        {
            // The ref makes the assignments below change the stored element, not a copy.
            ref var item = ref plotOptions.Series[index];
            switch (seriesProperty)
            {
                case "Name":
                    // A NaN name with no default turns into an empty string rather than null.
                    item.Name = ParseText(option, value) ?? string.Empty;
                    break;
                case "Color":
                    // ParseColor accepts only text, so a NaN color whose default is also NaN
                    // throws here.
                    item.Color = ParseColor(option, value);
                    break;
                case "Style":
                    item.Style = ParseEnum<PlotOptions.LineStyles>(option, value, "Style.");
                    break;
                case "Thickness":
                    item.Thickness = ParsePositive(option, value);
                    break;
                default:
                    throw Exceptions.InvalidSyntax(option);
            }
            return;
        }

        switch (name)
        {
            case "Title":
                plotOptions.Title = ParseText(option, value);
                break;
            case "Legend":
                plotOptions.ShowLegend = ParseBool(option, value);
                break;
            case "Width":
                // ParseSize rounds to the nearest integer and rejects values that are not finite
                // and positive.
                plotOptions.Width = ParseSize(option, value);
                break;
            case "Height":
                plotOptions.Height = ParseSize(option, value);
                break;
            case "LabelX":
                plotOptions.LabelX = ParseText(option, value);
                break;
            case "LabelY":
                plotOptions.LabelY = ParseText(option, value);
                break;
            case "LogX":
                plotOptions.IsLogX = ParseBool(option, value);
                break;
            case "LogY":
                plotOptions.IsLogY = ParseBool(option, value);
                break;
            case "ReverseX":
                plotOptions.ReverseX = ParseBool(option, value);
                break;
            case "ReverseY":
                plotOptions.ReverseY = ParseBool(option, value);
                break;
            case "ReverseZ":
                plotOptions.ReverseZ = ParseBool(option, value);
                break;
            case "FlipAxes":
                plotOptions.FlipAxes = ParseBool(option, value);
                break;
            case "MinX":
                // ParseAuto turns "Auto" or NaN into NaN, which marks the bound as automatic, and
                // rejects infinities.
                plotOptions.MinX = ParseAuto(option, value);
                break;
            case "MinY":
                plotOptions.MinY = ParseAuto(option, value);
                break;
            case "MaxX":
                plotOptions.MaxX = ParseAuto(option, value);
                break;
            case "MaxY":
                plotOptions.MaxY = ParseAuto(option, value);
                break;
            case "MinZ":
                plotOptions.MinZ = ParseAuto(option, value);
                break;
            case "MaxZ":
                plotOptions.MaxZ = ParseAuto(option, value);
                break;
            case "Limits":
                // Gets the flag taken before the default substitution, so a NaN input clears all
                // six bounds whatever limits the defaults hold.
                WriteLimits(option, value, isNaN, plotOptions);
                break;
            case "StepX":
                plotOptions.StepX = ParseAuto(option, value);
                break;
            case "StepY":
                plotOptions.StepY = ParseAuto(option, value);
                break;
            case "Step":
                // A single value applies to both axes, so 0.5 gives (0.5, 0.5); a vector must have
                // exactly two elements.
                var step = ParseList(option, value, 2);
                (plotOptions.StepX, plotOptions.StepY) = (step[0], step[1]);
                break;
            case "GridX":
                plotOptions.GridX = ParseAuto(option, value);
                break;
            case "GridY":
                plotOptions.GridY = ParseAuto(option, value);
                break;
            case "Grid":
                var grid = ParseList(option, value, 2);
                (plotOptions.GridX, plotOptions.GridY) = (grid[0], grid[1]);
                break;
            case "FormatXAxis":
                // A NaN or blank value clears the format; other text must pass the format
                // validator.
                plotOptions.FormatXAxis = ParseFormat(option, value);
                break;
            case "FormatYAxis":
                plotOptions.FormatYAxis = ParseFormat(option, value);
                break;
            case "Svg":
                plotOptions.IsSvg = ParseBool(option, value);
                break;
            case "Adaptive":
                plotOptions.IsAdaptive = ParseBool(option, value);
                break;
            case "Palette":
                // Accepts "Palette.Name", a bare member name or a defined integer value.
                plotOptions.Palette = ParseEnum<PlotSettings.Palettes>(option, value, "Palette.");
                break;
            case "Shadows":
                plotOptions.Shadows = ParseBool(option, value);
                break;
            case "Smooth":
                plotOptions.Smooth = ParseBool(option, value);
                break;
            case "LightDirection":
                plotOptions.LightDirection = ParseEnum<PlotSettings.LightDirections>(option, value, "Direction.");
                break;
            case "MapStep":
                // Auto (NaN) takes the default step. Other values are clamped into 1 to 100 before
                // the cast, so the int never overflows.
                double mapStep = ParseAuto(option, value);
                // The cast truncates, so 2.7 becomes 2.
                plotOptions.MapStep = double.IsNaN(mapStep) ? defaults.MapStep : (int)Math.Clamp(mapStep, 1, 100);
                break;
            case "Stack":
                plotOptions.Stack = ParseBool(option, value);
                break;
            case "Dots":
                plotOptions.Dots = ParseBool(option, value);
                break;
            case "DataTags":
                plotOptions.DataTags = ParseBool(option, value);
                break;
            case "DropLines":
                plotOptions.DropLines = ParseBool(option, value);
                break;
            default:
                throw Exceptions.InvalidSyntax(option);
        }
    }

    /// <summary>
    /// A scalar spreads over the four 2D bounds and leaves the Z bounds as they are: "Auto" sets
    /// all four to NaN, while 5 gives MinX = MaxX = 5 and throws in the check below.
    /// </summary>
    private static void WriteLimits(string option, Value value, bool isAuto, PlotOptions plotOptions)
    {
        if (isAuto)
        {
            plotOptions.MinX = plotOptions.MinY = plotOptions.MinZ = plotOptions.MaxX = plotOptions.MaxY = plotOptions.MaxZ = double.NaN;
            return;
        }
        // Only a six-element vector takes the 3D layout; any other vector length goes through
        // ParseList with four, which throws unless the length is four.
        bool is3D = value.IsVector && ((Vector)value).Length == 6;
        var limits = ParseList(option, value, is3D ? 6 : 4);

        // Pairs index i with i + half: with four values (MinX, MaxX) and (MinY, MaxY), with six
        // also (MinZ, MaxZ); a minimum must be strictly below its maximum, and a NaN (automatic)
        // bound skips the check.
        int half = limits.Length / 2;
        for (int i = 0; i < half; ++i)
        {
            if (limits[i] >= limits[i + half] && double.IsFinite(limits[i]) && double.IsFinite(limits[i + half]))
                throw InvalidValue(option, value);
        }
        (plotOptions.MinX, plotOptions.MinY, plotOptions.MaxX, plotOptions.MaxY) = (limits[0], limits[1], limits[half], limits[half + 1]);
        if (is3D)
            (plotOptions.MinZ, plotOptions.MaxZ) = (limits[2], limits[5]);
    }

    /// <summary>
    /// Copies every writable instance property, public or not, from defaults; arrays are cloned
    /// shallowly so that later ref edits of series items do not change defaults, and other values
    /// are assigned as they are.
    /// </summary>
    internal static void Reset(PlotOptions plotOptions, PlotOptions defaults)
    {
        foreach(var prop in typeof(PlotOptions).GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
        {
            if (prop.CanWrite)
            {
                var val = prop.GetValue(defaults);
                prop.SetValue(plotOptions, (val as Array)?.Clone() ?? val);
            }
        }
    }

    /// <summary>
    /// Values, arrays included, are assigned as they are; the table parsers here always allocate
    /// new arrays rather than editing existing ones, so later writes do not reach defaults.
    /// </summary>
    internal static void ResetTable(TableOptions tableOptions, TableOptions defaults)
    {
        foreach (var prop in typeof(TableOptions).GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
        {
            if (prop.CanWrite)
                prop.SetValue(tableOptions, prop.GetValue(defaults));
        }
    }

    /// <summary>
    /// Removes the "Plot." prefix; a null option or one with any other prefix throws InvalidSyntax,
    /// with empty text for null.
    /// </summary>
    private static string GetOptionName(string option)
    {
        if (option?.StartsWith(PlotPrefix, StringComparison.Ordinal) != true)
            throw Exceptions.InvalidSyntax(option ?? string.Empty);
        return option[PlotPrefix.Length..];
    }

    /// <summary>
    /// "Series3.Color" gives index 2 and property "Color"; "Series.Name", "Series11.Name" and
    /// "Series+3.Name" give false, the last because NumberStyles.None rejects signs and whitespace.
    /// </summary>
    private static bool TryGetSeries(string name, out int index, out string property)
    {
        index = -1;
        property = null;
        if (!name.StartsWith("Series", StringComparison.Ordinal))
            return false;
        int dotIndex = name.IndexOf('.');
        if (dotIndex < 0 || !int.TryParse(name.AsSpan(6, dotIndex - 6), NumberStyles.None, CultureInfo.InvariantCulture, out int number) || number is < 1 or > 10)
            return false;
        index = number - 1;
        property = name[(dotIndex + 1)..];
        return true;
    }

    /// <summary>
    /// Only a real NaN counts; text, vectors and matrices never do.
    /// </summary>
    private static bool IsNaN(Value value) => value.IsReal && double.IsNaN(value.Re);

    /// <summary>
    /// Null text reads as NaN, the same marker Write treats as "use default".
    /// </summary>
    private static Value TextValue(string? text) => text is null ? Value.RealNaN : new(text);

    /// <summary>
    /// ParseBool reads any nonzero number as true, so 1 and 0 round-trip through it.
    /// </summary>
    private static Value BoolValue(bool b) => b ? Value.RealOne : Value.RealZero;

    /// <summary>
    /// Produces text such as "Palette." plus the member name, the same prefix ParseEnum strips.
    /// </summary>
    private static Value EnumValue<T>(T item, string prefix) where T : struct, Enum => TextValue(prefix + item.ToString());

    private static Value ListValue(params double[] values) => new(new Vector([.. values.Select(d => new RealValue(d))]), false);

    /// <summary>
    /// Named colors get the "Color." prefix, and hex strings stay unchanged.
    /// </summary>
    private static string FormatColor(string color) => ColorNames.Contains(color) ? "Color." + color : color;

    /// <summary>
    /// Requires a real number without units; text, vectors and values with units throw, while NaN
    /// passes through.
    /// </summary>
    private static double ParseNumber(string option, Value value)
    {
        if (!value.IsReal || value.Units is not null)
            throw InvalidValue(option, value);
        return value.Re;
    }

    /// <summary>
    /// "Auto" is matched ignoring case, so "auto" also gives NaN; other text throws in ParseNumber,
    /// and infinities throw here.
    /// </summary>
    private static double ParseAuto(string option, Value value)
    {
        double d = value.Text is { } s && s.Equals("Auto", StringComparison.OrdinalIgnoreCase)
            ? double.NaN
            : ParseNumber(option, value);
        return double.IsInfinity(d) ? throw InvalidValue(option, value) : d;
    }

    private static double ParsePositive(string option, Value value)
    {
        double d = ParseNumber(option, value);
        return !double.IsFinite(d) || d <= 0 ? throw InvalidValue(option, value) : d;
    }

    /// <summary>
    /// Values at or above int.MaxValue throw before the cast; Math.Round rounds halves to even, so
    /// 300.6 gives 301 but 300.5 gives 300.
    /// </summary>
    private static int ParseSize(string option, Value value)
    {
        double d = ParsePositive(option, value);
        return d >= int.MaxValue ? throw InvalidValue(option, value) : (int)Math.Round(d);
    }

    /// <summary>
    /// NaN throws, so a NaN written to a boolean succeeds only when Write found a default; any
    /// nonzero value, such as 2 or -1, gives true.
    /// </summary>
    private static bool ParseBool(string option, Value value)
    {
        double d = ParseNumber(option, value);
        return double.IsNaN(d) ? throw InvalidValue(option, value) : d != 0;
    }

    /// <summary>
    /// Text is returned unchanged, a number is formatted with the invariant culture (2.5 gives
    /// "2.5"), and NaN gives null, which clears the setting.
    /// </summary>
    private static string? ParseText(string option, Value value)
    {
        if (value.Text is { } s)
            return s;
        double d = ParseNumber(option, value);
        return double.IsNaN(d) ? null : d.ToString(CultureInfo.InvariantCulture);
    }

    private static string? ParseFormat(string option, Value value)
    {
        if (IsNaN(value))
            return null;
        // A value that is not text throws, and text is trimmed before the blank check and the
        // validator.
        var s = value.Text?.Trim() ?? throw InvalidValue(option, value);
        if (s.Length == 0)
            return null;
        if (!Validator.IsValidFormatString(s))
            throw Exceptions.InvalidFormatString(s);
        return s;
    }

    /// <summary>
    /// A scalar is parsed once and repeated count times; a vector must have exactly count elements,
    /// each parsed by ParseAuto, so every entry may be "Auto".
    /// </summary>
    private static double[] ParseList(string option, Value value, int count)
    {
        if (!value.IsVector)
            return [.. Enumerable.Repeat(ParseAuto(option, value), count)];
        var vector = (Vector)value;
        if (vector.Length != count)
            throw InvalidValue(option, value);
        var values = new double[count];
        for (int i = 0; i < count; i++)
            values[i] = ParseAuto(option, new(vector[i]));
        return values;
    }

    /// <summary>
    /// Text may carry the prefix or not and is parsed case-sensitively; a number must be a
    /// non-negative integer no larger than int.MaxValue; the final IsDefined check rejects anything
    /// that is not a defined member, such as an out-of-range number.
    /// </summary>
    private static T ParseEnum<T>(string option, Value value, string prefix) where T : struct, Enum
    {
        T item;
        if (value.Text is { } t)
        {
            if (!Enum.TryParse(t.StartsWith(prefix, StringComparison.Ordinal) ? t[prefix.Length..] : t, out item))
                throw InvalidValue(option, value);
        }
        else
        {
            double d = ParseNumber(option, value);
            if (!double.IsInteger(d) || d < 0 || d > int.MaxValue)
                throw InvalidValue(option, value);
            item = (T)Enum.ToObject(typeof(T), (int)d);
        }
        return Enum.IsDefined(item) ? item : throw InvalidValue(option, value);
    }

    /// <summary>
    /// "Color.Red" and "Red" both store "Red"; anything else must start with '#' and parse as an
    /// SKColor, and is kept as written, after trimming.
    /// </summary>
    private static string ParseColor(string option, Value value)
    {
        var s = value.Text?.Trim() ?? throw InvalidValue(option, value);
        string c = s.StartsWith("Color.", StringComparison.Ordinal) ? s[6..] : s;
        if (ColorNames.Contains(c))
            return c;
        return c.StartsWith('#') && SkiaSharp.SKColor.TryParse(c, out _) ? c : throw InvalidValue(option, value);
    }

    /// <summary>
    /// The message shows the whole assignment as "option = value".
    /// </summary>
    private static MathParserException InvalidValue(string option, Value value) => Exceptions.InvalidSyntax($"{option} = {value}");

    /// <summary>
    /// "TableStyle." names do not match, because their sixth character is 'S', not '.'.
    /// </summary>
    private static bool IsTableOption(string option) => option.StartsWith(TablePrefix, StringComparison.Ordinal);

    private static Value ReadTable(string option, TableOptions tableOptions)
        => GetTableOptionAccessor(option).Read(tableOptions);

    private static void WriteTable(string option, Value value, TableOptions tableOptions)
        => GetTableOptionAccessor(option).Write(tableOptions, option, value);

    /// <summary>
    /// The key is the text after "Table."; a name with no accessor throws InvalidSyntax.
    /// </summary>
    private static TableOptionAccessor GetTableOptionAccessor(string option)
        => TableOptionAccessors.TryGetValue(option[TablePrefix.Length..], out var accessor)
            ? accessor
            : throw Exceptions.InvalidSyntax(option);

    private static Value ColorValue(string? color) => color is null ? Value.RealNaN : TextValue(FormatColor(color));

    /// <summary>
    /// Null reads as NaN, one entry as a single prefixed text value, and several as a vector with
    /// NaN for empty entries; because ParseAlignments wraps a scalar in a one-element array, that
    /// case reads back as a scalar.
    /// </summary>
    private static Value AlignmentsValue(TableAlignments?[]? alignments)
    {
        if (alignments is null)
            return Value.RealNaN;
        if (alignments.Length == 1)
            return AlignmentValue(alignments[0]);
        var elements = new RealValue[alignments.Length];
        for (int i = 0; i < elements.Length; i++)
            elements[i] = AlignmentValue(alignments[i]).AsReal();
        return new(new Vector(elements), false);

        static Value AlignmentValue(TableAlignments? alignment) =>
            alignment.HasValue ? TextValue(AlignPrefix + alignment.ToString()) : Value.RealNaN;
    }

    /// <summary>
    /// NaN clears the setting to null, a scalar becomes a one-element array, an empty vector
    /// throws, and NaN elements become null entries.
    /// </summary>
    private static TableAlignments?[]? ParseAlignments(string option, Value value)
    {
        if (IsNaN(value)) return null;
        if (!value.IsVector) return [ParseAlignment(option, value)];
        var items = (Vector)value;
        int length = items.Length;
        if (length == 0) throw InvalidValue(option, value);
        var alignments = new TableAlignments?[length];
        for (int i = 0; i < length; i++)
            alignments[i] = ParseAlignment(option, Value.FromElement(items[i]));
        return alignments;
    }

    private static TableAlignments? ParseAlignment(string option, Value value) =>
        IsNaN(value) ? null : ParseEnum<TableAlignments>(option, value, AlignPrefix);

    /// <summary>
    /// Null reads as NaN, one merge as a four-element vector, and several as an N-by-4 matrix, the
    /// shapes ParseMerges accepts.
    /// </summary>
    private static Value MergesValue(int[][]? merges)
    {
        if (merges is null) return Value.RealNaN;
        if (merges.Length == 1) return ListValue([.. merges[0].Select(i => (double)i)]);
        var matrix = new Matrix(merges.Length, 4);
        for (int i = 0; i < merges.Length; i++)
            for (int j = 0; j < 4; j++)
                matrix[i, j] = new RealValue(merges[i][j]);
        return new(matrix, false);
    }

    /// <summary>
    /// A four-element vector gives one merge, a matrix with four columns gives one merge per row,
    /// and any other shape throws.
    /// </summary>
    private static int[][]? ParseMerges(string option, Value value)
    {
        if (IsNaN(value)) return null;
        if (value.IsVector)
        {
            var v = (Vector)value;
            if (v.Length != 4) throw InvalidValue(option, value);
            return [ParseMerge(option, value, k => v[k])];
        }
        if (value.IsMatrix)
        {
            var M = (Matrix)value;
            if (M.ColCount != 4) throw InvalidValue(option, value);
            var merges = new int[M.RowCount][];
            for (int i = 0; i < merges.Length; i++)
                merges[i] = ParseMerge(option, value, k => M[i, k]);
            return merges;
        }
        throw InvalidValue(option, value);
    }

    /// <summary>
    /// Each of the four numbers must be an integer from 1 to 1e7, the third must not be below the
    /// first and the fourth not below the second: [2, 1, 4, 3] passes, while [5, 1, 4, 3] throws
    /// because 4 is below 5.
    /// </summary>
    private static int[] ParseMerge(string option, Value value, Func<int, RealValue> element)
    {
        var merge = new int[4];
        for (int i = 0; i < 4; i++)
        {
            double d = ParseNumber(option, Value.FromElement(element(i)));
            if (!double.IsInteger(d) || d < 1 || d > 1e7) throw InvalidValue(option, value);
            merge[i] = (int)d;
        }
        if (merge[2] < merge[0] || merge[3] < merge[1]) throw InvalidValue(option, value);
        return merge;
    }
}
