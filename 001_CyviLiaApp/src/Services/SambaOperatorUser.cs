namespace CyviLia.App.Services;

/// <summary>
/// The POS user that the agent's own writes are made in the name of.
/// </summary>
internal sealed record SambaOperatorUser(int Id, string Name);
