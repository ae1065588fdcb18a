/*
 * Event arguments carrying the message text of a geo runtime failure.
 */
using System;

namespace SytaRio.Core.Models;

public sealed class GeoRuntimeFailureEventArgs(string message) : EventArgs
{
    public string Message { get; } = message;
}
