/*
 * Defines private nested types for rule-action processing and direct kitchen printing. Records
 * describe a rule action, a skipped action with its reason, an action's outcome and one constraint
 * check; others describe a print job, a ticket snapshot, and an exception for unsupported direct
 * kitchen prints. Every property here is read-only or init-only, so values change only through a
 * new instance or a `with` expression.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security;
using System.Text.Json;
using System.Windows;
using CyviLia.App;
using Microsoft.Data.SqlClient;

namespace CyviLia.App.Services
{
    public sealed partial class PosPrintService : IPosPrintService
    {
        private sealed partial record SambaRuleAction
        {
            /// <summary>
            /// A field initializer cannot read instance members, so RuleId here is the constructor
            /// parameter of that name and not the property. Its value is stored in the field that
            /// backs the property.
            /// </summary>
            private int _ruleId = RuleId;
            private int _actionId = ActionId;
            private int _containerId = ContainerId;
            private int _ruleSortOrder = RuleSortOrder;
            private int _containerSortOrder = ContainerSortOrder;
            /// <summary>
            /// The dictionary is exposed through its read-only interface, so callers of Parameters
            /// cannot add or remove keys through this property.
            /// </summary>
            private IReadOnlyDictionary<string, string> _parameters = Parameters;

            /// <summary>
            /// Each init accessor writes the same field the initializer filled, so a `with`
            /// expression or object initializer can replace the value after construction.
            /// </summary>
            public int RuleId
            {
                get => _ruleId;
                init => _ruleId = value;
            }

            public int ActionId
            {
                get => _actionId;
                init => _actionId = value;
            }

            public int ContainerId
            {
                get => _containerId;
                init => _containerId = value;
            }

            public int RuleSortOrder
            {
                get => _ruleSortOrder;
                init => _ruleSortOrder = value;
            }

            public int ContainerSortOrder
            {
                get => _containerSortOrder;
                init => _containerSortOrder = value;
            }

            public IReadOnlyDictionary<string, string> Parameters
            {
                get => _parameters;
                init => _parameters = value;
            }
        }

        /// <summary>
        /// Records one action that was not run: the rule, action and event names, the three ids and
        /// a free-text Reason.
        /// </summary>
        private sealed record SambaRuleActionSkip(
            string RuleName,
            string ActionName,
            string ActionType,
            string EventName,
            int RuleId,
            int ActionId,
            int ContainerId,
            string Reason);

        /// <summary>
        /// Pairs an executed action with its result text, the affected-row count and the print job
        /// name.
        /// </summary>
        private sealed record SambaRuleActionResult(
            SambaRuleAction Action,
            string Result,
            int AffectedRows,
            string PrintJobName);

        /// <summary>
        /// Holds the outcome of one constraint check: its Key, whether it is a command constraint,
        /// and whether it matched.
        /// </summary>
        private sealed record RuleConstraintEvaluation(
            string Key,
            bool IsCommandConstraint,
            bool Matches);

        /// <summary>
        /// Because this exception has its own type, a catch clause can handle unsupported direct
        /// kitchen prints apart from other exceptions.
        /// </summary>
        private sealed class DirectKitchenPrintUnsupportedException : Exception
        {
            public DirectKitchenPrintUnsupportedException(string message) : base(message)
            {
            }
        }

        private sealed record DirectKitchenPrintJob(
            int Id,
            string Name,
            int WhatToPrint,
            bool ExcludeTax);

        private sealed partial record DirectKitchenTicket
        {
            /// <summary>
            /// The parameters share the property names, so the `this.` prefix is required. Without
            /// it each line would assign a parameter to itself and leave the property at its
            /// default value.
            /// </summary>
            public DirectKitchenTicket(
                int Id,
                string TicketNumber,
                DateTime Date,
                DateTime LastOrderDate,
                DateTime LastUpdateTime,
                string Note,
                string UserName,
                int DepartmentId,
                string DepartmentName,
                int TerminalId,
                string TerminalName,
                int TicketTypeId,
                string TicketTypeName,
                decimal TotalAmount,
                decimal RemainingAmount,
                IReadOnlyList<DirectNameValue> TicketTags,
                IReadOnlyList<DirectNameValue> TicketStates)
            {
                this.Id = Id;
                this.TicketNumber = TicketNumber;
                this.Date = Date;
                this.LastOrderDate = LastOrderDate;
                this.LastUpdateTime = LastUpdateTime;
                this.Note = Note;
                this.UserName = UserName;
                this.DepartmentId = DepartmentId;
                this.DepartmentName = DepartmentName;
                this.TerminalId = TerminalId;
                this.TerminalName = TerminalName;
                this.TicketTypeId = TicketTypeId;
                this.TicketTypeName = TicketTypeName;
                this.TotalAmount = TotalAmount;
                this.RemainingAmount = RemainingAmount;
                this.TicketTags = TicketTags;
                this.TicketStates = TicketStates;
            }

            public int Id { get; init; }

            public string TicketNumber { get; init; }

            public DateTime Date { get; init; }

            public DateTime LastOrderDate { get; init; }

            public DateTime LastUpdateTime { get; init; }

            public string Note { get; init; }

            public string UserName { get; init; }
        }
    }
}
