namespace CyviLia.App.Services;

/// <summary>
/// The order states that mark a refunded or gifted order, both under the "Status" state name.
/// </summary>
internal static class SambaOrderStates
{
    public const string StateName = SambaOrderStateJson.StatusStateName;
    public const string Refund = "İade";
    public const string Gift = "İkram";
}
