/*
 * Checks, before a store location is created, whether the licensed number of locations is already
 * used up. If it is, it shows the limit window, which can lead on to the billing dialog. The check
 * refreshes authentication, loads the billing summary and compares the refreshed session's
 * location count with the licence. Any expected failure returns false, so creation goes ahead.
 * StoreLimitMessage holds the shared limit test and the window texts.
 */
using System.Text.Json;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Contracts.Billing;
using ZALDEREL.Checklist.Domain;
using ZALDEREL.Checklist.Infrastructure.Networking;

namespace ZALDEREL.Checklist.App.Services;

/// <remarks>
/// Ошибки обращения к API оплаты и проблемы с проверкой сессии не блокируют создание точки.
/// Сервер всё равно выполнит окончательную проверку; клиент лишь даёт понятный путь восстановления.
/// </remarks>
public sealed class StoreLimitDialogService : IStoreLimitDialogService
{
    private readonly IOnlineSessionContext _session;
    private readonly IClientAuthenticationService _authentication;
    private readonly ICustomerBillingGateway _gateway;
    private readonly IOwnerBillingDialogService _billing;
    private readonly IStoreLimitDialogView _view;

    public StoreLimitDialogService(
        IOnlineSessionContext session,
        IClientAuthenticationService authentication,
        ICustomerBillingGateway gateway,
        IOwnerBillingDialogService billing,
        IStoreLimitDialogView view)
    {
        _session = session;
        _authentication = authentication;
        _gateway = gateway;
        _billing = billing;
        _view = view;
    }

    public void Show() => Show(null);

    private void Show(BillingCustomerSummary? summary)
    {
        if (_view.Show(summary))
        {
            _billing.Show();
        }
    }

    public async Task<bool> CheckBeforeCreateAsync()
    {
        // Only one product profile runs the check at all. A session without an organization also
        // skips it.
        if (ProductProfiles.Current.Id != "mirinor"
            || _session.Session?.OrganizationId is not Guid expectedOrganizationId)
        {
            return false;
        }

        try
        {
            var refreshResult = await _authentication.RefreshAsync();
            // Stops if the refresh lost authentication or moved to another organization, so the
            // limit is never judged for the wrong account.
            if (!refreshResult.IsAuthenticated
                || refreshResult.Session?.OrganizationId != expectedOrganizationId)
            {
                return false;
            }

            var summary = await _gateway.SummaryAsync();
            // Checked again after the await, because the session may have switched organization
            // while the summary was loading.
            if (_session.Session?.OrganizationId != expectedOrganizationId)
            {
                return false;
            }

            // Session is not null here, since a null session fails the organization check above.
            // The count comes from the refreshed session, not from the summary.
            if (!StoreLimitMessage.IsReached(summary, refreshResult.Session!.StoreLocations.Count))
                return false;

            Show(summary);
            return true;
        }
        catch (Exception ex) when (ex is
            HttpRequestException
            or OperationCanceledException
            or JsonException
            or System.IO.IOException
            or CustomerBillingException)
        {
            return false;
        }
    }
}

public static class StoreLimitMessage
{
    public const string Title = "Достигнут лимит торговых точек";

    /// <summary>
    /// True only for a finite licence with the count at or above it. For example, 3 licensed with 3
    /// active gives true, 2 active gives false, and a null licensed count gives false.
    /// </summary>
    public static bool IsReached(BillingCustomerSummary summary, int activeCount)
    {
        return !summary.UnlimitedStoreLocations
            && summary.LicensedStoreLocationCount is { } licensed
            && activeCount >= licensed;
    }

    public static string Text(BillingCustomerSummary? summary)
    {
        if (summary is { AccessStatus: "Trial" })
        {
            return "В пробном периоде доступна 1 активная торговая точка.\nЧтобы использовать дополнительную точку, перейдите к оплате.";
        }

        // A null summary, unlimited locations or an unknown licensed count all get the generic
        // text.
        if (summary is not { UnlimitedStoreLocations: false, LicensedStoreLocationCount: { } licensed })
        {
            return "Достигнут лимит активных торговых точек.\nОткройте «Оплата и подписка», чтобы проверить текущий лимит и увеличить количество точек, или архивируйте другую активную точку.";
        }

        // Uses the summary's active count when present, otherwise the licensed number. For
        // example, 5 licensed with no active count reads "5 of 5".
        return $"Вы используете {summary.ActiveStoreLocationCount ?? licensed} из {licensed} оплаченных торговых точек.\nВы можете подключить дополнительную точку до окончания текущего периода.\nЧтобы восстановить эту точку, архивируйте другую активную точку или увеличьте количество точек в подписке.";
    }
}
