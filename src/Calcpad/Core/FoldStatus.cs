/*
 * Byte-backed enum of four fold states; None is zero, the default.
 */
namespace Calcpad.Core;

internal enum FoldStatus : byte
{
    None,
    Folded,
    Volatile,
    Local,
}
