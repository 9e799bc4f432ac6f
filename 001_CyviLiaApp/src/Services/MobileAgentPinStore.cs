namespace CyviLia.App.Services;

/// <summary>
/// The PIN that unlocks the window's agent sections. It stays readable in a text file because the
/// change dialog shows it; before the first save it is <see cref="DefaultPin"/>.
/// </summary>
public sealed class MobileAgentPinStore
{
    public const string DefaultPin = "1234";

    private readonly string _path;

    public MobileAgentPinStore(string? path = null)
    {
        _path = path ?? Path.Combine(LocalServiceSettingsStore.DefaultDirectory, "mobile-agent-pin.txt");
    }

    public bool Verify(string pin)
    {
        return string.Equals(pin?.Trim(), Load(), StringComparison.Ordinal);
    }

    public string Load()
    {
        return File.Exists(_path) ? File.ReadAllText(_path).Trim() : DefaultPin;
    }

    public void Save(string pin)
    {
        pin = pin?.Trim() ?? string.Empty;
        if (pin.Length is < 4 or > 6 || !pin.All(char.IsAsciiDigit))
        {
            // No parameter name: the window shows the message as it is.
            throw new ArgumentException("PIN kodu 4-6 reqemden ibaret olmalidir.");
        }

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        File.WriteAllText(_path, pin);
    }
}
