using CyviLia.App.Models;

namespace CyviLia.App.Services;

public interface ILocalServiceSettingsStore
{
    /// <summary>
    /// A fresh copy on every call; a missing file gives the defaults.
    /// </summary>
    LocalServiceSettings Load();

    void Save(LocalServiceSettings settings);
}
