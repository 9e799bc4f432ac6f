/*
 * Immutable record pairing a name with an optional change time.
 */
using System;

namespace CyviLia.App.Services
{
    /// <summary>
    /// Instances compare equal when both Name and ChangedAt match.
    /// </summary>
    public sealed record SambaEntityStateInfo(string Name, DateTime? ChangedAt);
}
