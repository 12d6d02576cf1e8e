/*
 * Holds one interface colour scheme as a positional record whose flag and colours are all fixed
 * when it is constructed.
 */
using System.Drawing;

namespace Connect;
/// <summary>
/// Equality compares Dark and each of the twelve colours, and Color equality also weighs names, so
/// Color.Red and Color.FromArgb(255, 0, 0) make schemes unequal.
/// </summary>
public sealed record Palette(bool Dark,
                             Color  Window,
                             Color  Surface,
                             Color  Raised,
                             Color  Text,
                             Color  SubText,
                             Color  Border,
                             Color  Accent,
                             Color  Hover,
                             Color  Pressed,
                             Color  Selection,
                             Color  SelectionInactive,
                             Color  Error);
