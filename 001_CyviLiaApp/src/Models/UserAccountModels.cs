/*
 * Immutable records holding user account rows, the roles a user can be given, and a PIN-and-role
 * update draft.
 */
namespace CyviLia.App.Models;

public sealed record UserAccountRow(int Id, string Name, string PinCode, int? RoleId, string RoleName);

public sealed record UserRoleOption(int Id, string Name, bool IsAdmin);

public sealed record UserAccountUpdateDraft(int UserId, string PinCode, int RoleId);
