/*
 * Declares the private immutable records that carry printer settings, ticket print profiles,
 * kitchen context and rule-driven print actions with their outcomes inside this partial service.
 */
namespace CyviLia.App.Services;

public sealed partial class PosPrintService : IPosPrintService
{
    /// <summary>
    /// As a positional record, two instances with the same printer name and line width compare
    /// equal.
    /// </summary>
    private sealed record BillPrinter(string PrinterName, int CharsPerLine);

    private sealed record TicketPrintProfile(
        string PrintJobName,
        string PrinterName,
        int CharsPerLine,
        int PrinterType,
        string TemplateName);

    private sealed record KitchenPrintContext(
        string TerminalName,
        string DepartmentName,
        string TicketTypeName);

    /// <summary>
    /// Besides the rule and action identifiers, this keeps both sort orders, a Score and a
    /// SelectionReason text next to each chosen print job.
    /// </summary>
    private sealed record SambaPrintAction(
        string PrintJobName,
        string RuleName,
        string ActionName,
        string EventName,
        int RuleId,
        int ActionId,
        int ContainerId,
        int RuleSortOrder,
        int ContainerSortOrder,
        int Score,
        string SelectionReason);

    /// <summary>
    /// Pairs each print action with its DirectPrintResult.
    /// </summary>
    private sealed record SambaPrintActionResult(SambaPrintAction Action, DirectPrintResult Result);

    /// <summary>
    /// Loaded actions and skipped actions are kept in two separate lists.
    /// </summary>
    private sealed record TicketClosingRuleActionLoadResult(
        IReadOnlyList<SambaRuleAction> Actions,
        IReadOnlyList<SambaRuleActionSkip> SkippedActions);

    private sealed partial record SambaRuleAction(
        string ActionType,
        string RuleName,
        string ActionName,
        string EventName,
        int RuleId,
        int ActionId,
        int ContainerId,
        int RuleSortOrder,
        int ContainerSortOrder,
        IReadOnlyDictionary<string, string> Parameters);
}
