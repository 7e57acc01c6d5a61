/*
 * Draws data charts (bars and columns, lines, smooth curves, filled areas, scatter points,
 * bubbles, pies, donuts and radar charts) from a DataPlotData set into a PNG bitmap or an SVG
 * drawing, and returns the HTML or SVG markup for it. Plot stores the chart kind, data, formatted
 * labels and plot size in fields, then hands off to a Cartesian, pie or radar routine. Each
 * routine sizes its margins and then creates a Surface, which fixes the image size. It draws
 * through that surface and returns what Finish produces. Every outline is built once in a Shape,
 * which records a Skia path and SVG path data side by side, so both outputs draw the same
 * geometry. The legend list is filled before the margins are fitted, because its width and height
 * feed into them.
 */
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Calcpad.Core
{
    internal sealed partial class DataPlotter : Plotter
    {
        public DataPlotter(MathParser parser, PlotSettings settings) : base(parser, settings) { }

        // ── Layout ──

        // Screen-pixel gap between adjacent labels, ticks and lines
        private float Pad => CornerPadding;                // axis → label
        /// <summary>
        /// The gap is 3 pixels times the screen scale, so at a scale factor of 2 adjacent texts and
        /// ticks stand 6 pixels apart.
        /// </summary>
        private float Gap => 3f * ScreenScaleFactor;       // label → label, tick → label

        // Line widths, in screen pixels
        private float LineWidth => 1.7f * ScreenScaleFactor;          // line and smooth curves
        /// <summary>
        /// The base dot radius, multiplied per series by its thickness setting, and by a further
        /// 1.2 for scatter and bubble series.
        /// </summary>
        private float DotRadius => 2.5f * ScreenScaleFactor;          // points
        private float HaloWidth => 2.5f * ScreenScaleFactor;          // halo around texts

        // Translucency of bars, lighter on charts
        private byte BarAlpha => _kind == DataPlotKind.Chart ? (byte)0xB3 : (byte)0xD9;

        // Styles of the items in the legend loop
        private enum Mark { Line, Swatch, Dot }
        /// <summary>
        /// Series is the series index for lines and dots, but the slice index on pie charts;
        /// DrawLegend uses it for the color and the line style of the symbol.
        /// </summary>
        private readonly record struct LegendItem(string Name, int Series, Mark Mark);
        /// <summary>
        /// Shared legend state: AddLegendItems or PlotPie fill it, FitLegend and LegendSample read
        /// it to size the right margin, and DrawLegend draws it, so it must be complete before the
        /// margins are set.
        /// </summary>
        private readonly List<LegendItem> _legend = [];

        /// <summary>
        /// The vertices and scale of the chart currently being drawn.
        /// All series are plotted in data coordinates, which may be exchanged
        /// between the axes when <see cref="PlotOptions.FlipAxes"/> is set,
        /// and then drawn.
        /// </summary>
        private DataPlotKind _kind;
        /// <summary>
        /// The data being plotted, read by the tooltip, tag and legend helpers as well as by the
        /// plot routines.
        /// </summary>
        private DataPlotData _data;
        /// <summary>
        /// The formatted category labels, or null when the data has none, in which case categories
        /// are numbered from 1.
        /// </summary>
        private string[] _labels;
        /// <summary>
        /// The label size returned by GetLabelSize; _th is added to every text's y coordinate, and
        /// 2·_th serves as the text height above the baseline.
        /// </summary>
        private float _tw, _th;
        /// <summary>
        /// The plot area in screen pixels, without margins; PlotRadar overwrites it once the chart
        /// extent is known.
        /// </summary>
        private int _plotWidth, _plotHeight;

        /// <summary>
        /// The graphic primitives shared by the PNG and the SVG output.
        /// A primitive is a <see cref="Shape"/> with its <see cref="Paint"/>
        /// and an optional title, which serves as an SVG tooltip.
        /// </summary>
        private readonly record struct AxisLabel(double Value, string Text);
        /// <summary>
        /// A zero-alpha fill or stroke, or a stroke width of zero or less, means that part is not
        /// painted; Dash holds dash lengths in multiples of the stroke width.
        /// </summary>
        private readonly record struct Paint(SKColor Fill, SKColor Stroke, float Width, float[] Dash = null);
        /// <summary>
        /// PngSurface maps each pen to one of the plotter's paints, and SvgSurface uses the enum
        /// name as the SVG class of the line.
        /// </summary>
        private enum GridPen { Grid, Frame, Tick, Axis }
        /// <summary>
        /// Shape builds one outline twice at once: every command goes to an SKPathBuilder for the
        /// bitmap and is appended as SVG path data, with coordinates rounded to two decimals, so
        /// both outputs stay in step.
        /// </summary>
        private sealed class Shape : IDisposable
        {
            internal string SvgData => _svg.ToString();
            /// <summary>
            /// The first access detaches the built path from the builder and caches it, so all
            /// geometry must be added before the shape is drawn on a PNG surface.
            /// </summary>
            internal SKPath Path => _path ?? (_path = _builder.Detach());

            /// <summary>
            /// Starts a new figure; clearing _isEmpty tells ArcTo that later arcs should connect to
            /// the current point instead of starting their own figure.
            /// </summary>
            internal void MoveTo(SKPoint p)
            {
                _builder.MoveTo(p);
                Append('M', p.X, p.Y);
                _isEmpty = false;
            }
            internal void LineTo(SKPoint p)
            {
                _builder.LineTo(p);
                Append('L', p.X, p.Y);
            }
            internal void Close()
            {
                _builder.Close();
                _svg.Append('Z');
            }

            /// <summary>
            /// A closed axis-aligned rectangle with its top-left corner at (x, y), traced clockwise
            /// on screen.
            /// </summary>
            internal void Rect(double x, double y, double w, double h)
            {
                MoveTo(new((float)x, (float)y));
                LineTo(new((float)(x + w), (float)y));
                LineTo(new((float)(x + w), (float)(y + h)));
                LineTo(new((float)x, (float)(y + h)));
                Close();
            }

            /// <summary>
            /// Joins the points with straight segments; the span must hold at least one point, and
            /// callers pass runs of two or more.
            /// </summary>
            internal void Polyline(ReadOnlySpan<SKPoint> points)
            {
                MoveTo(points[0]);
                for (var j = 1; j < points.Length; j++)
                    LineTo(points[j]);
            }

            /// <summary>
            /// Turns the points into a Catmull-Rom spline written as cubic Bézier segments, so the
            /// curve passes through every point; the span must hold at least one point.
            /// </summary>
            internal void Smooth(ReadOnlySpan<SKPoint> points)
            {
                MoveTo(points[0]);
                var n = points.Length;
                for (var j = 0; j < n - 1; j++)
                {
                    // At the ends the neighbour index is clamped, so the first and last points
                    // serve as their own outer neighbours and the curve leaves them toward the
                    // next point.
                    var p0 = points[Math.Max(j - 1, 0)];
                    var p1 = points[j];
                    var p2 = points[j + 1];
                    var p3 = points[Math.Min(j + 2, n - 1)];
                    // Each control point lies a sixth of the neighbours' difference away from its
                    // end point; for p0=(0,0), p1=(1,1), p2=(2,1) the first control point is (1 +
                    // 2/6, 1 + 1/6) = (1.33, 1.17).
                    var c1 = new SKPoint(p1.X + (p2.X - p0.X) / 6, p1.Y + (p2.Y - p0.Y) / 6);
                    var c2 = new SKPoint(p2.X - (p3.X - p1.X) / 6, p2.Y - (p3.Y - p1.Y) / 6);
                    _builder.CubicTo(c1, c2, p2);
                    Append('C', c1.X, c1.Y);
                    Append(' ', c2.X, c2.Y);
                    Append(' ', p2.X, p2.Y);
                }
            }

            /// <summary>
            /// Draws an arc. The angles are in degrees, clockwise on screen,
            /// and the sweep is split into steps of at most 90°.
            /// </summary>
            internal void ArcTo(double cx, double cy, double r,
                                double a1, double da)
            {
                // Joins the arc's start point to the current figure with a line, or opens a figure
                // there when the shape is still empty, which lets Wedge chain an outer and an
                // inner arc into one band.
                var p = PointAt(cx, cy, r, a1);
                if (_isEmpty)
                    MoveTo(p);
                else
                    LineTo(p);
                var rect = new SKRect((float)(cx - r), (float)(cy - r),
                                      (float)(cx + r), (float)(cy + r));
                // The sweep is split into the fewest pieces of at most 90°: 100° gives n = 2 steps
                // of 50°, 360° gives 4 steps of 90°, and a zero sweep gives no pieces; the 1e-9
                // stops 90° from rounding up to 2.
                var n = (int)Math.Ceiling(Math.Abs(da) / 90 - 1e-9);
                var step = da / Math.Max(n, 1);
                var rs = Format(r);
                for (var i = 0; i < n; i++)
                {
                    var a = a1 + i * step;
                    // With forceMoveTo false the arc continues the current figure from the point
                    // already reached.
                    _builder.ArcTo(rect, (float)a, (float)step, false);
                    var q = PointAt(cx, cy, r, a + step);
                    // Every piece spans at most 90°, so the large-arc flag is always 0; the sweep
                    // flag is 1 for positive steps, which run clockwise on a y-down screen.
                    _svg.Append('A').Append(rs).Append(' ').Append(rs)
                        .Append(step > 0 ? " 0 0 1 " : " 0 0 0 ")
                        .Append(Format(q.X)).Append(' ').Append(Format(q.Y));
                }
            }

            /// <summary>
            /// Draws a pie wedge or a donut band between the radii r1 and r2.
            /// </summary>
            internal void Wedge(double cx, double cy, double r1, double r2,
                                double a1, double da, bool isClosed = true)
            {
                // A radius of zero or less gives a pie slice; a positive inner radius gives a band
                // between the two circles.
                if (r1 <= 0)
                {
                    // Slices of a pie chart, other than a full circle, start in the center
                    if (isClosed && Math.Abs(da) < 360)
                        MoveTo(new((float)cx, (float)cy));
                    ArcTo(cx, cy, r2, a1, da);
                }
                else
                {
                    ArcTo(cx, cy, r2, a1, da);
                    // The inner arc runs backward from the end angle, so outer and inner edges
                    // form one closed outline, e.g. 0° to 90° outside and then 90° back to 0°
                    // inside.
                    ArcTo(cx, cy, r1, a1 + da, -da);
                }
                // PlotRadar passes false with r1 = 0 and a 360° sweep to draw an open ring outline
                // with no line to the centre.
                if (isClosed)
                    Close();
            }

            /// <summary>
            /// Converts degrees to radians; with y pointing down on screen, growing angles turn
            /// clockwise and −90° points straight up.
            /// </summary>
            private static SKPoint PointAt(double cx, double cy, double r, double angle)
            {
                var a = angle * Math.PI / 180;
                return new((float)(cx + r * Math.Cos(a)), (float)(cy + r * Math.Sin(a)));
            }

            private void Append(char command, float x, float y) =>
                _svg.Append(command).Append(Format(x)).Append(' ').Append(Format(y));

            /// <summary>
            /// Rounds to two decimals in the invariant culture, so 12.3456 becomes "12.35" and the
            /// decimal separator is always a point.
            /// </summary>
            internal static string Format(double d) =>
                Math.Round(d, 2).ToString(CultureInfo.InvariantCulture);

            /// <summary>
            /// Frees the cached path, when one was detached, and the builder; each Shape is used
            /// once inside a using block.
            /// </summary>
            public void Dispose()
            {
                _path?.Dispose();
                _builder.Dispose();
            }

            private readonly SKPathBuilder _builder = new();
            private readonly StringBuilder _svg = new();
            private SKPath _path;
            private bool _isEmpty = true;
        }

        /// <summary>
        /// Draws the primitives, either into a raster bitmap,
        /// or into a vector SVG drawing with tooltips.
        /// </summary>
        private abstract class Surface
        {
            /// <summary>
            /// Fills and strokes a shape according to the paint; the tooltip only has an effect on
            /// the SVG surface.
            /// </summary>
            internal abstract void Draw(Shape shape, in Paint paint, string tooltip = null);
            internal abstract void Circle(double x, double y, double r,
                                          in Paint paint, string tooltip = null);
            /// <summary>
            /// An invisible target around a data point that carries its tooltip.
            /// </summary>
            internal abstract void Hit(double x, double y, double r, string tooltip);
            internal abstract void Line(double x1, double y1, double x2, double y2, GridPen pen);
            internal abstract void Frame(double x, double y, double w, double h);
            internal abstract void Text(string text, double x, double y,
                                        SKTextAlign align, double angle = 0,
                                        bool isHalo = false);
            internal abstract void BeginClip(double x, double y, double w, double h);
            internal abstract void EndClip();
            /// <summary>
            /// Draws the chart and axis titles through the plotter's own PNG or SVG routine.
            /// </summary>
            internal abstract void Titles();
            /// <summary>
            /// Completes the image and returns its markup; after this the surface is not used
            /// again.
            /// </summary>
            internal abstract string Finish(string fileName);
        }

        /// <summary>
        /// The raster surface of the PNG output. The graphics are antialiased.
        /// </summary>
        private sealed class PngSurface : Surface
        {
            private readonly DataPlotter _plotter;
            /// <summary>
            /// The bitmap takes the plotter's Width and Height at construction, so the margins must
            /// be final before CreateSurface is called.
            /// </summary>
            private readonly SKBitmap _bitmap;
            private readonly SKCanvas _canvas;

            internal PngSurface(DataPlotter plotter)
            {
                _plotter = plotter;
                _bitmap = new(plotter.Width, plotter.Height);
                _canvas = new(_bitmap);
            }

            internal override void Draw(Shape shape, in Paint paint, string tooltip = null)
            {
                var path = shape.Path;
                // The fill is painted first and the stroke over it, so outlines stay visible on
                // top of translucent fills.
                if (paint.Fill.Alpha > 0)
                {
                    using var brush = new SKPaint { Style = SKPaintStyle.Fill, Color = paint.Fill, IsAntialias = true };
                    _canvas.DrawPath(path, brush);
                }
                if (paint.Stroke.Alpha > 0 && paint.Width > 0)
                {
                    using var pen = CreateStroke(paint);
                    _canvas.DrawPath(path, pen);
                    // The dash effect is created anew for each stroke, so it is disposed here once
                    // the path is drawn.
                    pen.PathEffect?.Dispose();
                }
            }

            internal override void Circle(double x, double y, double r,
                                          in Paint paint, string tooltip = null)
            {
                if (paint.Fill.Alpha > 0)
                {
                    using var brush = new SKPaint { Style = SKPaintStyle.Fill, Color = paint.Fill, IsAntialias = true };
                    _canvas.DrawCircle((float)x, (float)y, (float)r, brush);
                }
                if (paint.Stroke.Alpha > 0 && paint.Width > 0)
                {
                    // Circles are always drawn solid, so a series' dash pattern does not break up
                    // its dots.
                    using var pen = CreateStroke(paint with { Dash = null });
                    _canvas.DrawCircle((float)x, (float)y, (float)r, pen);
                }
            }

            private static SKPaint CreateStroke(Paint paint)
            {
                var pen = new SKPaint
                {
                    Style = SKPaintStyle.Stroke,
                    Color = paint.Stroke,
                    StrokeWidth = paint.Width,
                    StrokeJoin = SKStrokeJoin.Round,
                    StrokeCap = SKStrokeCap.Round,
                    IsAntialias = true
                };
                if (paint.Dash is not null)
                {
                    var width = paint.Width;
                    // Dash lengths are in stroke widths: a pattern of [3, 2] at width 2 becomes 6
                    // pixels on and 4 off.
                    pen.PathEffect = SKPathEffect.CreateDash(
                                         [.. paint.Dash.Select(d => d * width)], 0);
                    // Round caps would extend every dash by half the width at each end and fill
                    // the gaps, so dashed strokes use butt caps.
                    pen.StrokeCap = SKStrokeCap.Butt;
                }
                return pen;
            }

            // A bitmap has no tooltips
            internal override void Hit(double x, double y, double r, string tooltip) { }

            /// <summary>
            /// Each pen selects one of the plotter's prepared paints; Grid is also the fallback for
            /// any other value.
            /// </summary>
            internal override void Line(double x1, double y1, double x2, double y2, GridPen pen) =>
                _canvas.DrawLine((float)x1, (float)y1, (float)x2, (float)y2, pen switch
                {
                    GridPen.Frame => _plotter.framePen,
                    GridPen.Tick => _plotter.tickPen,
                    GridPen.Axis => _plotter.axisPen,
                    _ => _plotter.gridPen
                });

            internal override void Frame(double x, double y, double w, double h) =>
                _canvas.DrawRect((float)x, (float)y, (float)w, (float)h, _plotter.framePen);

            internal override void Text(string text, double x, double y,
                                        SKTextAlign align, double angle = 0,
                                        bool isHalo = false)
            {
                // Raster output has no theme, the texts are black
                _plotter.textPen.Color = SKColors.Black;
                // The rotation pivots on the text anchor, so a −45° label turns about the point
                // where it is anchored.
                if (angle != 0)
                {
                    _canvas.Save();
                    _canvas.RotateDegrees((float)angle, (float)x, (float)y);
                }
                if (isHalo)
                {
                    // A white outline behind the text, so it stays
                    // readable where it crosses grids, curves and bars
                    using var halo = new SKPaint
                    {
                        Style = SKPaintStyle.Stroke,
                        Color = SKColors.White,
                        StrokeWidth = _plotter.HaloWidth,
                        StrokeJoin = SKStrokeJoin.Round,
                        IsAntialias = true
                    };
                    // The halo is drawn first as a white stroke of the same text, and the text is
                    // filled over it.
                    _canvas.DrawText(text, (float)x, (float)y, align, _plotter.textFont, halo);
                }
                _canvas.DrawText(text, (float)x, (float)y, align, _plotter.textFont, _plotter.textPen);
                if (angle != 0)
                    _canvas.Restore();
            }

            internal override void BeginClip(double x, double y, double w, double h)
            {
                _canvas.Save();
                _canvas.ClipRect(new SKRect((float)x, (float)y,
                                            (float)(x + w), (float)(y + h)));
            }

            internal override void EndClip() => _canvas.Restore();

            internal override void Titles() => _plotter.DrawTitlesPng(_canvas);

            internal override string Finish(string fileName)
            {
                string file;
                // Without a file name the bitmap is embedded as base64; otherwise it is saved
                // under ImagePath and linked through ImageUri plus the file name.
                if (string.IsNullOrEmpty(fileName))
                    file = ImageToBase64(_bitmap);
                else
                {
                    file = _plotter.Settings.ImageUri + fileName;
                    PngToFile(_bitmap, _plotter.Settings.ImagePath, fileName);
                }
                // The canvas and bitmap are disposed here, which makes each PngSurface single-use.
                _canvas.Dispose();
                _bitmap.Dispose();
                return _plotter.HtmlImg(file);
            }
        }

        /// <summary>
        /// A vector output with native element tooltips. The stylesheet
        /// highlights the data symbols on hover.
        /// </summary>
        private sealed class SvgSurface : Surface
        {
            /// <summary>
            /// Hit circles are invisible until hovered, when they darken to a quarter-opaque black;
            /// shapes with the tip class fade to 70% opacity on hover.
            /// </summary>
            private const string Css = ".plot .hit{fill:transparent;stroke:none;}" +
                                       ".plot .hit:hover{fill:rgba(0,0,0,0.25);}" +
                                       ".plot .tip:hover{opacity:0.7;}";
            private readonly DataPlotter _plotter;
            private readonly SvgDrawing _svg;

            internal SvgSurface(DataPlotter plotter)
            {
                _plotter = plotter;
                _svg = new(plotter.Width, plotter.Height, plotter.ScreenScaleFactor);
                // The halo class paints text as a white stroke of the halo width, which the Text
                // method writes under the visible text.
                _svg.AddCss(Css + ".plot text.halo{fill:white;stroke:white;" +
                            "stroke-width:" + Shape.Format(plotter.HaloWidth) + "px;" +
                            "stroke-linejoin:round;}");
            }

            /// <summary>
            /// Only shapes that carry a tooltip get the tip class and so the hover effect.
            /// </summary>
            internal override void Draw(Shape shape, in Paint paint, string tooltip = null) =>
                _svg.DrawStyledPath(shape.SvgData, GetStyle(paint), tooltip, tooltip is null ? null : "tip");

            internal override void Circle(double x, double y, double r,
                                          in Paint paint, string tooltip = null) =>
                _svg.DrawStyledCircle(x, y, r, GetStyle(paint with { Dash = null }),
                                      tooltip, tooltip is null ? null : "tip");

            /// <summary>
            /// The hit circle has no style of its own; the hit class in the stylesheet makes it
            /// transparent.
            /// </summary>
            internal override void Hit(double x, double y, double r, string tooltip) =>
                _svg.DrawStyledCircle(x, y, r, null, tooltip, "hit");

            /// <summary>
            /// The enum name becomes the SVG class, for example "Grid" or "Axis".
            /// </summary>
            internal override void Line(double x1, double y1, double x2, double y2, GridPen pen) =>
                _svg.DrawLine(x1, y1, x2, y2, pen.ToString());

            internal override void Frame(double x, double y, double w, double h) =>
                _svg.DrawRectangle(x, y, w, h, nameof(GridPen.Frame));

            internal override void Text(string text, double x, double y,
                                        SKTextAlign align, double angle = 0,
                                        bool isHalo = false)
            {
                // The alignment is mapped to small text classes: "mid" for centred, "end" for
                // right-aligned and "left" for everything else.
                var style = align switch
                {
                    SKTextAlign.Center => "sm mid",
                    SKTextAlign.Right => "sm end",
                    _ => "sm left"
                };
                // The halo is a white outline behind the text, written under it.
                if (isHalo)
                    _svg.DrawText(text, x, y, style + " halo", angle);
                // The visible text always follows its halo, so in SVG order it is drawn on top.
                _svg.DrawText(text, x, y, style, angle);
            }

            internal override void BeginClip(double x, double y, double w, double h) =>
                _svg.BeginClip(x, y, w, h);

            internal override void EndClip() => _svg.EndClip();

            internal override void Titles() => _plotter.DrawTitlesSvg(_svg);

            internal override string Finish(string fileName)
            {
                // Inline output cuts the first four characters of the drawing's markup and writes
                // an svg tag with the plot class in their place, so the stylesheet rules scoped to
                // .plot apply.
                if (string.IsNullOrEmpty(fileName))
                    // Inline drawings get the class of the plot
                    return "<svg class=\"plot\" " + _svg.ToString()[4..];
                // The drawing is saved under ImagePath and linked through ImageUri plus the file
                // name.
                SvgToFile(_svg, _plotter.Settings.ImagePath, fileName);
                return _plotter.HtmlImg(_plotter.Settings.ImageUri + fileName);
            }

            private static string GetStyle(in Paint paint)
            {
                var sb = new StringBuilder();
                // Builds an inline style such as
                // "fill:…;stroke:…;stroke-width:1.7;stroke-linejoin:round;stroke-linecap:round";
                // with no visible stroke it ends at ";stroke:none".
                sb.Append(paint.Fill.Alpha > 0 ? "fill:" + ToSvgColor(paint.Fill) : "fill:none");
                if (paint.Stroke.Alpha == 0 || paint.Width <= 0)
                    return sb.Append(";stroke:none").ToString();
                sb.Append(";stroke:").Append(ToSvgColor(paint.Stroke))
                  .Append(";stroke-width:").Append(Shape.Format(paint.Width))
                  .Append(";stroke-linejoin:round");
                // As on the bitmap, a solid line gets round caps, while a dashed line gets a dash
                // array scaled by the width and the default caps.
                if (paint.Dash is null)
                    sb.Append(";stroke-linecap:round");
                else
                {
                    var width = paint.Width;
                    sb.Append(";stroke-dasharray:")
                      .Append(string.Join(' ', paint.Dash.Select(d => Shape.Format(d * width))));
                }
                return sb.ToString();
            }
        }

        internal string Plot(DataPlotKind kind, DataPlotData data)
        {
            // These fields are shared by every helper below, so they are set before any layout
            // starts.
            _kind = kind;
            _data = data;
            // Each label becomes its text when it is a string, or its number with units; null data
            // labels leave _labels null.
            _labels = data.Labels?
                          .Select(FormatLabel)
                          .ToArray();
            (_tw, _th) = GetLabelSize();
            InitLabels();
            // Options sizes are in logical units; multiplying by the screen scale gives pixels,
            // e.g. 400 × 1.5 = 600.
            _plotWidth = (int)(Options.Width * ScreenScaleFactor);
            _plotHeight = (int)(Options.Height * ScreenScaleFactor);
            // Every kind other than Pie, Donut and Radar is drawn on Cartesian axes.
            return kind switch
            {
                DataPlotKind.Pie or DataPlotKind.Donut => PlotPie(),
                DataPlotKind.Radar => PlotRadar(),
                _ => PlotCartesian()
            };
        }

        /// <summary>
        /// Builds a Cartesian chart in three passes. First it finds the category and value ranges,
        /// including bar margins, zero baselines, bubble radii and headroom. Then it chooses grid,
        /// labels and margins. Last it draws grid, axes, series and tags through a surface. The
        /// category axis is vertical for horizontal bar charts.
        /// </summary>
        private string PlotCartesian()
        {
            var series = _data.Series;
            var sc = series.Count;
            var kinds = series.Select(s => s.Kind).ToArray();
            // Each bar series gets its own slot beside the others in a category
            var barIndex = new int[sc];
            var barCount = 0;
            for (var k = 0; k < sc; k++)
                barIndex[k] = IsBar(kinds[k]) ? barCount++ : -1;
            var hasBars = barCount > 0;
            // Bar charts lie on their side, unless the axes are flipped
            var isHorizontal = kinds.All(k => k == DataPlotKind.Bar) != Options.FlipAxes;
            // Bars and filled areas grow from zero
            var hasBase = hasBars || kinds.Contains(DataPlotKind.Fill);
            var isStacked = Options.Stack;
            var hasXValues = series.Any(s => s.X is not null);
            // Categories are labelled when names are given, or when no series has X values and the
            // points are simply numbered.
            var hasLabels = _labels is not null || !hasXValues;
            var length = series.Max(static s => s.Y.Length);
            // A series without X values gets positions 1, 2, 3 … up to its own length.
            var pos = series.Select(static s => s.X ?? [.. Enumerable.Range(1, s.Y.Length).Select(static i => (double)i)]).ToArray();
            // GetLevels returns, per series and point, the value where a bar or area starts and
            // where it ends; stacking lifts each series onto the ones before it.
            var (basePos, topPos) = GetLevels(isStacked);
            // The category range of the points with finite values
            var minSpacing = GetMinSpacing(pos);
            var pMin = double.PositiveInfinity;
            var pMax = double.NegativeInfinity;
            for (var k = 0; k < sc; k++)
                for (var j = 0; j < pos[k].Length; j++)
                    if (double.IsFinite(pos[k][j]) && double.IsFinite(topPos[k][j]))
                    {
                        pMin = Math.Min(pMin, pos[k][j]);
                        pMax = Math.Max(pMax, pos[k][j]);
                    }
            // When no point has both a finite position and a finite value, the category range
            // falls back to 1 … length, and to 1 … 1 for empty data.
            if (pMin > pMax)
            {
                pMin = 1;
                pMax = Math.Max(length, 1);
            }
            // Bars fill 70% of the smallest spacing; with spacing 1 and two unstacked bar series
            // each bar is 0.35 wide, while stacked bars share one 0.7 slot.
            var minWidth = .7 * minSpacing;
            var barWidth = isStacked || barCount == 0 ? minWidth : minWidth / barCount;
            // A lone bar series on a Chart-kind plot is drawn at half width.
            if (_kind == DataPlotKind.Chart && barCount == 1)
                barWidth /= 2;

            var bMin = pMin; var bMax = pMax;
            // The category margin of a bar chart
            if (hasBars || pMin == pMax)
            {
                // Half a spacing on each side keeps the outer bars, or a single category, inside
                // the plot.
                bMin -= minSpacing / 2;
                bMax += minSpacing / 2;
            }
            // No zero-width range when there is only one category
            if (bMin == bMax)
                FixBounds(ref bMin, ref bMax);
            // The value range covers every finite top value, and for bars and filled areas also
            // their base values, since those are drawn down to the base.
            var vMin = double.PositiveInfinity;
            var vMax = double.NegativeInfinity;
            for (var k = 0; k < sc; k++)
            {
                var drawn = IsBar(kinds[k]) || kinds[k] == DataPlotKind.Fill;
                for (var j = 0; j < topPos[k].Length; j++)
                    if (double.IsFinite(topPos[k][j]))
                    {
                        vMin = Math.Min(vMin, topPos[k][j]);
                        vMax = Math.Max(vMax, topPos[k][j]);
                        if (drawn)
                        {
                            vMin = Math.Min(vMin, basePos[k][j]);
                            vMax = Math.Max(vMax, basePos[k][j]);
                        }
                    }
            }
            (var dataMin, var dataMax) = (vMin, vMax);
            // No finite value leaves a default 0 … 1 range; a single repeated value, like 5 … 5,
            // is stretched to include zero, giving 0 … 5.
            if (vMin > vMax)
                (vMin, vMax) = (0, 1);
            else if (vMin == vMax)
            {
                // For a negative single value such as −3 the range becomes −3 … 0.
                vMin = Math.Min(vMin, 0);
                vMax = Math.Max(vMax, 0);
            }
            if (hasBase)
            {
                // Bars and areas grow from zero
                vMin = Math.Min(vMin, 0);
                vMax = Math.Max(vMax, 0);
            }
            else if (kinds.Any(k => k is DataPlotKind.Line or DataPlotKind.Smooth))
            {
                // A line touching an axis looks like an axis itself
                if (vMin > 0 && vMin < .35 * vMax)
                    vMin = 0;
                else if (vMax < 0 && vMax > .35 * vMin)
                    vMax = 0;
            }
            (var valMin, var valMax) = (vMin, vMax);
            // valMin and valMax keep the data range before FixBounds for the headroom check; under
            // the line rule above, data from 2 to 10 starts the axis at 0 because 2 < 3.5, while
            // data from 8 to 10 keeps 8.
            FixBounds(ref vMin, ref vMax);

            // Bubbles have their radius proportional to the square root of
            // |d|, up to 8% of the smaller plot dimension for the largest
            // magnitude in the data set
            var maxRadius = .08 * Math.Min(_plotWidth, _plotHeight);
            // The largest finite |d| of all bubble series; it stays zero when there are no
            // bubbles, and then the bubble handling below is skipped.
            var maxSize = 0.0;
            // Only bubble series with size data count toward the largest magnitude.
            for (var k = 0; k < sc; k++)
            {
                if (kinds[k] != DataPlotKind.Bubble || series[k].D is null)
                    continue;
                foreach (var d in series[k].D)
                    if (double.IsFinite(d))
                        maxSize = Math.Max(maxSize, Math.Abs(d));
            }
            if (maxSize > 0)
            {
                // On horizontal charts the value axis runs across, so the pixel lengths are
                // swapped to match each axis.
                var width = isHorizontal ? _plotHeight : _plotWidth;
                var height = isHorizontal ? _plotWidth : _plotHeight;
                // A bubble reaches beyond its center by its radius
                var vRad = (vMax - vMin) * maxRadius / (height - 2 * maxRadius);
                var bRad = (bMax - bMin) * maxRadius / (width - 2 * maxRadius);
                // The value axis is only widened when finite data exists; the category axis is
                // widened around the point range.
                if (dataMin <= dataMax)
                {
                    vMin = Math.Min(vMin, dataMin - vRad);
                    vMax = Math.Max(vMax, dataMax + vRad);
                }
                bMin = Math.Min(bMin, pMin - bRad);
                bMax = Math.Max(bMax, pMax + bRad);
            }
            // The category and value ranges are assigned to horizontal and vertical screen axes
            // according to the orientation.
            var (hMin, hMax, vertMin, vertMax) =
                isHorizontal ? (vMin, vMax, bMin, bMax) : (bMin, bMax, vMin, vMax);

            // Initial margins and grid, to find the label steps
            SetMargins(1.5 * Margin, .75 * Margin, Margin, Margin);
            // The first grid uses guessed margins only to obtain label steps for snapping; it is
            // recomputed once the limits are final.
            var grid = GetGrid(hMin, hMax, vertMin, vertMax);
            // Open limits snap to whole label steps
            if (isHorizontal && double.IsNaN(Options.MinX))
                hMin = NiceFloor(hMin, grid.LabelStepX);
            if (isHorizontal && double.IsNaN(Options.MaxX))
                hMax = NiceCeiling(hMax, grid.LabelStepX);
            if (!isHorizontal && double.IsNaN(Options.MinY))
                vertMin = NiceFloor(vertMin, grid.LabelStepY);
            if (!isHorizontal && double.IsNaN(Options.MaxY))
                vertMax = NiceCeiling(vertMax, grid.LabelStepY);
            // Line and dot outside the plot would be chopped off,
            // so give the value axis some headroom beyond the data
            if (!kinds.All(k => k == DataPlotKind.Bubble))
            {
                // The headroom threshold is 6% of the span when data tags are shown, leaving them
                // room, and 1% otherwise.
                var tol = Options.DataTags ? .06 : .01;
                if (isHorizontal)
                    AddHeadroom(ref hMin, ref hMax, valMin, valMax, grid.LabelStepX, tol, Options.MinX, Options.MaxX);
                else
                    AddHeadroom(ref vertMin, ref vertMax, valMin, valMax, grid.LabelStepY, tol, Options.MinY, Options.MaxY);
            }
            // The user limits override the computed ones
            (hMin, hMax) = ApplyLimits(hMin, hMax, Options.MinX, Options.MaxX);
            (vertMin, vertMax) = ApplyLimits(vertMin, vertMax, Options.MinY, Options.MaxY);
            // The final grid matches the limits after snapping, headroom and user overrides.
            grid = GetGrid(hMin, hMax, vertMin, vertMax);
            // Screen pixels per data unit
            var xs = _plotWidth / (hMax - hMin);
            var ys = _plotHeight / (vertMax - vertMin);

            // Category and value labels. Numeric categories keep their
            // exact x positions, and category names are one step apart.
            List<AxisLabel> axisLx, axisLy;
            // Only category names on the horizontal axis can be rotated; GetCategoryLabels decides
            // whether they are.
            bool isRotatedX = false;
            if (isHorizontal)
            {
                // The data values are on the horizontal axis here
                axisLx = GetNumericLabels(grid.LabelX, hMin, hMax, v => grid.FormatX(v, Writer));
                // With horizontal bars the categories run down the vertical axis, where labels are
                // never rotated.
                axisLy = hasLabels
                             ? GetCategoryLabels(pos, length, ys, false, out _)
                             : GetNumericLabels(grid.LabelY, vertMin, vertMax,
                                                v => grid.FormatY(v, Writer));
            }
            else
            {
                axisLx = hasLabels
                             ? GetCategoryLabels(pos, length, xs, true, out isRotatedX)
                             : GetNumericLabels(grid.LabelX, hMin, hMax,
                                                v => grid.FormatX(v, Writer));
                axisLy = GetNumericLabels(grid.LabelY, vertMin, vertMax,
                                          v => grid.FormatY(v, Writer));
            }
            // Label widths feed the left, right and bottom margins below.
            var lwidth = axisLx.Select(l => Measure(l.Text)).ToArray();
            var lmax = lwidth.DefaultIfEmpty(0f).Max();
            var bBoxW = axisLy.Select(l => Measure(l.Text)).DefaultIfEmpty(0f).Max();
            // The left margin fits the value labels, the tick marks and the axis title
            double leftMargin = Pad + (HasLabelY ? GetLabelYRight() + Gap : 0)
                                    + bBoxW + Gap + TickLength;
            // The first labels on the horizontal axis must not reach past the left edge
            for (var j = 0; j < axisLx.Count; j++)
            {
                // A centred label reaches half its width to the left; a label rotated by −45° and
                // right-aligned reaches about cos 45° × (width + _th).
                var reach = isRotatedX ? .7071 * (lwidth[j] + _th) : .5 * lwidth[j];
                leftMargin = Math.Max(leftMargin, Pad + reach - XOffset(axisLx[j].Value));
            }
            // Rotated labels need the height of their diagonal
            var labelHeight = isRotatedX ? .7071 * (lmax + 2 * _th)
                                     : 2 * _th;
            // The bottom margin stacks tick, gap, label band, gap, an optional axis-title line and
            // the padding.
            var bottomMargin = TickLength + Gap + labelHeight + Gap
                               + (HasLabelX ? LineHeight : 0) + Pad;
            // The last label on the horizontal axis may reach past the right edge.
            var sideMargin = isRotatedX ? .5 * Margin : Math.Max(.5 * Margin, .5 * lmax + Pad);
            // The legend items must exist before FitLegend, which runs after SetMargins because it
            // replaces the right margin and the width just set.
            AddLegendItems();
            SetMargins(leftMargin, sideMargin, GetTopMargin(), bottomMargin);
            FitLegend();

            // The surface is created only now, because the bitmap or drawing size comes from the
            // final Width and Height.
            var surface = CreateSurface();
            var right = Width - Right;
            var yn = Height - Bottom;
            // Category axes get no grid lines, only value axes and numeric positions do
            var gridX = isHorizontal || !hasLabels;
            var gridY = !isHorizontal || !hasLabels;
            if (gridX)
                foreach (var h in grid.GridX)
                    if (h >= hMin && h <= hMax)
                        surface.Line(XPos(h), Top, XPos(h), yn, GridPen.Grid);
            if (gridY)
                foreach (var v in grid.GridY)
                    if (v >= vertMin && v <= vertMax)
                        surface.Line(Left, YPos(v), right, YPos(v), GridPen.Grid);
            // The frame is drawn after the grid lines so it lies over their ends.
            surface.Frame(Left, Top, right - Left, yn - Top);
            // The zero lines
            if (gridX && hMin < 0 && hMax > 0)
                surface.Line(XPos(0), Top, XPos(0), yn, GridPen.Axis);
            if (gridY && vertMin < 0 && vertMax > 0)
                surface.Line(Left, YPos(0), right, YPos(0), GridPen.Axis);
            // Ticks and labels under the horizontal axis
            var xn = yn + TickLength + Gap + 2 * _th;
            // One tick per label; rotated labels end just right of the tick, while straight ones
            // are centred at baseline xn below it.
            foreach (var l in axisLx)
            {
                var x = XPos(l.Value);
                surface.Line(x, yn, x, yn + TickLength, GridPen.Tick);
                if (isRotatedX)
                    surface.Text(l.Text, x + .5 * _th, yn + TickLength + Gap + _th,
                                 SKTextAlign.Right, -45);
                else
                    surface.Text(l.Text, x, xn, SKTextAlign.Center);
            }
            // Value labels are right-aligned a tick and a gap left of the plot.
            var yr = Left - TickLength - Gap;
            foreach (var l in axisLy)
            {
                var y = YPos(l.Value);
                surface.Line(Left - TickLength, y, Left, y, GridPen.Tick);
                // Each label is shifted down by _th, like every text anchored to a point in this
                // file.
                surface.Text(l.Text, yr, y + _th, SKTextAlign.Right);
            }

            // Drop lines from the plot horizon to the points, each once per
            // distinct abscissa, and the points
            var hasUserLimits = HasUserLimits;
            // The clip keeps bars, lines and tags inside the frame when user limits cut off part
            // of the data.
            if (hasUserLimits)
                surface.BeginClip(Left, Top, right - Left, yn - Top);
            // The horizon is the zero line, or the nearest edge of the plot
            var horizon = isHorizontal ? Math.Clamp(0, hMin, hMax) : Math.Clamp(0, vertMin, vertMax);
            // GetDropLines merges series by exact position, so a value range at a shared position
            // gets a single line.
            if (Options.DropLines)
                // Several series may share an abscissa: one line is drawn
                // over their whole value range
                foreach (var (p, (vLo, vHi)) in GetDropLines(pos, topPos, kinds))
                {
                    // Each line spans from the horizon to the data, covering both when the values
                    // lie on either side of it.
                    var p1 = ToPoint(p, Math.Min(vLo, horizon));
                    var p2 = ToPoint(p, Math.Max(vHi, horizon));
                    surface.Line(p1.X, p1.Y, p2.X, p2.Y, GridPen.Frame);
                }
            // Filled areas first, then bars, lines and points on top
            var order = Enumerable.Range(0, sc).OrderBy(k => GetLayer(kinds[k])).ToArray();
            // OrderBy is stable, so series of the same layer keep their original order.
            foreach (var k in order)
            {
                var s = series[k];
                var kind = kinds[k];
                var color = GetSeriesColor(k);
                if (IsBar(kind))
                {
                    // A series may have a differing number of points, the rest
                    // come as gaps, and a stacked series is lifted from zero
                    var sh = GetShift(k);
                    // Points missing a finite value or position are skipped, which leaves gaps.
                    for (var j = 0; j < s.Y.Length; j++)
                        if (double.IsFinite(topPos[k][j]) && double.IsFinite(pos[k][j]))
                        {
                            // With two unstacked bar series of width 0.35, category 3 puts the
                            // bars centred at 2.825 and 3.175.
                            var c = pos[k][j] + sh;
                            var b = ToPoint(c - barWidth / 2, basePos[k][j]);
                            var t = ToPoint(c + barWidth / 2, topPos[k][j]);
                            using var bar = new Shape();
                            // Reversed axes or negative values can place the base right of or
                            // below the top, so the rectangle is normalised to a positive size.
                            bar.Rect(Math.Min(b.X, t.X), Math.Min(b.Y, t.Y),
                                     Math.Abs(t.X - b.X), Math.Abs(t.Y - b.Y));
                            // Bars are translucent, with a thin outline
                            surface.Draw(bar, new(color.WithAlpha(BarAlpha), color, .5f * ScreenScaleFactor), GetTooltip(k, j));
                        }
                    // Bars need no lines, dots or hit circles, since each bar carries its own
                    // tooltip.
                    continue;
                }
                var filled = kind == DataPlotKind.Fill;
                // outer holds the screen points of the series, with NaN marking gaps; inner holds
                // the lower edge of a filled area.
                var outer = new SKPoint[s.Y.Length];
                var inner = new SKPoint[s.Y.Length];
                for (var j = 0; j < outer.Length; j++)
                {
                    var v = pos[k][j];
                    outer[j] = double.IsFinite(topPos[k][j]) && double.IsFinite(v)
                                   ? ToPoint(v, topPos[k][j])
                                   : new SKPoint(float.NaN, float.NaN);
                    // A stacked area closes down onto the series below it, an unstacked one onto
                    // the horizon.
                    if (filled)
                        inner[j] = ToPoint(v, isStacked ? basePos[k][j] : horizon);
                }
                // Connected points, one run between every gap
                var segments = GetSegments(outer);
                // The line paint sets width and dashes, and is shared by lines, smooth curves and
                // the edges of filled areas.
                var style = GetLinePaint(k, color);
                if (filled)
                {
                    // Stacked areas are more opaque (0xBF) than overlapping unstacked ones (0x66),
                    // which must let the series behind them show through.
                    var fill = color.WithAlpha(isStacked ? (byte)0xBF : (byte)0x66);
                    foreach (var (i0, i1) in segments)
                    {
                        using var region = new Shape();
                        // Each region runs forward along the top edge, then back along the lower
                        // edge, and closes, forming one polygon per run.
                        region.MoveTo(outer[i0]);
                        for (var j = i0 + 1; j < i1; j++) region.LineTo(outer[j]);
                        for (var j = i1 - 1; j >= i0; j--) region.LineTo(inner[j]);
                        region.Close();
                        surface.Draw(region, new Paint(fill, SKColors.Transparent, 0));
                    }
                }
                // A run needs at least two points to draw a connector; single points are drawn as
                // dots further below.
                if (kind is DataPlotKind.Line or DataPlotKind.Smooth or DataPlotKind.Fill)
                    foreach (var (i0, i1) in segments)
                        if (i1 - i0 >= 2)
                        {
                            using var curve = new Shape();
                            if (kind == DataPlotKind.Smooth)
                                curve.Smooth(outer.AsSpan(i0, i1 - i0));
                            else
                                curve.Polyline(outer.AsSpan(i0, i1 - i0));
                            surface.Draw(curve, style);
                        }
                // Bubble radii grow with the square root of |d|: with the largest |d| = 100 and a
                // maximum radius of 32, d = 25 gives √0.25 × 32 = 16 pixels, and no bubble is
                // smaller than one scale unit.
                if (kind == DataPlotKind.Bubble && s.D is not null && maxSize > 0)
                {
                    // Large bubbles first, so the small ones stay on top
                    var radius = s.D.Select(d => double.IsFinite(d)
                                                     ? Math.Max(Math.Sqrt(Math.Abs(d) / maxSize) * maxRadius, ScreenScaleFactor)
                                                     : double.NaN)
                                     .ToArray();
                    // Sorting by descending radius draws the big bubbles first, so smaller ones
                    // stay visible; NaN radii sort as zero and are skipped.
                    foreach (var j in Enumerable.Range(0, outer.Length).OrderByDescending(j => double.IsNaN(radius[j]) ? 0 : radius[j]))
                        if (!float.IsNaN(outer[j].X) && !double.IsNaN(radius[j]))
                            surface.Circle(outer[j].X, outer[j].Y, radius[j],
                                           new(color.WithAlpha(128), color, ScreenScaleFactor),
                                           GetTooltip(k, j));
                    // Bubbles carry their own tooltips and need no dots or hit circles; bubble
                    // series without size data fall through and are drawn as scatter dots.
                    continue;
                }
                var isScatter = kind is DataPlotKind.Scatter or DataPlotKind.Bubble;
                // The thickness setting of the series' colour slot enlarges the dots together with
                // its lines.
                var dotRadius = DotRadius * GetThickness(k % DefaultColors.Length);
                if (isScatter)
                    dotRadius *= 1.2f;
                for (var j = 0; j < outer.Length; j++)
                {
                    var p = outer[j];
                    if (!float.IsNaN(p.X))
                    {
                        // A dot is drawn with the Dots option, for scatter series, or for a point
                        // that forms a run of its own and would otherwise be invisible.
                        if (Options.Dots || isScatter || segments.Any(sg => sg.Item2 - sg.Item1 == 1 && sg.Item1 == j))
                            // A separately colored symbol from the connectors
                            surface.Circle(p.X, p.Y, dotRadius, new(color, SKColors.Transparent, 0));
                        // Hit circles are twice the dot radius, so small points are easy to hover.
                        surface.Hit(p.X, p.Y, 2 * dotRadius, GetTooltip(k, j));
                    }
                }
            }

            // Data tags: values at the bars, the bubbles and the points
            if (Options.DataTags)
            {
                // Tags stand two scale units clear of their bar end or dot.
                var margin = 2.0 * ScreenScaleFactor;
                foreach (var k in order)
                {
                    var s = series[k];
                    var kind = kinds[k];
                    var bar = IsBar(kind);
                    var shift = bar ? GetShift(k) : 0;
                    for (var j = 0; j < s.Y.Length; j++)
                        if (double.IsFinite(topPos[k][j]) && double.IsFinite(pos[k][j]))
                        {
                            var txt = FormatNumber(s.Y[j]);
                            var c = pos[k][j] + shift;
                            // Stacked bar values are centred inside their segment.
                            if (bar && isStacked)
                            {
                                var p = ToPoint(c, (topPos[k][j] + basePos[k][j]) / 2);
                                surface.Text(txt, p.X, p.Y + _th, SKTextAlign.Center);
                            }
                            else if (kind == DataPlotKind.Bubble && s.D is not null && maxSize > 0 && double.IsFinite(s.D[j]))
                            {
                                // The value inside the bubble, at its center
                                var p = ToPoint(c, topPos[k][j]);
                                surface.Text(txt, p.X, p.Y + _th, SKTextAlign.Center);
                            }
                            else if (isHorizontal)
                            {
                                var p = ToPoint(c, topPos[k][j]);
                                // A bar growing leftward, or toward a reversed axis, puts its tag
                                // on the left, right-aligned; XOR handles the combinations.
                                var isLeft = (topPos[k][j] < basePos[k][j]) != Options.ReverseX;
                                var dotR = margin + (bar ? 0 : DotRadius);
                                surface.Text(txt, p.X + (isLeft ? -dotR : +dotR), p.Y + _th,
                                             isLeft ? SKTextAlign.Right : SKTextAlign.Left);
                            }
                            else
                            {
                                var p = ToPoint(c, topPos[k][j]);
                                // Only bars can put their tag below: one reaching downward on a
                                // normal axis, or upward on a reversed one.
                                var isBelow = bar && (topPos[k][j] < basePos[k][j]) != Options.ReverseY;
                                var dotR = bar ? 0 : DotRadius;
                                // Tags below start under the point by the dot radius plus margin
                                // plus a text height; tags above end that far above it.
                                var top = isBelow ? p.Y + dotR + margin + 2 * _th
                                                  : p.Y - dotR - margin;
                                var lim = Measure(txt) / 2.0;
                                // The tag is kept within the plot horizontally: for a
                                // 40-pixel-wide tag its centre stays at least 20 pixels from each
                                // edge.
                                var x = Math.Max(Left + lim, Math.Min(p.X, right - lim));
                                surface.Text(txt, x, top, SKTextAlign.Center);
                            }
                        }
                }
            }
            // The clip ends before titles and legend, which lie in the margins.
            if (hasUserLimits)
                surface.EndClip();

            // Plot titles ...
            surface.Titles();
            // ... and the legend at the right
            DrawLegend(surface);
            // A null file name means the image is returned inline.
            return surface.Finish(GetFileName());

            // Screen positions of data coordinates
            double XOffset(double h) => (Options.ReverseX ? hMax - h : h - hMin) * xs;
            double YOffset(double v) => (Options.ReverseY ? vertMax - v : v - vertMin) * ys;
            float XPos(double h) => Clamp(Left + XOffset(h));
            // Screen y grows downward, so values are measured up from the bottom edge yn.
            float YPos(double v) => Clamp(yn - YOffset(v));
            // The category and value coordinates are swapped onto the screen axes for horizontal
            // charts.
            SKPoint ToPoint(double c, double v) =>
                isHorizontal ? new(XPos(v), YPos(c)) : new(XPos(c), YPos(v));
            // The offset of a bar series from the center of its category
            double GetShift(int k) =>
                isStacked ? 0 : (barIndex[k] - (barCount - 1) / 2.0) * barWidth;
        }

        /// <summary>
        /// Horizontal bars and vertical columns are both bar kinds, and share width, shift and tag
        /// rules.
        /// </summary>
        private static bool IsBar(DataPlotKind kind) =>
            kind is DataPlotKind.Bar or DataPlotKind.Column;

        // The drawing order of the series kinds
        private static int GetLayer(DataPlotKind kind) => kind switch
        {
            DataPlotKind.Fill => 0,
            DataPlotKind.Bar or DataPlotKind.Column => 1,
            DataPlotKind.Line or DataPlotKind.Smooth => 2,
            _ => 3
        };

        // The largest coordinate passed to the drawing
        private const double MaxCoordinate = 1e6;

        /// <summary>
        /// Collects the range of values at each distinct abscissa of the
        /// non-bar series, so that when several series share an abscissa
        /// a single drop line is drawn over their whole value range.
        /// </summary>
        private static Dictionary<double, (double, double)> GetDropLines(
            double[][] pos, double[][] hi, DataPlotKind[] kinds)
        {
            // Positions are keyed by exact double, so values at the same position from different
            // series widen one min…max range.
            var dict = new Dictionary<double, (double, double)>();
            for (var k = 0; k < kinds.Length; k++)
            {
                if (IsBar(kinds[k]))
                    continue;
                for (var j = 0; j < hi[k].Length; j++)
                {
                    double p = pos[k][j],
                           v = hi[k][j];
                    if (double.IsFinite(p) && double.IsFinite(v))
                        dict[p] = dict.TryGetValue(p, out var q) ? (Math.Min(q.Item1, v),
                                                                     Math.Max(q.Item2, v))
                                                                : (v, v);
                }
            }
            return dict;
        }

        /// <summary>
        /// The smallest gap between two distinct abscissa values of the plot,
        /// which sets the width of a bar and the margin of the category axis.
        /// </summary>
        private static double GetMinSpacing(double[][] pos)
        {
            // Uses every distinct finite position of all series, in ascending order.
            var all = pos.SelectMany(p => p).Where(double.IsFinite).Distinct().Order().ToArray();
            var min = double.PositiveInfinity;
            for (var j = 1; j < all.Length; j++)
                min = Math.Min(min, all[j] - all[j - 1]);
            // With fewer than two distinct positions the spacing defaults to 1.
            return double.IsFinite(min) && min > 0 ? min : 1;
        }

        /// <summary>
        /// Splits a vertex run into the contiguous non-gap ranges [start, end).
        /// </summary>
        private static List<(int start, int end)> GetSegments(SKPoint[] points)
        {
            // For [P, NaN, P, P] the runs are (0, 1) and (2, 4).
            var segments = new List<(int, int)>();
            var start = -1;
            // Going one index past the end lets the final run be closed by the same branch as a
            // gap.
            for (var j = 0; j <= points.Length; j++)
            {
                var valid = j < points.Length && !float.IsNaN(points[j].X);
                if (valid && start < 0)
                    start = j;
                else if (!valid && start >= 0)
                {
                    segments.Add((start, j));
                    start = -1;
                }
            }
            return segments;
        }

        /// <summary>
        /// Computes a grid layout for the given data box.
        /// </summary>
        private Plotter.GridLayout GetGrid(double hMin, double hMax, double vMin, double vMax) =>
            GetGridLayout(new Box(hMin, vMin, hMax, vMax),
                          _plotWidth / (hMax - hMin), _plotHeight / (vMax - vMin),
                          _tw, _th,
                          Width - Right, Height - Bottom);
        /// <summary>
        /// Rounds a limit outward to a whole number of steps.
        /// </summary>
        private static double NiceFloor(double d, double step) =>
            step > 0 ? Math.Floor(d / step + 1e-9) * step : d;

        /// <summary>
        /// The 1e-9 tolerance absorbs rounding: 0.3 / 0.1 gives 2.9999999999999996, which still
        /// rounds up to 3 steps instead of 4 in the floor case.
        /// </summary>
        private static double NiceCeiling(double d, double step) =>
            step > 0 ? Math.Ceiling(d / step - 1e-9) * step : d;

        /// <summary>
        /// Adds headroom beyond the data range for the value axis, so that
        /// points and lines reaching the maximum or minimum value are not
        /// cut off by the plot boundary. A zero limit gets no headroom.
        /// </summary>
        private static void AddHeadroom(ref double min, ref double max, double dataMin, double dataMax,
                                   double step, double tol, double userMin, double userMax)
        {
            // The tolerance becomes an absolute distance: 1% of a 0 … 10 range is 0.1, so data
            // reaching 9.95 adds one whole label step to the maximum.
            tol *= max - min;
            // Only the limit the user leaves open gets the headroom
            if (double.IsNaN(userMax) && max != 0 && max - dataMax < tol)
                max += step;
            // The same check at the lower end, for data within the tolerance of the minimum.
            if (double.IsNaN(userMin) && min != 0 && dataMin - min < tol)
                min -= step;
        }

        /// <summary>
        /// The ticks under a linear value axis, exactly on the tick mark,
        /// one per grid step inside the limits.
        /// </summary>
        private static List<AxisLabel> GetNumericLabels(double[] ticks, double min, double max, Func<double, string> format)
        {
            // The small tolerance keeps ticks that lie on a limit but miss it by rounding; for a
            // span of 10 it is 1e-8.
            var eps = 1e-9 * (max - min);
            return ticks.Where(t => t >= min - eps && t <= max + eps)
                        .Select(t => new AxisLabel(t, format(t)))
                        .ToList();
        }

        /// <summary>
        /// The labels under the category axis, one at each category position.
        /// Numeric categories keep their true positions, and only the labels
        /// are thinned out to stay apart.
        /// </summary>
        private List<AxisLabel> GetCategoryLabels(double[][] pos, int maxLength, double scale, bool isHorizontal, out bool isRotated)
        {
            // Rotation is only set for category names along the horizontal axis.
            isRotated = false;
            // Labels beyond the longest series are dropped
            var labelCount = _labels is null ? maxLength : Math.Min(_labels.Length, maxLength);
            // Each label takes the position of the j-th point of the first series long enough to
            // have one, or j + 1 if none is.
            var axisL = new List<AxisLabel>(labelCount);
            for (var j = 0; j < labelCount; j++)
            {
                var k = Array.FindIndex(pos, p => p.Length > j);
                var p = k < 0 ? j + 1 : pos[k][j];
                // Labels at non-finite positions are left out.
                if (double.IsFinite(p))
                    axisL.Add(new(p, _labels?[j] ?? (j + 1).ToString(CultureInfo.InvariantCulture)));
            }
            // With fewer than two labels there is nothing to thin.
            if (axisL.Count < 2)
                return axisL;
            // The room per label is the smallest step in pixels
            var minStep = double.PositiveInfinity;
            // The room per label is the smallest distance, in pixels, between two distinct
            // positions.
            var vals = axisL.Select(l => l.Value).Order().ToArray();
            for (var j = 1; j < vals.Length; j++)
                if (vals[j] > vals[j - 1])
                    minStep = Math.Min(minStep, (vals[j] - vals[j - 1]) * scale);
            // Labels along the horizontal axis need their width,
            // and along the vertical one their height
            var width = axisL.Max(l => Measure(l.Text));
            // Horizontal labels need their widest width plus two _tw; vertical labels need 1.1
            // line heights.
            var needed = isHorizontal ? width + 2 * _tw : 1.1 * LineHeight;
            if (needed <= minStep)
                return axisL;
            // Numeric labels are thinned without rotation, keeping a regular stride.
            if (_labels is null)
            {
                // Numeric x values are thinned out in steps of 1, 2, 5, 10...
                int step = 1, n = 1;
                // The stride climbs through 1, 2, 5, 10, 20, 50, 100 …: with 12 pixels per
                // position and 40 needed it stops at 5, since 5 × 12 = 60 fits.
                while (step * minStep < needed && step < axisL.Count)
                    step = step == n
                               ? 2 * n
                               : step == 2 * n ? 5 * n : (n *= 10);
                step = Math.Min(step, axisL.Count);
                // A stride of 5 keeps labels 5, 10, 15 … when the points are numbered from 1.
                return [.. axisL.Where((_, j) => (j + 1) % step == 0)];
            }
            // Category names that do not fit are rotated by 45°
            if (isHorizontal)
            {
                // A label rotated by 45° needs 1.1 line heights measured across its slant, so
                // along the axis that is 1.1 × LineHeight / cos 45°.
                isRotated = true;
                needed = 1.1 * LineHeight / 0.7071;
            }
            // Named labels keep every n0-th one from the first; with 31 pixels needed and 12
            // available, n0 = 3 keeps indices 0, 3, 6 ….
            var n0 = (int)Math.Ceiling(needed / minStep);
            return n0 > 1 ? [.. axisL.Where((_, j) => j % n0 == 0)] : axisL;
        }

        /// <summary>
        /// Draws a pie or donut where each series forms a ring and each value a slice sized by its
        /// share of the ring's absolute total; slice colours and legend entries follow the slice
        /// index.
        /// </summary>
        private string PlotPie()
        {
            var series = _data.Series;
            var sc = series.Count;
            // The longest series sets the number of slices named in the legend.
            var sliceCount = series.Max(static s => s.Y.Length);
            for (var j = 0; j < sliceCount; j++)
                _legend.Add(new(GetLabel(j), j, Mark.Swatch));
            // The entries were added only to be cleared again when the legend is off, so FitLegend
            // then leaves the margins unchanged.
            if (Options?.ShowLegend != true)
                _legend.Clear();

            // The polar margins are fixed before drawing, because the pie is simply fitted into
            // the plot area.
            SetPolarMargins();
            var surface = CreateSurface();
            var cx = Left + _plotWidth / 2.0;
            var cy = Top + _plotHeight / 2.0;
            // The outer radius leaves the padding inside the smaller plot dimension.
            var outerR = Math.Min(_plotWidth, _plotHeight) / 2.0 - Pad;
            var innerR = _kind == DataPlotKind.Donut ? .5 * outerR : 0;
            // Each series gets a ring of equal width
            var ringStep = (outerR - innerR) / sc;
            // Slices get white outlines that separate them; the fill colour is set per slice.
            var style = new Paint(SKColors.Transparent, SKColors.White, ScreenScaleFactor);
            // The value tags are drawn last, so that the slices do not cover them
            var tags = new List<(string txt, double x, double y)>();
            for (var k = 0; k < sc; k++)
            {
                var y = series[k].Y;
                // Slices use absolute values, so −2 and 2 count alike; a series whose sum is zero
                // is skipped.
                var sum = y.Where(double.IsFinite).Sum(Math.Abs);
                if (sum <= 0)
                    continue;
                // Rings are equal in width: a donut with outer radius 100, inner 50 and two series
                // gets rings 50–75 and 75–100.
                var rIn = innerR + k * ringStep;
                var rOut = rIn + ringStep;
                // Slices start at the top and proceed clockwise.
                var angle0 = -90.0;
                for (var j = 0; j < y.Length; j++)
                {
                    if (!double.IsFinite(y[j]) || y[j] == 0)
                        continue;
                    // Values 1 and 3 give 90° and 270°; the first slice runs from the top to the
                    // right.
                    var angle = 360 * Math.Abs(y[j]) / sum;
                    // Colours follow the slice index, so the same category matches across rings
                    // and in the legend.
                    var color = GetSeriesColor(j);
                    // The percentage has at most one decimal, in the current culture.
                    var share = (100 * Math.Abs(y[j]) / sum).ToString("0.#", CultureInfo.CurrentCulture);
                    var tip = JoinLines(sc > 1 ? GetSeriesName(k) : null,
                                        GetLabel(j) + ": " +
                                        FormatValue(y[j], _data.YUnits) + " (" + share + "%)");
                    using (var wedge = new Shape())
                    {
                        // A plain pie slice with rIn = 0 starts at the centre; a donut or outer
                        // ring is drawn as a band.
                        wedge.Wedge(cx, cy, rIn, rOut, angle0, angle);
                        surface.Draw(wedge, style with { Fill = color.WithAlpha(0xE6) }, tip);
                    }
                    if (Options.DataTags)
                    {
                        var txt = FormatNumber(y[j]);
                        var a = (angle0 + angle / 2) * Math.PI / 180;
                        // A single-series pie puts tags at 65% of the radius; rings put them at
                        // the mid radius.
                        var r = rIn > 0 ? (rIn + rOut) / 2 : sc == 1 ? .65 * rOut : (rIn + rOut) / 2;
                        // A tag shows when the arc at its radius is longer than 80% of its text,
                        // or the slice exceeds 90°: 30° at 65 pixels gives an arc of about 34
                        // pixels, enough for text up to 42 wide.
                        if (Math.PI * angle / 180 * r > 0.8 * Measure(txt) || angle > 90)
                            tags.Add((txt, cx + r * Math.Cos(a), cy + r * Math.Sin(a) + _th));
                    }
                    angle0 += angle;
                }
            }
            // Tags are drawn after all slices so that no later slice covers them.
            foreach (var (txt, x, y) in tags)
                surface.Text(txt, x, y, SKTextAlign.Center);
            surface.Titles();
            DrawLegend(surface);
            return surface.Finish(GetFileName());
        }

        /// <summary>
        /// Draws a radar chart with one spoke per category and one closed polygon per series. It
        /// first estimates the radius from the room around each spoke label, chooses the rings, and
        /// shrinks the radius so tags fit. It then places the tags, measures the full extent of
        /// chart, labels and tags, and resizes the plot area to that extent before drawing.
        /// </summary>
        private string PlotRadar()
        {
            var series = _data.Series;
            var sc = series.Count;
            // The number of spokes is the larger of the longest series and the label count.
            var m = Math.Max(series.Max(s => s.Y.Length), _labels?.Length ?? 0);
            // At least one spoke and one grid cell, even without data
            m = Math.Max(m, 1);

            // The legend has its space decided before the margins are sized
            AddLegendItems();
            // The margins are set once to size the first estimate, and again after the plot area
            // is resized below.
            SetPolarMargins();
            var axis = Enumerable.Range(0, m).Select(GetLabel).ToArray();
            // The width of the axis labels limits how far out the chart can grow
            var avail = new double[m];
            for (var j = 0; j < m; j++)
            {
                // For each spoke the room is the half-size of the plot, less its label, divided by
                // the spoke's direction cosine; a horizontal spoke with a 400-pixel plot and a
                // 60-pixel label allows (200 − 63) / 1 = 137 at Gap 3.
                var a = Angle(j);
                var (cl, sl) = (Math.Abs(Math.Cos(a)), Math.Abs(Math.Sin(a)));
                var w = Measure(axis[j]);
                var ar = double.PositiveInfinity;
                if (cl > 1e-9)
                    ar = (_plotWidth / 2.0 - (cl < 0.1 ? w / 2 : w + Gap)) / cl;
                if (sl > 1e-9)
                    ar = Math.Min(ar, (_plotHeight / 2.0 - 2 * _th - Gap - Pad) / sl);
                // Nearly vertical spokes have centred labels that take half their width;
                // horizontal reach is not limited when the cosine is near zero.
                avail[j] = ar;
            }
            // The chart never shrinks below a quarter of the smaller plot dimension.
            var minRadius = .25 * Math.Min(_plotWidth, _plotHeight);
            var radius = Math.Max(avail.Min() - 2 * Gap, minRadius);
            // v1 starts at 0, so the scale always includes zero unless user limits change it.
            var (v1, v2) = (0d, double.NegativeInfinity);
            foreach (var s in series)
                foreach (var v in s.Y)
                    if (double.IsFinite(v))
                    {
                        v1 = Math.Min(v1, v);
                        v2 = Math.Max(v2, v);
                    }
            // Without finite data the range is 0 … 1.
            if (!double.IsFinite(v2))
                v2 = 1;
            FixBounds(ref v1, ref v2);
            // About one ring per one and a half label rows
            var nt = Math.Clamp((int)(radius / (1.5 * LineHeight)), 2, 10);
            // The ring count scales with the radius: 150 pixels with 20-pixel lines gives 5 rings,
            // clamped to 2 … 10.
            var step = UserStepOr(Options.StepY, v2 - v1, Math.Abs(GetGridStep(v2 - v1, nt)));
            if (double.IsNaN(Options.MinY))
                v1 = NiceFloor(v1, step);
            if (double.IsNaN(Options.MaxY))
                v2 = NiceCeiling(v2, step);
            (v1, v2) = ApplyLimits(v1, v2, Options.MinY, Options.MaxY);
            // The rings are inside the limits, with the scale's end included
            var ticks = new List<double>();
            {
                // Rings are placed one step apart from v1 up to v2, and the count is capped.
                for (var j = 1; j < 1000; j++)
                {
                    var t = v1 + j * step;
                    if (t > v2 + 1e-9 * (v2 - v1))
                        break;
                    ticks.Add(t);
                }
                // The last ring is always at v2, even when v2 is not a whole step from v1.
                if (ticks.Count == 0 || ticks[^1] < v2 - 1e-9 * (v2 - v1))
                    ticks.Add(v2);
            }
            // The lower limit gets a label only when it is nonzero; zero sits at the centre
            // unlabelled.
            var scale = (v1 != 0 ? ticks.Prepend(v1) : ticks)
                        .Select(t => (t, Plotter.FormatAxis(t, Options.FormatYAxis, Writer)))
                        .ToArray();
            // The chart shrinks so that the tags fit beside it
            var tags = Options.DataTags ? GetRadarTags(m, Angle, Level) : [];
            // Each tag beyond the centre caps the radius so that its reach plus a gap still fits
            // in its spoke's room.
            foreach (var tag in tags)
                if (tag.Level > 0)
                    radius = Math.Min(radius, (avail[tag.Index] - tag.Reach - Gap) / tag.Level);
            radius = Math.Max(radius, minRadius);
            // The scale labels take their place before the tags
            var placed = scale.Select(s =>
                         {
                             // Scale label boxes lie left of the centre, with y negative upward,
                             // in the same centre-relative coordinates as the tag boxes.
                             var r = -Level(s.Item1) * radius;
                             return new SKRect((float)(-Gap - Measure(s.Item2)), (float)(r - _th),
                                               (float)-Gap, (float)(r + _th));
                         })
                         .ToList();
            // The tags are placed one at a time where they overlap nothing
            SpreadRadarTags(tags, radius, Angle, placed);
            // The spoke labels stand beyond the rings and the tags
            var rMax = new double[m];
            // Spoke labels stand two gaps beyond the rim, or beyond the farthest tag on their
            // spoke.
            Array.Fill(rMax, radius + 2 * Gap);
            foreach (var tag in tags)
                rMax[tag.Index] = Math.Max(rMax[tag.Index],
                                           tag.Level * radius + tag.Reach + Gap);
            // The visible extent of the chart, its labels and its tags
            var lab = new (double, double, SKTextAlign)[m];
            // With one or two spokes the chart is a circle, so its extent is the full square.
            var (x1, x2) = (-radius, radius);
            var (y1, y2) = (-radius, radius);
            // With three or more spokes only the polygon corners count.
            if (m > 2)
            {
                // A polygon spans only its own corners
                (x1, x2, y1, y2) = (0, 0, 0, 0);
                for (var k = 0; k < m; k++)
                {
                    var p = radius * Math.Cos(Angle(k));
                    var q = radius * Math.Sin(Angle(k));
                    Extend(p, q, p, q);
                }
                // The zero ring of negative values
                if (v1 < 0 && v2 > 0)
                {
                    // The darker zero ring is a circle, so it widens the extent when it reaches
                    // beyond the polygon.
                    var p = Level(0) * radius;
                    Extend(-p, -p, p, p);
                }
            }
            // The font descent extends each text box below its baseline.
            var descent = textFont.Metrics.Descent;
            for (var j = 0; j < m; j++)
            {
                var a = Angle(j);
                var (cl, sl) = (Math.Cos(a), Math.Sin(a));
                var r = rMax[j];
                var align = Math.Abs(cl) < 0.1 ? SKTextAlign.Center
                                   : cl > 0 ? SKTextAlign.Left : SKTextAlign.Right;
                var x = r * cl;
                // At the top spoke the baseline lies two gaps above the rim, −r − 2·Gap; at the
                // bottom it lies 2·_th + 2·Gap below it, so labels clear the rim either way.
                var y = r * sl + _th + sl * (_th + 2 * Gap);
                lab[j] = (x, y, align);
                var lw = Measure(axis[j]);
                // The label's left edge depends on its alignment, so its box can be measured.
                var left = align switch
                {
                    SKTextAlign.Right => x - lw,
                    SKTextAlign.Left => x,
                    _ => x - lw / 2
                };
                // Each label box reaches 2·_th above its baseline and the descent below it.
                Extend(left, y - 2 * _th, left + lw, y + descent);
            }
            foreach (var tag in tags)
            {
                var (tx, ty) = tag.GetCenter(radius, Angle(tag.Index));
                Extend(tx - tag.Width / 2, ty - _th, tx + tag.Width / 2, ty + _th + descent);
            }
            foreach (var (t, txt) in scale)
            {
                var r = -Level(t) * radius;
                Extend(-1.5 * Gap - Measure(txt), r - _th, 0, r + _th);
            }
            // The plot area wraps the extent, and is wide enough for the title
            {
                // The new width is the extent plus padding, or at least as wide as the title
                // needs, but no wider than the original plot.
                var ln = x2 - x1 + 2 * Pad;
                if (HasTitle)
                {
                    using var tf = CreateTitleFont();
                    ln = Math.Max(ln, Math.Min(_plotWidth, tf.MeasureText(Options.Title,
                                                                       textPen) + 2 * (Pad - Left)));
                }
                // The resized plot area replaces the estimate used so far.
                _plotWidth = (int)Math.Ceiling(ln);
            }
            // The height wraps the extent of chart, labels and tags.
            _plotHeight = (int)Math.Ceiling(y2 - y1 + 2 * Pad);
            // Margins and image size are recomputed from the new plot area before the surface is
            // created.
            SetPolarMargins();
            var surface = CreateSurface();
            // The centre is shifted so the extent x1…x2 sits centred, which matters when labels
            // stick out more on one side.
            var cx = Left + (_plotWidth - x1 - x2) / 2;
            var cy = Top + (_plotHeight - y1 - y2) / 2;
            // Inner rings are faint (alpha 0x14), while the outer one drawn with the frame paint
            // is darker (0x3E).
            var tint = new Paint(SKColors.Transparent, SKColors.Black.WithAlpha(0x14), ScreenScaleFactor);
            var frame = new Paint(SKColors.Transparent, SKColors.Black.WithAlpha(0x3E), ScreenScaleFactor);
            foreach (var p in ticks)
            {
                using var shape = new Shape();
                // With fewer than three spokes the rings are circles, otherwise polygons through
                // the spoke points.
                if (m < 3)
                    shape.Wedge(cx, cy, 0, (p - v1) / (v2 - v1) * radius, 0, 360, false);
                else
                {
                    shape.MoveTo(RadarPoint(0, p));
                    for (var j = 1; j < m; j++)
                        shape.LineTo(RadarPoint(j, p));
                    shape.Close();
                }
                // The last ring is at v2, the outer edge of the scale.
                surface.Draw(shape, p == ticks[^1] ? frame : tint);
            }
            for (var j = 0; j < m; j++)
            {
                // Spokes run from the centre to the rim at v2.
                var end = RadarPoint(j, v2);
                surface.Line(cx, cy, end.X, end.Y, GridPen.Grid);
            }
            if (v1 < 0 && v2 > 0)
                using (var shape = new Shape())
                {
                    // The zero ring is darker, with half alpha, where the scale spans both signs.
                    shape.Wedge(cx, cy, 0, -v1 / (v2 - v1) * radius, 0, 360, false);
                    surface.Draw(shape, new Paint(SKColors.Transparent,
                                                        SKColors.Black.WithAlpha(0x80),
                                                        ScreenScaleFactor));
                }
            // A pale box behind each scale label keeps it readable over the grid
            var cloud = new Paint(SKColors.White.WithAlpha(0xCC), SKColors.Transparent, 0);
            // The pale boxes go under the series, and the scale texts are drawn over everything at
            // the end.
            foreach (var (t, txt) in scale)
            {
                var r = Level(t);
                var w = Measure(txt);
                using var box = new Shape();
                // Each box spans the label's width plus a gap and its height plus half a gap above
                // and below.
                box.Rect(cx - 1.5 * Gap - w, cy - r * radius - _th - .5 * Gap, w + Gap, 2 * _th + Gap);
                surface.Draw(box, cloud);
            }
            // Labels are placed relative to the centre computed above.
            for (var j = 0; j < m; j++)
                surface.Text(axis[j], cx + lab[j].Item1, cy + lab[j].Item2, lab[j].Item3);

            // Each series as a closed polygon, with a dot on a lone point
            for (var k = 0; k < sc; k++)
            {
                var y = series[k].Y;
                var color = GetSeriesColor(k);
                // Non-finite values are left out, so the polygon joins the remaining points
                // directly.
                var points = Enumerable.Range(0, y.Length).Where(j => double.IsFinite(y[j]))
                                           .Select(j => (j, RadarPoint(j, y[j]))).ToArray();
                // A polygon needs at least two points; a lone point gets only a dot.
                if (points.Length > 1)
                    using (var shape = new Shape())
                    {
                        shape.MoveTo(points[0].Item2);
                        for (var j = 1; j < points.Length; j++)
                            shape.LineTo(points[j].Item2);
                        shape.Close();
                        var style = GetLinePaint(k, color);
                        // The polygon is filled faintly (alpha 0x26) in the series colour, with
                        // the series' line style.
                        surface.Draw(shape, style with { Fill = color.WithAlpha(0x26) });
                    }
                var dotRadius = DotRadius * GetThickness(k % DefaultColors.Length);
                foreach (var (j, p) in points)
                {
                    // Dots appear with the Dots option, or for a lone point that would otherwise
                    // be invisible.
                    if (Options.Dots || points.Length == 1)
                        // A separately colored symbol from the connectors
                        surface.Circle(p.X, p.Y, dotRadius, new(color, SKColors.Transparent, 0));
                    surface.Hit(p.X, p.Y, 2 * dotRadius, GetTooltip(k, j));
                }
            }

            // Scale labels and tags come last, with halos, so they stay readable over the
            // polygons.
            foreach (var (t, txt) in scale)
                surface.Text(txt, cx - Gap, cy - Level(t) * radius + _th, SKTextAlign.Right, isHalo: true);
            foreach (var tag in tags)
            {
                var (tx, ty) = tag.GetCenter(radius, Angle(tag.Index));
                surface.Text(tag.Text, cx + tx, cy + ty + _th, SKTextAlign.Center, isHalo: true);
            }
            surface.Titles();
            DrawLegend(surface);
            return surface.Finish(GetFileName());

            // The spoke angle in radians, clockwise from the top
            double Angle(int j) => (-90 + 360.0 * j / m) * Math.PI / 180;
            // The relative distance of a value from the center
            double Level(double v) => Math.Max((v - v1) / (v2 - v1), 0);
            // Values below v1 clamp to the centre, and coordinates are limited so extreme values
            // stay drawable.
            SKPoint RadarPoint(int j, double v)
            {
                var r = Level(v) * radius;
                var a = Angle(j);
                return new(Clamp(cx + r * Math.Cos(a)), Clamp(cy + r * Math.Sin(a)));
            }
            // Grows the extent, in centre-relative coordinates, to include the given box.
            void Extend(double left, double top, double right, double bottom)
            {
                x1 = Math.Min(x1, left);
                x2 = Math.Max(x2, right);
                y1 = Math.Min(y1, top);
                y2 = Math.Max(y2, bottom);
            }
        }

        /// <summary>
        /// A data tag on a radar spoke: Level is the relative distance of its point, T is half the
        /// tag's length along the spoke, S its offset to the side, and Side chooses which side (+1
        /// or −1); Shift moves it outward during placement.
        /// </summary>
        private readonly record struct RadarTag(int Series, int Index, string Text, double Width, double Level,
                                                double T, double S, int Side, bool IsFixed, double Shift = 0)
        {
            // How far the tag reaches out beyond its point
            internal double Reach => 2 * T + Shift;
            // The center of the tag relative to the chart center, moved off
            // its point along the spoke and to its side
            internal (double X, double Y) GetCenter(double radius, double angle)
            {
                // Starting from its point, the centre moves out along the spoke by Shift + T, and
                // sideways along the perpendicular by Side × S.
                var (ca, sa) = (Math.Cos(angle), Math.Sin(angle));
                // Moving out by T puts the tag's nearer edge next to its point instead of over it.
                var p = Level * radius + Shift + T;
                return (p * ca - Side * S * sa, p * sa + Side * S * ca);
            }
        }

        /// <summary>
        /// Builds one tag for each finite value of every series, choosing a side and measuring its
        /// extent along and across the spoke.
        /// </summary>
        private List<RadarTag> GetRadarTags(int m, Func<int, double> angle, Func<double, double> level)
        {
            var tags = new List<RadarTag>();
            // Tags keep a dot radius plus a gap clear of their point.
            var margin = DotRadius + Gap;
            for (int k = 0, sc = _data.Series.Count; k < sc; k++)
            {
                var y = _data.Series[k].Y;
                var indices = Enumerable.Range(0, y.Length).Where(j => double.IsFinite(y[j])).ToArray();
                var n = indices.Length;
                // Point positions in unit-radius coordinates, used only to compare the directions
                // toward neighbours.
                var pos = indices.Select(j => (level(y[j]) * Math.Cos(angle(j)), level(y[j]) * Math.Sin(angle(j)))).ToArray();
                for (var i = 0; i < n; i++)
                {
                    var j = indices[i];
                    var a = angle(j);
                    var (ua, va) = (Math.Cos(a), Math.Sin(a));
                    // The first spoke, and the last one when there are more than four spokes, have
                    // a fixed side.
                    var isFixed = j == 0 || j == m - 1 && m > 4;
                    // Fixed tags at the first spoke go to side +1 and those at the last spoke to
                    // −1, so the two neighbouring spokes near the top face away from each other.
                    var side = j == 0 || !isFixed ? 1 : -1;
                    // A free tag goes to the side away from the neighbor
                    // that lies more along its spoke
                    if (!isFixed && n > 2)
                    {
                        var (x0, y0) = pos[i];
                        double Cosine((double, double) q)
                        {
                            var dx = q.Item1 - x0;
                            var dy = q.Item2 - y0;
                            var len = Math.Sqrt(dx * dx + dy * dy);
                            return len > 0 ? (dx * ua + dy * va) / len : 0;
                        }
                        // The tag moves to side −1 when its next neighbour lies more in the
                        // direction of its spoke than its previous one.
                        if (Cosine(pos[(i + 1) % n]) > Cosine(pos[(i + n - 1) % n]))
                            side = -1;
                    }
                    var txt = FormatNumber(y[j]);
                    var w = Measure(txt);
                    // The tag's half-length projected on the spoke: half its width times |cos|
                    // plus _th times |sin|, so a horizontal spoke counts half the text width and a
                    // vertical one the text height.
                    var tlen = .5 * w * Math.Abs(ua) + _th * Math.Abs(va);
                    // The sideways offset is the margin plus the half-size across the spoke, so
                    // the tag clears its point.
                    var slen = margin + .5 * w * Math.Abs(va) + _th * Math.Abs(ua);
                    tags.Add(new(k, j, txt, w, level(y[j]), tlen, slen, side, isFixed));
                }
            }
            return tags;
        }

        // Moves each tag outward along its spoke, or to its other side,
        // until it overlaps nothing that was placed before it
        private void SpreadRadarTags(List<RadarTag> tags, double radius, Func<int, double> angle, List<SKRect> placed)
        {
            // Boxes are padded by half a gap, so neighbouring tags keep some space.
            var gap = .5 * Gap;
            // The tags nearest to the center are placed first
            foreach (var i in Enumerable.Range(0, tags.Count).OrderBy(i => tags[i].Level).ToArray())
            {
                var tag = tags[i];
                // A free tag may try both sides; a fixed one only its own.
                int[] sides = tag.IsFixed ? [tag.Side] : [tag.Side, -tag.Side];
                // A tag that fits nowhere keeps its first position.
                tags[i] = Place(tag, sides) ?? tag;
                // Every placed tag joins the obstacles for the tags placed after it.
                placed.Add(Box(tags[i]));
            }

            SKRect Box(RadarTag tag)
            {
                var (cx, cy) = tag.GetCenter(radius, angle(tag.Index));
                // The box is centred on the tag, half its width plus padding across and _th plus
                // padding high.
                var (hw, hh) = (tag.Width / 2 + gap, _th + gap);
                return new((float)(cx - hw), (float)(cy - hh),
                           (float)(cx + hw), (float)(cy + hh));
            }

            RadarTag? Place(RadarTag tag, int[] sides)
            {
                // The shift grows one gap at a time, up to one radius; at each shift the preferred
                // side is tried first.
                for (var shift = 0.0; shift <= radius; shift += Gap)
                    foreach (var side in sides)
                    {
                        var t = tag with { Side = side, Shift = shift };
                        var box = Box(t);
                        if (!placed.Exists(b => b.IntersectsWith(box)))
                            return t;
                    }
                return null;
            }
        }

        // The user's step, unless it is missing or makes more than 100 steps
        private static double UserStepOr(double step, double span, double auto) =>
            step > 0 && span / step <= 100 ? step : auto;

        /// <summary>
        /// Sets the margins around the plot area and the resulting image size.
        /// </summary>
        private void SetMargins(double left, double right, double top, double bottom)
        {
            // Margins are rounded up to whole pixels, so 12.2 becomes 13.
            Left = (int)Math.Ceiling(left);
            Right = (int)Math.Ceiling(right);
            Top = (int)Math.Ceiling(top);
            Bottom = (int)Math.Ceiling(bottom);
            // The image size follows the plot area and the margins.
            Width = Left + _plotWidth + Right;
            Height = Top + _plotHeight + Bottom;
        }
        /// <summary>
        /// Margin above the plot, large enough for the title when there is one.
        /// </summary>
        private double GetTopMargin()
        {
            // Without a title the top margin is the padding plus a label height, but at least
            // three quarters of a line.
            if (!HasTitle)
                return Math.Max(Pad + 2 * _th, .75 * LineHeight);
            using var font = CreateTitleFont();
            // The title font gives the height of the title line, plus padding and half a line.
            return Pad + 1.2 * font.Size + .5 * LineHeight;
        }

        /// <summary>
        /// The plot margins of a polar chart, with room for the axis titles,
        /// the title and the legend.
        /// </summary>
        private void SetPolarMargins()
        {
            // The left margin holds the vertical axis title when there is one.
            var left = Pad + (HasLabelY ? GetLabelYRight() + Gap : 0) + Gap;
            var bottom = Pad + Gap + (HasLabelX ? LineHeight : 0);
            SetMargins(left, Pad + Gap, GetTopMargin(), bottom);
            // The legend may then replace the right margin and increase the height.
            FitLegend();
        }

        /// <summary>
        /// Widens the right margin to fit the legend, and the height
        /// to fit all of its items.
        /// </summary>
        private void FitLegend()
        {
            // With no legend the margins stay as they are.
            if (_legend.Count == 0)
                return;
            var wName = _legend.Max(l => Measure(l.Name));
            // The right margin is replaced by the legend width: the offset, the symbol sample, a
            // gap, the longest name and the padding.
            Right = (int)Math.Ceiling(.75 * Margin + LegendSample +
                                      Gap + wName + Pad);
            Width = Left + _plotWidth + Right;
            // With Top 40, 10 rows of 20 and Pad 5 the legend ends at 245, so a 200-pixel image
            // grows by 45 at its bottom.
            var bottom = Top + _legend.Count * LineHeight + Pad;
            if (bottom > Height)
            {
                var dh = (int)Math.Ceiling(bottom - Height);
                Height += dh;
                Bottom += dh;
            }
        }

        /// <summary>
        /// Line symbols need three font sizes to show their dash pattern; swatches and dots need
        /// only one.
        /// </summary>
        private float LegendSample => _legend.Any(l => l.Mark == Mark.Line)
                                          ? 3 * textFont.Size
                                          : textFont.Size;

        private void AddLegendItems()
        {
            // The list is rebuilt on each call, so repeated calls do not duplicate items.
            _legend.Clear();
            if (Options?.ShowLegend != true)
                return;
            for (int k = 0, sc = _data.Series.Count; k < sc; k++)
            {
                var legendName = GetSeriesName(k);
                // Lines and radar series show a line, scatter and bubbles a dot, and all other
                // kinds a swatch.
                var mark = _data.Series[k].Kind switch
                {
                    DataPlotKind.Line or DataPlotKind.Smooth => Mark.Line,
                    DataPlotKind.Scatter or DataPlotKind.Bubble => Mark.Dot,
                    DataPlotKind.Radar => Mark.Line,
                    _ => Mark.Swatch
                };
                // Series with an empty name are not listed.
                if (!string.IsNullOrEmpty(legendName))
                    _legend.Add(new(legendName, k, mark));
            }
        }

        private void DrawLegend(Surface surface)
        {
            // The legend starts three quarters of a margin right of the plot, matching the room
            // reserved in FitLegend.
            var lx = Width - Right + .75 * Margin;
            var ls = LegendSample;
            for (int k = 0; k < _legend.Count; k++)
            {
                var item = _legend[k];
                // Each row is one line high, with its symbol centred on it.
                var yn = Top + (k + .5) * LineHeight;
                var color = GetSeriesColor(item.Series);
                // The center of the symbol
                var cx = item.Mark == Mark.Line ? lx + ls / 2 : lx + ls - textFont.Size / 2;
                // Line symbols are centred on the sample; dots and swatches sit at its right end,
                // next to the name.
                switch (item.Mark)
                {
                    case Mark.Line:
                        using (var line = new Shape())
                        {
                            line.MoveTo(new((float)lx, (float)yn));
                            line.LineTo(new((float)(lx + ls), (float)yn));
                            surface.Draw(line, GetLinePaint(item.Series, color));
                        }
                        if (Options.Dots)
                            surface.Circle(cx, yn, DotRadius * GetThickness(item.Series % DefaultColors.Length),
                                           new(color, SKColors.Transparent, 0));
                        break;
                    case Mark.Dot:
                        surface.Circle(cx, yn, 1.2 * DotRadius, new(color, SKColors.Transparent, 0));
                        break;
                    default:
                        // The swatch is a square of 0.8 font sizes, styled like a bar.
                        var h = .8 * textFont.Size;
                        using (var square = new Shape())
                        {
                            square.Rect(cx - h / 2, yn - h / 2, h, h);
                            surface.Draw(square, new(color.WithAlpha(BarAlpha), color, .5f * ScreenScaleFactor));
                        }
                        break;
                }
                // The name follows the sample after one gap.
                surface.Text(item.Name, lx + ls + Gap, yn + _th, SKTextAlign.Left);
            }
        }

        /// <summary>
        /// Any finite user limit switches on clipping, since the data may then reach beyond the
        /// frame.
        /// </summary>
        private bool HasUserLimits =>
            double.IsFinite(Options.MinX) || double.IsFinite(Options.MaxX) ||
            double.IsFinite(Options.MinY) || double.IsFinite(Options.MaxY);

        /// <summary>
        /// Colours repeat after the default palette is used up, so series 0 and series n of an
        /// n-colour palette match.
        /// </summary>
        private SKColor GetSeriesColor(int k) =>
            GetColor(k % DefaultColors.Length);

        // Width, line style and dash pattern of a series
        private Paint GetLinePaint(int k, SKColor color)
        {
            // Thickness and line style follow the same palette slot as the colour.
            var ks = k % DefaultColors.Length;
            return new(SKColors.Transparent, color,
                       LineWidth * GetThickness(ks), PlotOptions.GetDashPattern(GetLineStyle(ks)));
        }

        private string GetSeriesName(int k)
        {
            // Series beyond the configured ones are named by their number, such as "Series3" for
            // index 2.
            if (k >= Options.Series.Length)
                return "Series" + (k + 1).ToString(CultureInfo.InvariantCulture);
            return Options.Series[k].Name;
        }

        // The category label at the given index, or a running number without labels
        private string GetLabel(int j) =>
            _labels is null || j >= _labels.Length
                ? (j + 1).ToString(CultureInfo.InvariantCulture)
                : _labels[j];

        // The value, its category, and on a series without named categories
        // its abscissa instead, plus the size d when there is one
        private string GetTooltip(int k, int j)
        {
            // Builds the tooltip, e.g. "Series1" on the first line and "x = 2; y = 5; d = 3" on
            // the second, or "Apples: 5" with named categories.
            var d = _data.Series[k];
            var txt = FormatValue(d.Y[j], _data.YUnits);
            // The abscissa is shown only for series with X values and without named categories,
            // and never on radar charts.
            var main = _labels is null && d.X is not null && _kind != DataPlotKind.Radar
                           ? "x = " + FormatValue(d.X[j], _data.XUnits) + "; y = " + txt
                           : GetLabel(j) + ": " + txt;
            // The bubble size is added when the point has a finite one.
            if (d.D is not null && double.IsFinite(d.D[j]))
                main += "; d = " + FormatValue(d.D[j], _data.DUnits);
            return JoinLines(GetSeriesName(k), main);
        }

        /// <summary>
        /// An empty or null first line is dropped, so only the second remains.
        /// </summary>
        private static string JoinLines(string a, string b) =>
            string.IsNullOrEmpty(a) ? b : a + '\n' + b;

        /// <summary>
        /// Numbers are formatted by the output writer, so tooltips and tags match the rest of the
        /// output.
        /// </summary>
        private string FormatNumber(double d) => ((OutputWriter)Writer).FormatNumberHelper(d);
        /// <summary>
        /// Units, when present, follow the number after a space.
        /// </summary>
        private string FormatValue(double d, Unit units) =>
            units is null ? FormatNumber(d) : FormatNumber(d) + ' ' + units.Text;

        /// <summary>
        /// Labels are either strings as given or numbers with their units.
        /// </summary>
        private string FormatLabel(RealValue value) =>
            value.IsString ? value.Text : FormatValue(value.D, value.Units);

        /// <summary>
        /// Widths are measured with the label font and paint used for drawing text.
        /// </summary>
        private float Measure(string text) => textFont.MeasureText(text, textPen);
        // Keeps far off-plot coordinates within a range that the drawing can handle
        private static float Clamp(double d) => (float)Math.Clamp(d, -MaxCoordinate, MaxCoordinate);

        /// <summary>
        /// Without an image path the result is inline; otherwise each chart gets a random file name
        /// with the extension of its format.
        /// </summary>
        private string GetFileName() =>
            string.IsNullOrEmpty(Settings.ImagePath)
                ? null
                : Path.ChangeExtension(Path.GetRandomFileName(), Options.IsSvg ? "svg" : "png");
        /// <summary>
        /// The output format chooses the surface; all plot routines draw through the same Surface
        /// calls.
        /// </summary>
        private Surface CreateSurface() => Options.IsSvg ? new SvgSurface(this) : new PngSurface(this);
    }
}
