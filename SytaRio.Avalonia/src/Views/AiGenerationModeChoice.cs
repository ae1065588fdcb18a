/*
 * Three AI generation mode choices; Cancel is the zero member and default.
 */
using Avalonia.Controls;
using Avalonia.Layout;

namespace SytaRio.App.Avalonia.Views;

public enum AiGenerationModeChoice
{
    Cancel,
    EachImage,
    GenerateOnceApplyAll
}
