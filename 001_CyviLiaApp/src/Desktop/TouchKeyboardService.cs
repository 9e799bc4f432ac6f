/*
 * Starts the touch keyboard program from the common program files folder, or the on-screen
 * keyboard if that fails, and stops at the first one that launches. If both fail, it throws one
 * exception naming each file together with its error message.
 */
using System.Diagnostics;
using System.IO;

namespace CyviLia.App.Services;

/// <summary>
/// Opens Windows' touch keyboard, or its on-screen keyboard where the touch keyboard is missing.
/// </summary>
public sealed class TouchKeyboardService
{
    private static readonly string TouchKeyboardPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), "microsoft shared", "ink", "TabTip.exe");

    public void Open()
    {
        var errors = new List<string>();
        // The order matters: osk.exe is tried only after the touch keyboard failed to start.
        foreach (var path in new[] { TouchKeyboardPath, "osk.exe" })
        {
            try
            {
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                return;
            }
            catch (Exception exception)
            {
                errors.Add($"{Path.GetFileName(path)}: {exception.Message}");
            }
        }

        throw new InvalidOperationException($"Ekran klaviaturası açılmadı. {string.Join("; ", errors)}");
    }
}
