/*
 * Lists eleven data plot kinds, numbered from zero in declared order.
 */
namespace Calcpad.Core;

internal enum DataPlotKind
{
    Line,
    Fill,
    Smooth,
    Bar,
    Column,
    Scatter,
    Bubble,
    Pie,
    Donut,
    Radar,
    Chart
}
