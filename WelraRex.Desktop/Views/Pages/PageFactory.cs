/*
 * Turns a menu route string into a freshly built page, handing the same SessionService to every
 * page, with a NotFoundPage that carries the route when nothing matches.
 */
using WelraRex.Core.Services;

namespace WelraRex.Desktop.Views.Pages;

/// <summary>
/// Holds no state, so Create can be called from anywhere, any number of times.
/// </summary>
public static class PageFactory
{
    /// <summary>
    /// Every call constructs a new page and nothing is cached, so asking for "sales" twice yields
    /// two separate SalesPosPage instances. Matching is exact and case-sensitive: "Sales" or "
    /// sales" falls through to NotFoundPage.
    /// </summary>
    public static PageBase Create(string route, SessionService s)
    {
        // Unprefixed routes are shared screens, while "b-", "r-" and "p-" group the bida,
        // restaurant and pharmacy screens. A new screen needs its own arm here. The discard arm
        // must stay last; it also catches a null route, giving NotFoundPage(s, null).
        return route switch
        {
            "dashboard" => new DashboardPage(s),
            "sales" => new SalesPosPage(s),
            "sales-history" => new SalesHistoryPage(s),
            "purchase" => new PurchasePage(s),
            "products" => new ProductsPage(s),
            "partners" => new PartnersPage(s),
            "money" => new MoneyPage(s),
            "reports" => new ReportsPage(s),
            "settings" => new SettingsPage(s),
            "hr-staff" => new HrStaffPage(s),
            "hr-schedule" => new HrSchedulePage(s),
            "hr-payroll" => new HrPayrollPage(s),
            "staff-accounts" => new StaffAccountsPage(s),
            "wh-returns" => new WarehouseReturnsPage(s),
            "wh-check" => new StockCheckPage(s),
            // Bida
            "b-floor" => new BidaFloorPage(s),
            "b-history" => new BidaHistoryPage(s),
            "b-activity" => new BidaActivityPage(s),
            "b-setup" => new BidaSetupPage(s),
            "b-sale" => new BidaQuickSalePage(s),
            "b-customers" => new BidaCustomersPage(s),
            "b-suppliers" => new BidaSuppliersPage(s),
            "b-guide" => new BidaGuidePage(s),
            // Restaurant
            "r-floor" => new RestaurantFloorPage(s),
            "r-kds" => new RestaurantKdsPage(s),
            "r-menu" => new RestaurantMenuPage(s),
            "r-bills" => new RestaurantBillsPage(s),
            "r-customers" => new RestaurantCustomersPage(s),
            "r-ingredients" => new RestaurantIngredientsPage(s),
            // Pharmacy
            "p-pos" => new PharmacyPosPage(s),
            "p-sales" => new PharmacySalesPage(s),
            "p-shift" => new PharmacyShiftPage(s),
            "p-stocktake" => new PharmacyStockTakePage(s),
            "p-prescriptions" => new PharmacyPrescriptionsPage(s),
            "p-drugs" => new PharmacyDrugsPage(s),
            "p-batches" => new PharmacyBatchesPage(s),
            "p-purchase" => new PharmacyPurchasePage(s),
            "p-expiry" => new PharmacyExpiryPage(s),
            "p-controlled" => new PharmacyControlledPage(s),
            "p-sync" => new PharmacySyncPage(s),
            "p-settings" => new PharmacySettingsPage(s),
            _ => new NotFoundPage(s, route)
        };
    }
}
