/*
 * Four script buckets with fixed numeric values; None, zero, is the default.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace SytaRio.App.Avalonia.Controls;

internal enum ScriptBucket
{
    None = 0,
    Latin = 1,
    Cyrillic = 2,
    Other = 3,
}
