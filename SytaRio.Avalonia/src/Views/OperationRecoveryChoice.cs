/*
 * Four recovery choices for an operation; Defer is the zero member and default.
 */
using Avalonia.Controls;
using Avalonia.Media;

namespace SytaRio.App.Avalonia.Views;

public enum OperationRecoveryChoice
{
    Defer,
    Resume,
    RollBack,
    AcceptCurrentState
}
