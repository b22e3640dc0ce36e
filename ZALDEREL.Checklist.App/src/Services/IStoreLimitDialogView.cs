using ZALDEREL.Checklist.Contracts.Billing;

namespace ZALDEREL.Checklist.App.Services;

public interface IStoreLimitDialogView
{
    /// <summary>
    /// True means the owner asked to open billing.
    /// </summary>
    bool Show(BillingCustomerSummary? summary);
}
