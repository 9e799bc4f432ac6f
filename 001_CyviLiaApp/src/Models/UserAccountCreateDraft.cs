/*
 * Immutable input for creating a user account: name, PIN and role id.
 */
namespace CyviLia.App.Models
{
    public sealed record UserAccountCreateDraft(string Name, string PinCode, int RoleId);
}
