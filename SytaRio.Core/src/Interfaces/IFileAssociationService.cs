/*
 * Reads and changes the handler registered for file extensions and refreshes the shell.
 */
namespace SytaRio.Core.Interfaces;

public interface IFileAssociationService
{
    bool IsSupported { get; }
    bool IsAssociatedWithApplication(string extension);
    string? GetCurrentHandler(string extension);
    bool IsHandlerValid(string? handler);
    Task RegisterAsync(string extension, string applicationPath, CancellationToken ct = default);
    /// <summary>
    /// Takes the handler that was current before, which GetCurrentHandler can read before
    /// RegisterAsync is called.
    /// </summary>
    Task UnregisterAsync(string extension, string? previousHandler, CancellationToken ct = default);
    void RefreshShell();
}
