/*
 * Lists the sections the main view can show, from product and menu editing through purchase
 * invoices and reports to users and the mobile and waiter agents.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Windows;
using CyviLia.App.Models;
using CyviLia.App.Services;

namespace CyviLia.App.ViewModels;

public enum MainViewSection
{
    NewProduct,
    ChangeProduct,
    MenuCategories,
    PurchaseInvoices,
    RawPurchaseInvoices,
    RemainingProducts,
    SoldPurchaseReport,
    RawPurchaseReport,
    ProfitReport,
    Users,
    MobileAgent,
    WaiterAgent
}
