/*
 * Editable row models for product prices, product portions, user accounts and purchase invoice
 * lines. Each keeps user input as text and turns it into a typed update or draft record only when
 * that text parses. Every number parse tries the current culture first, then the invariant
 * culture, with group separators disallowed. Setters raise extra change notifications for derived
 * values such as dirty flags and line totals, so bound views refresh them. Each Try method always
 * assigns its out value and returns false with a default record on invalid input.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using CyviLia.App.Models;

namespace CyviLia.App.ViewModels;

/// <summary>
/// Holds one portion's price for inline editing and tracks whether the typed price differs from the
/// price last loaded or accepted.
/// </summary>
public sealed class ProductPriceEditItem : ObservableObject
{
    private string productName;

    private string groupCode;

    private int? screenMenuCategoryId;

    private string priceText;

    /// <summary>
    /// Baseline for IsDirty; it changes only in the constructor and in AcceptChanges.
    /// </summary>
    private decimal originalPrice;

    public ProductPriceEditItem(ProductPriceRow row)
    {
        MenuItemId = row.MenuItemId;
        PortionId = row.PortionId;
        PortionName = row.PortionName;
        PriceId = row.PriceId;
        productName = row.ProductName;
        groupCode = row.GroupCode;
        screenMenuCategoryId = row.ScreenMenuCategoryId;
        originalPrice = row.Price;
        // The "0.00" format uses the current culture, so under a comma-decimal culture the text
        // reads like "12,50". TryParsePrice reads it back in that same culture first.
        priceText = row.Price.ToString("0.00");
    }

    public int MenuItemId { get; }

    public int PortionId { get; }

    public string PortionName { get; }

    public int? PriceId { get; }

    public string ProductName
    {
        get => productName;
        set => _ = SetProperty(ref productName, value);
    }

    public string GroupCode
    {
        get => groupCode;
        set => _ = SetProperty(ref groupCode, value);
    }

    public int? ScreenMenuCategoryId
    {
        get => screenMenuCategoryId;
        set => _ = SetProperty(ref screenMenuCategoryId, value);
    }

    public string PriceText
    {
        get => priceText;
        set
        {
            if (SetProperty(ref priceText, value))
            {
                // IsDirty has no backing field, so a change to the price text has to announce it
                // by hand.
                OnPropertyChanged(nameof(IsDirty));
            }
        }
    }

    /// <summary>
    /// Text that does not parse never counts as dirty. Because decimal equality ignores scale, an
    /// original 5.00 with the text "5" parses to 5, equals 5.00, and is not dirty.
    /// </summary>
    public bool IsDirty => TryParsePrice(out var price) && price != originalPrice;

    /// <summary>
    /// A blank or whitespace query matches every row. Otherwise this is a case-insensitive
    /// substring search over product name, group code and portion name.
    /// </summary>
    public bool Matches(string query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return true;
        }

        return ProductName.Contains(query, StringComparison.CurrentCultureIgnoreCase)
            || GroupCode.Contains(query, StringComparison.CurrentCultureIgnoreCase)
            || PortionName.Contains(query, StringComparison.CurrentCultureIgnoreCase);
    }

    public bool TryCreateUpdate(out ProductPriceUpdate update)
    {
        // Assigned before parsing so the out value is defined on failure; it then carries the
        // unchanged original price. Negative prices are not rejected here.
        update = new ProductPriceUpdate(PortionId, PriceId, originalPrice);
        if (!TryParsePrice(out var price))
        {
            return false;
        }

        update = new ProductPriceUpdate(PortionId, PriceId, price);
        return true;
    }

    /// <summary>
    /// Makes the currently typed price the new baseline, which clears IsDirty. If the text does not
    /// parse, nothing changes.
    /// </summary>
    public void AcceptChanges()
    {
        if (TryParsePrice(out var price))
        {
            originalPrice = price;
            OnPropertyChanged(nameof(IsDirty));
        }
    }

    /// <summary>
    /// Current culture is tried first, so when the text is valid in both cultures the
    /// current-culture reading wins. Group separators are not accepted, so a dot or a comma is only
    /// ever a decimal point: "12.50" under a comma-decimal culture is 12.50, not 1250.
    /// </summary>
    private bool TryParsePrice(out decimal price)
    {
        return decimal.TryParse(PriceText, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out price)
            || decimal.TryParse(PriceText, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out price);
    }
}

/// <summary>
/// Input for one portion of a product. The default is a portion named "Normal" with empty price
/// text, which cannot produce a draft until a price is typed.
/// </summary>
public sealed class ProductPortionInput : ObservableObject
{
    private string name;

    private string priceText;

    public ProductPortionInput(string name = "Normal", string priceText = "", int portionId = 0, int? priceId = null)
    {
        PortionId = portionId;
        PriceId = priceId;
        this.name = name;
        this.priceText = priceText;
    }

    public int PortionId { get; }

    public int? PriceId { get; }

    public string Name
    {
        get => name;
        set => _ = SetProperty(ref name, value);
    }

    public string PriceText
    {
        get => priceText;
        set => _ = SetProperty(ref priceText, value);
    }

    public bool TryCreateDraft(out ProductPortionDraft draft)
    {
        draft = new ProductPortionDraft(string.Empty, 0m);
        // Fails on a blank name, on price text that parses in neither culture, or on a negative
        // price. A price of zero is accepted.
        if (string.IsNullOrWhiteSpace(Name)
            || !(decimal.TryParse(PriceText, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var price)
                || decimal.TryParse(PriceText, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out price))
            || price < 0)
        {
            return false;
        }

        // The name is trimmed, so "  Large " becomes "Large".
        draft = new ProductPortionDraft(Name.Trim(), price);
        return true;
    }

    /// <summary>
    /// Reuses the validation in TryCreateDraft and adds the portion and price ids given at
    /// construction.
    /// </summary>
    public bool TryCreateEditDraft(out ProductEditPortion portion)
    {
        portion = new ProductEditPortion(PortionId, PriceId, string.Empty, 0m);
        if (!TryCreateDraft(out var draft))
        {
            return false;
        }

        portion = new ProductEditPortion(PortionId, PriceId, draft.Name, draft.Price);
        return true;
    }
}

/// <summary>
/// Portion input whose name is fixed at construction; only the price text can be edited. Unlike
/// ProductPortionInput, it does not check the name.
/// </summary>
public sealed class ProductEditPortionInput : ObservableObject
{
    private string priceText;

    public ProductEditPortionInput(int portionId, int? priceId, string name, decimal price)
    {
        PortionId = portionId;
        PriceId = priceId;
        Name = name;
        priceText = price.ToString("0.00");
    }

    public int PortionId { get; }

    public int? PriceId { get; }

    public string Name { get; }

    public string PriceText
    {
        get => priceText;
        set => _ = SetProperty(ref priceText, value);
    }

    public bool TryCreateDraft(out ProductEditPortion portion)
    {
        // The failure value keeps the ids and name but sets the price to 0.
        portion = new ProductEditPortion(PortionId, PriceId, Name, 0m);
        if (!(decimal.TryParse(PriceText, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var price)
            || decimal.TryParse(PriceText, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out price))
            || price < 0)
        {
            return false;
        }

        portion = new ProductEditPortion(PortionId, PriceId, Name, price);
        return true;
    }
}

/// <summary>
/// Holds a user's PIN and role for editing. IsDirty is set by any change to either, even when the
/// value is later changed back.
/// </summary>
public sealed class UserAccountEditItem : ObservableObject
{
    private string pinCode;

    private UserRoleOption selectedRole;

    private bool isDirty;

    public UserAccountEditItem(UserAccountRow row, IEnumerable<UserRoleOption> roles)
    {
        Id = row.Id;
        Name = row.Name;
        pinCode = row.PinCode;
        // If no option has the row's role id, SelectedRole starts as null and ToDraft throws until
        // a role is chosen.
        selectedRole = roles.FirstOrDefault(role => role.Id == row.RoleId);
        RoleName = row.RoleName;
    }

    public int Id { get; }

    public string Name { get; }

    public string RoleName { get; private set; }

    public string PinCode
    {
        get => pinCode;
        set
        {
            if (SetProperty(ref pinCode, value))
            {
                IsDirty = true;
            }
        }
    }

    public UserRoleOption SelectedRole
    {
        get => selectedRole;
        set
        {
            if (SetProperty(ref selectedRole, value))
            {
                // RoleName has a private setter that raises no event, so its notification is sent
                // explicitly. Clearing the role gives an empty name.
                RoleName = value?.Name ?? string.Empty;
                OnPropertyChanged(nameof(RoleName));
                IsDirty = true;
            }
        }
    }

    public bool IsDirty
    {
        get => isDirty;
        set => SetProperty(ref isDirty, value);
    }

    /// <summary>
    /// The PIN is trimmed, but it is not checked for emptiness here.
    /// </summary>
    public UserAccountUpdateDraft ToDraft()
    {
        if (SelectedRole == null)
        {
            throw new InvalidOperationException("Rol seçilməlidir.");
        }

        return new UserAccountUpdateDraft(Id, PinCode.Trim(), SelectedRole.Id);
    }

    public void MarkSaved()
    {
        IsDirty = false;
    }
}

/// <summary>
/// Invoice line bound to a known product. The sale price comes from the chosen product and cannot
/// be typed directly.
/// </summary>
public sealed class PurchaseInvoiceLineInput : ObservableObject, IPurchaseInvoiceLineInput
{
    private PurchaseProductOption selectedProduct;

    private string quantityText = "1";

    private string unitPriceText = "0.00";

    private string salePriceText = "0.00";

    public PurchaseInvoiceLineInput()
    {
    }

    public PurchaseInvoiceLineInput(PurchaseProductOption selectedProduct, decimal quantity, decimal salePrice, decimal unitPrice)
    {
        this.selectedProduct = selectedProduct;
        // The quantity shows up to three decimals and the prices show two, so 2.5 appears as "2.5"
        // and 3 as "3".
        quantityText = quantity.ToString("0.###");
        salePriceText = salePrice.ToString("0.00");
        unitPriceText = unitPrice.ToString("0.00");
    }

    public PurchaseProductOption SelectedProduct
    {
        get => selectedProduct;
        set
        {
            if (SetProperty(ref selectedProduct, value))
            {
                // When the newly chosen product has no default price, or the selection is cleared,
                // the previous sale price text is kept.
                SalePriceText = value?.DefaultPrice?.ToString("0.00") ?? SalePriceText;
                OnPropertyChanged(nameof(LineTotal));
                OnPropertyChanged(nameof(LineTotalText));
            }
        }
    }

    public string QuantityText
    {
        get => quantityText;
        set
        {
            if (SetProperty(ref quantityText, value))
            {
                OnPropertyChanged(nameof(LineTotal));
                OnPropertyChanged(nameof(LineTotalText));
            }
        }
    }

    public string UnitPriceText
    {
        get => unitPriceText;
        set
        {
            if (SetProperty(ref unitPriceText, value))
            {
                OnPropertyChanged(nameof(LineTotal));
                OnPropertyChanged(nameof(LineTotalText));
            }
        }
    }

    public string SalePriceText
    {
        get => salePriceText;
        private set => SetProperty(ref salePriceText, value);
    }

    /// <summary>
    /// Invalid quantity or unit price gives 0 rather than an error. decimal.Round uses banker's
    /// rounding, so 1.5 × 2.35 = 3.525 rounds to 3.52.
    /// </summary>
    public decimal LineTotal
    {
        get
        {
            if (!TryParseQuantity(out var quantity) || !TryParseMoney(UnitPriceText, out var unitPrice))
            {
                return 0;
            }

            return decimal.Round(quantity * unitPrice, 2);
        }
    }

    public string LineTotalText => LineTotal.ToString("0.00");

    public bool TryCreateDraft(out PurchaseInvoiceLineDraft draft)
    {
        draft = new PurchaseInvoiceLineDraft(null, string.Empty, 0, 0, 0, false);
        if (SelectedProduct == null)
        {
            return false;
        }

        // The quantity must be strictly positive. Unit and sale prices may be zero but not
        // negative.
        if (!TryParseQuantity(out var quantity)
            || quantity <= 0
            || !TryParseMoney(UnitPriceText, out var unitPrice)
            || unitPrice < 0
            || !TryParseMoney(SalePriceText, out var salePrice)
            || salePrice < 0)
        {
            return false;
        }

        // The final flag is true here, while the raw line and both failure defaults pass false.
        draft = new PurchaseInvoiceLineDraft(
            SelectedProduct.MenuItemId,
            SelectedProduct.Name,
            quantity,
            salePrice,
            unitPrice,
            true);
        return true;
    }

    /// <summary>
    /// Quantity uses the same culture fallback as money values, so "1,5" and "1.5" both parse under
    /// a comma-decimal culture.
    /// </summary>
    private bool TryParseQuantity(out decimal quantity)
    {
        return TryParseMoney(QuantityText, out quantity);
    }

    private static bool TryParseMoney(string value, out decimal amount)
    {
        return decimal.TryParse(value, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out amount)
            || decimal.TryParse(value, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out amount);
    }
}

/// <summary>
/// Invoice line entered as free text with no linked product. Its draft always carries a null
/// product id, a sale price of 0 and a false flag.
/// </summary>
public sealed class RawPurchaseInvoiceLineInput : ObservableObject, IPurchaseInvoiceLineInput
{
    private string name = string.Empty;

    private string quantityText = "1";

    private string unitPriceText = "0.00";

    public RawPurchaseInvoiceLineInput()
    {
    }

    public RawPurchaseInvoiceLineInput(string name, decimal quantity, decimal unitPrice)
    {
        this.name = name;
        quantityText = quantity.ToString("0.###");
        unitPriceText = unitPrice.ToString("0.00");
    }

    public string Name
    {
        get => name;
        set
        {
            if (SetProperty(ref name, value))
            {
                OnPropertyChanged(nameof(LineTotal));
                OnPropertyChanged(nameof(LineTotalText));
            }
        }
    }

    public string QuantityText
    {
        get => quantityText;
        set
        {
            if (SetProperty(ref quantityText, value))
            {
                OnPropertyChanged(nameof(LineTotal));
                OnPropertyChanged(nameof(LineTotalText));
            }
        }
    }

    public string UnitPriceText
    {
        get => unitPriceText;
        set
        {
            if (SetProperty(ref unitPriceText, value))
            {
                OnPropertyChanged(nameof(LineTotal));
                OnPropertyChanged(nameof(LineTotalText));
            }
        }
    }

    public decimal LineTotal
    {
        get
        {
            if (!TryParseMoney(QuantityText, out var quantity) || !TryParseMoney(UnitPriceText, out var unitPrice))
            {
                return 0;
            }

            return decimal.Round(quantity * unitPrice, 2);
        }
    }

    public string LineTotalText => LineTotal.ToString("0.00");

    public bool TryCreateDraft(out PurchaseInvoiceLineDraft draft)
    {
        draft = new PurchaseInvoiceLineDraft(null, string.Empty, 0, 0, 0, false);
        // The name is trimmed before the check, and the trimmed form is what goes into the draft.
        var productName = Name.Trim();
        if (string.IsNullOrWhiteSpace(productName))
        {
            return false;
        }

        // Same quantity and unit price rules as PurchaseInvoiceLineInput: the quantity must be
        // above zero and the price at least zero.
        if (!TryParseMoney(QuantityText, out var quantity)
            || quantity <= 0
            || !TryParseMoney(UnitPriceText, out var unitPrice)
            || unitPrice < 0)
        {
            return false;
        }

        draft = new PurchaseInvoiceLineDraft(null, productName, quantity, 0, unitPrice, false);
        return true;
    }

    private static bool TryParseMoney(string value, out decimal amount)
    {
        return decimal.TryParse(value, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out amount)
            || decimal.TryParse(value, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out amount);
    }
}
