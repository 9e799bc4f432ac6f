/*
 * Declares a synchronous read of the connection settings.
 */
using CyviLia.App.Models;

namespace CyviLia.App.Services;

public interface ISambaSettingsService
{
    SambaConnectionSettings Read();
}
