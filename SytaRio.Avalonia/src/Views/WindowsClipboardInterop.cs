using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace SytaRio.App.Avalonia.Views;

// Explorer.exe a besoin du format "Preferred DropEffect" explicitement
// pour distinguer une copie d'un déplacement de fichiers.

[SupportedOSPlatform("windows")]
internal static class WindowsClipboardInterop
{
    // Valeurs officielles du format "Preferred DropEffect" (DWORD) posé par le
    // presse-papiers quand Explorer l'utilise pour du Ctrl+C vs Ctrl+X sur fichiers.
    public const uint DropEffectCopy = 1;  // DROPEFFECT_COPY
    public const uint DropEffectMove = 2;  // DROPEFFECT_MOVE

    // P/Invoke – ouverture du presse-papiers.
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool OpenClipboard(nint hWndNewOwner);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool CloseClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetClipboardData(uint uFormat, nint hMem);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint RegisterClipboardFormatW(string lpszFormat);

    [DllImport("kernel32.dll")]
    private static extern nint GlobalAlloc(uint uFlags, nuint dwBytes);

    [DllImport("kernel32.dll")]
    private static extern nint GlobalLock(nint hMem);

    [DllImport("kernel32.dll")]
    private static extern bool GlobalUnlock(nint hMem);

    [DllImport("kernel32.dll")]
    private static extern nint GlobalFree(nint hMem);

    private const uint GmemMoveable = 0x0002;   // GMEM_MOVEABLE
    private const uint GmemZeroInit = 0x0040;   // GMEM_ZEROINIT

    // Pose le format "Preferred DropEffect" sur le presse-papiers courant.
    // No-op si le presse-papiers ne s'ouvre pas.
    public static void TryAppendPreferredDropEffect(uint effect)
    {
        // Registering the same name again returns the same id, so doing it on every call is
        // harmless; 0 means registration failed.
        var format = RegisterClipboardFormatW("Preferred DropEffect");
        if (format == 0) return;

        // OpenClipboard peut échouer si le presse-papiers est utilisé par un
        // processus distant (ex: Explorer.exe en train de lire). Retry court.
        var opened = false;
        // Up to 10 tries with 20 ms pauses, so the caller waits at most about 200 ms before the
        // effect is quietly skipped.
        for (var i = 0; i < 10 && !opened; i++)
        {
            // A zero owner ties the clipboard to the current task rather than a window. Data
            // already on the clipboard stays, because EmptyClipboard is never called, so this only
            // adds a format next to it.
            opened = OpenClipboard(nint.Zero);
            if (!opened) Thread.Sleep(20);
        }
        if (!opened) return;

        try
        {
            // Allouer + remplir un bloc DWORD (4 octets, partageable entre processus).
            var hMem = GlobalAlloc(GmemMoveable | GmemZeroInit, 4);
            // The block has to be movable global memory, because the clipboard takes it over and
            // may hand it to other processes.
            if (hMem == nint.Zero) return;

            var pMem = GlobalLock(hMem);
            // Once SetClipboardData succeeds the clipboard owns and frees the block; it is freed
            // here only on the paths where that never happens.
            if (pMem == nint.Zero) { GlobalFree(hMem); return; }

            Marshal.WriteInt32(pMem, (int)effect);
            GlobalUnlock(hMem);

            // Transférer la propriété du bloc au presse-papiers (pas de copie).
            if (SetClipboardData(format, hMem) == nint.Zero)
                GlobalFree(hMem);
        }
        finally
        {
            // CloseClipboard runs on every path after a successful open, including the early
            // returns, so the clipboard is never left locked for other processes.
            CloseClipboard();
        }
    }
}
