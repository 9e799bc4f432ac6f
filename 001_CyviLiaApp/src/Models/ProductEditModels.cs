/*
 * Immutable records carry product edit data: details may lack a category, while both drafts
 * require one, and the identity draft leaves out barcode, tag and portions.
 */
using System.Collections.Generic;

namespace CyviLia.App.Models;

public sealed record ProductEditDetails(
    int MenuItemId,
    string Name,
    string Barcode,
    string Tag,
    int? ScreenMenuCategoryId,
    IReadOnlyList<ProductEditPortion> Portions);

/// <summary>
/// PriceId is nullable, so a portion can carry a price without a price id.
/// </summary>
public sealed record ProductEditPortion(
    int PortionId,
    int? PriceId,
    string Name,
    decimal Price);

public sealed record ProductEditDraft(
    int MenuItemId,
    string Name,
    int ScreenMenuCategoryId,
    string Barcode,
    string Tag,
    IReadOnlyList<ProductEditPortion> Portions);

public sealed record ProductIdentityEditDraft(
    int MenuItemId,
    string Name,
    int ScreenMenuCategoryId);
