/*
 * Immutable record of a logged-in waiter, with an optional role id and an admin flag.
 */
namespace CyviLia.App.Models;

public sealed record WaiterLoginResult(int UserId, string Name, int? RoleId, string RoleName, bool IsAdmin);
