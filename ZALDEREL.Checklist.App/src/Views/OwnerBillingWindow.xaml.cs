/*
 * Drives an owner-facing purchase flow against a billing gateway. On load it fetches a summary and
 * a plan list, then asks for a price quote whenever the plan, store count, mode or promo changes,
 * and it allows a checkout only once a fresh quote is confirmed. A generation counter and a
 * cancellation source make sure only the latest quote response updates the UI. The first checkout
 * request is kept in _pendingRequest and reused on every retry, which freezes the inputs and
 * blocks requoting until a status check reports the payment as paid. A one-second timer keeps the
 * pay button in step with quote expiry.
 */
using ZALDEREL.Checklist.App.Services;
using ZALDEREL.Checklist.App.ViewModels;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Contracts.Billing;
using ZALDEREL.Checklist.Presentation;
using System.Windows;
using System.Windows.Controls;

namespace ZALDEREL.Checklist.App.Views;

public partial class OwnerBillingWindow : Window
{
    private readonly ICustomerBillingGateway _gateway;
    /// <summary>
    /// Ticks every second so that CanPay, which depends on the clock through QuoteExpiresAtUtc, is
    /// re-evaluated without any user input.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _expiryTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private BillingPlanOffer? _selectedPlan;
    /// <summary>
    /// Latest accepted quote. It is cleared at the start of every refresh, so an old quote can't be
    /// paid while a new one is being fetched.
    /// </summary>
    private BillingPriceQuote? _quote;
    /// <summary>
    /// Set once the gateway returns a checkout order. While it is non-null, CanPay is false, so no
    /// second checkout starts until CheckPayment_Click sees a paid status and clears it.
    /// </summary>
    private Guid? _checkoutId;
    private string? _paymentUrl;
    /// <summary>
    /// Keeps the addition terms of the quote that was actually checked out, because _quote may
    /// change later. After payment these terms are compared against the refreshed summary.
    /// </summary>
    private StoreLicenseAddition? _paidAddition;
    /// <summary>
    /// Incremented on each refresh. A response whose captured generation no longer matches was
    /// superseded and is dropped.
    /// </summary>
    private int _quoteGeneration;
    /// <summary>
    /// True while LoadAsync fills the controls, so the change handlers those assignments trigger
    /// skip requoting. LoadAsync then requotes once at its end.
    /// </summary>
    private bool _loading;
    private bool _paying;
    private CancellationTokenSource? _quoteCancellation;
    /// <summary>
    /// Built on the first pay attempt and reused unchanged on retries, so the same idempotency key
    /// and terms reach the server. While it is non-null, requoting is blocked and the inputs stay
    /// disabled.
    /// </summary>
    private BillingCheckoutRequest? _pendingRequest;
    /// <summary>
    /// Promo text that was sent with the accepted quote. Checkout uses this value instead of the
    /// textbox, which may have been edited since.
    /// </summary>
    private string? _quotedPromo;

    public OwnerBillingWindow(ICustomerBillingGateway gateway)
    {
        _gateway = gateway;
        InitializeComponent();
        MirinorWindowChrome.FitToWorkArea(this, SystemParameters.WorkArea);
        _expiryTimer.Tick += (_, _) =>
        {
            PayButton.IsEnabled = CanPay;
            // The expiry message is suppressed once a checkout request exists, because retries
            // reuse that request rather than the expired quote.
            if (_pendingRequest == null && _quote is { } quote && quote.QuoteExpiresAtUtc <= DateTime.UtcNow)
            {
                CheckoutState.Text = "Расчёт устарел. Нажмите «Обновить расчёт» и подтвердите условия заново.";
            }
        };
        _expiryTimer.Start();
        // Cancelling the in-flight quote on close keeps a late response from acting on a closed
        // window.
        Closed += (_, _) => { _expiryTimer.Stop(); _quoteCancellation?.Cancel(); };
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        _loading = true;
        try
        {
            var summary = await _gateway.SummaryAsync();
            LicenseNoticeText.Text = BillingNoticeText.ArchivedStores(summary.LicenseNotices);
            TrialWarningText.Text = BillingNoticeText.TrialWarning(summary.AccessStatus);
            SubscriptionText.Text =
                $"Текущий статус: {Status(summary.AccessStatus)} · оплачено до: {summary.PaidThroughUtc?.ToString("dd.MM.yyyy") ?? "—"} · " +
                $"лицензировано торговых точек: {(summary.UnlimitedStoreLocations ? "без ограничения" : summary.LicensedStoreLocationCount?.ToString() ?? "1")}";
            // Adding stores is offered only for an active, store-limited subscription that is
            // still paid through; an Active status whose PaidThroughUtc has passed leaves only the
            // subscription mode. Checking the box whenever it is enabled makes eligible owners
            // start in addition mode.
            AdditionalMode.IsEnabled = summary.AccessStatus == "Active" && !summary.UnlimitedStoreLocations && summary.PaidThroughUtc is { } paidThrough && paidThrough > DateTimeOffset.UtcNow;
            AdditionalMode.IsChecked = AdditionalMode.IsEnabled;
            AutoRenew.IsEnabled = summary.RecurringAvailable;
            AutoRenewHelp.Text = "Автопродление возможно только при отдельном согласии. Доплата не включает автосписание.";
            History.ItemsSource = summary.Payments.Select(x => new
            {
                x.OccurredAtUtc,
                x.PlanDisplayName,
                x.LicensedStoreLocationCount,
                Amount = x.BaseAmountMinor / 100m,
                Discount = x.DiscountAmountMinor / 100m,
                Paid = x.PaidAmountMinor / 100m,
                Status = PaymentStatus(x.Status),
            }).ToArray();
            var plans = await _gateway.PlansAsync();
            // Keeps the previous selection across reloads when its PlanId still exists, otherwise
            // falls back to the first plan. An empty list gives null, and RefreshQuoteAsync then
            // asks for a store count instead of quoting.
            _selectedPlan = plans.FirstOrDefault(x => x.PlanId == _selectedPlan?.PlanId) ?? plans.FirstOrDefault();
            Plans.ItemsSource = plans.Select(x => new PlanChoice(x, x.PlanId == _selectedPlan?.PlanId)).ToArray();
            // In addition mode the field holds the number of extra stores. It is therefore
            // prefilled with the licensed count (1 when none) only for subscription mode.
            if (AdditionalMode.IsChecked != true)
            {
                StoreCount.Text = (summary.LicensedStoreLocationCount ?? 1).ToString();
            }
        }
        catch (Exception ex) { CheckoutState.Text = ex.Message; }
        finally { _loading = false; }
        // Runs after finally, so _loading is already false; otherwise the guard in
        // RefreshQuoteAsync would skip it. A failed load still leads to a quote attempt.
        await RefreshQuoteAsync();
    }

    private async void Plan_Checked(object sender, RoutedEventArgs e)
    {
        // Radio buttons carry the plan id in Tag. The lookup goes through the bound PlanChoice
        // array, so the selected offer is the object from the last plan load.
        if (sender is not RadioButton { Tag: string planId } ||
            Plans.ItemsSource is not IEnumerable<PlanChoice> choices)
        {
            return;
        }
        _selectedPlan = choices.FirstOrDefault(x => x.PlanId == planId)?.Offer;
        await RefreshQuoteAsync();
    }
    private async void Input_Changed(object sender, RoutedEventArgs e) => await RefreshQuoteAsync();
    private async void ApplyPromo_Click(object sender, RoutedEventArgs e) => await RefreshQuoteAsync();

    private async Task RefreshQuoteAsync()
    {
        // Each of these states means the inputs must not replace the current quote or pending
        // request.
        if (!IsLoaded || _loading || _paying || _pendingRequest is not null)
        {
            return;
        }
        // The previous request is cancelled before a new source replaces it. The generation check
        // below still covers a response that completes despite the cancellation.
        _quoteCancellation?.Cancel();
        _quoteCancellation?.Dispose();
        _quoteCancellation = new CancellationTokenSource();
        var cancellation = _quoteCancellation.Token;
        // Any change to the order clears the offer confirmation, so the user has to confirm again
        // against the new quote before CanPay can be true.
        OrderOfferConfirmation.IsChecked = false;
        var generation = ++_quoteGeneration;
        _quote = null;
        PayButton.IsEnabled = false;
        var additional = AdditionalMode.IsChecked == true;
        Plans.Visibility = PeriodTitle.Visibility = additional ? Visibility.Collapsed : Visibility.Visible;
        OperationText.Text = additional
            ? "Дополнительные точки до конца оплаченного периода"
            : "Покупка / продление подписки";
        ModeHelp.Text = additional
            ? "Срок подписки сохраняется. Доплата рассчитывается за оставшийся срок; промокоды не применяются."
            : "Выберите срок и общее число точек для нового оплаченного периода.";
        PromoCode.IsEnabled = !additional;
        AutoRenew.Visibility = AutoRenewHelp.Visibility = additional ? Visibility.Collapsed : Visibility.Visible;
        CountLabel.Text = additional
            ? "Количество дополнительных точек"
            : "Всего точек в следующем периоде";
        PayButton.Content = additional ? "Оплатить дополнительные точки" : "Перейти к оплате";
        AdditionTerms.Text = string.Empty;
        BaseAmount.Text = "Базовая стоимость: —";
        DiscountAmount.Text = "Скидка: —";
        FinalAmount.Text = "Итого к оплате: —";
        CheckoutState.Text = "Получаем расчёт…";
        // Non-numeric text and counts of zero or less stop here, with the amounts already reset
        // and _quote null, so paying stays disabled.
        if (_selectedPlan is null || !int.TryParse(StoreCount.Text, out var count) || count < 1)
        {
            CheckoutState.Text = "Укажите количество точек.";
            return;
        }
        try
        {
            // Promo codes are sent only for subscription purchases; addition quotes go out with
            // null.
            var promo = additional ? null : PromoCode.Text;
            var quote = await _gateway.QuoteAsync(new BillingQuoteRequest(
                _selectedPlan.PlanId, count, promo,
                additional ? "AddStoreLicenses" : "Subscription"), cancellation);
            // A newer refresh started while this one awaited. Its result wins, so this one writes
            // neither _quote nor the UI.
            if (generation != _quoteGeneration)
            {
                return;
            }
            // A quote whose document versions differ from the ones this client expects is rejected
            // and not stored, so no checkout can be built from it.
            if (quote.OfferVersion != "terms-2026-10-11-v4" || quote.PrivacyPolicyVersion != "pd-policy-2026-10-11-v4")
            {
                CheckoutState.Text = "Версии документов на сервере и в приложении различаются. Обновите приложение или обратитесь в поддержку.";
                return;
            }
            _quote = quote;
            _quotedPromo = promo;
            BaseAmount.Text = "Базовая стоимость: " + Rub(quote.BaseAmountMinor);
            DiscountAmount.Text = quote.DiscountAmountMinor == 0 ? "Скидка: нет" : "Скидка: " + quote.DiscountDisplayName + " · −" + Rub(quote.DiscountAmountMinor);
            FinalAmount.Text = "Итого к оплате: " + Rub(quote.FinalAmountMinor);
            // Only addition quotes carry Addition. The shown new limit is the previous count plus
            // the added one, e.g. 3 + 2 = 5.
            if (quote.Addition is { } addition)
            {
                AdditionTerms.Text =
                    $"Оплаченный лимит: {addition.PreviousLicenseCount}. " +
                    $"Добавить: {addition.AdditionalLicenseCount}. Новый лимит: {addition.PreviousLicenseCount + addition.AdditionalLicenseCount}.\n" +
                    $"Действует до {addition.PeriodEndUtc:dd.MM.yyyy HH:mm} UTC. Срок подписки не продлевается.\n" +
                    $"Расчёт действителен до {quote.QuoteExpiresAtUtc:HH:mm:ss} UTC. Промокоды на доплату не применяются.";
            }
            CheckoutState.Text = string.Empty;
            // Still false at this point, because the confirmation was just cleared; it turns on
            // through OfferConfirmation_Changed once the box is ticked.
            PayButton.IsEnabled = CanPay;
        }
        catch (Exception ex)
        {
            if (generation == _quoteGeneration)
            {
                CheckoutState.Text = ex.Message;
            }
        }
    }

    /// <summary>
    /// A known checkout id always disables paying. With a pending request, a retry is allowed
    /// whatever the quote's expiry or confirmation, because the stored request is resent unchanged.
    /// Otherwise the quote must be unexpired and confirmed.
    /// </summary>
    private bool CanPay => !_paying && _checkoutId is null && (_pendingRequest is not null || (_quote is { } quote && quote.QuoteExpiresAtUtc > DateTime.UtcNow && OrderOfferConfirmation.IsChecked == true));
    private void OfferConfirmation_Changed(object sender, RoutedEventArgs e)
    {
        // PayButton may still be null if the checkbox event fires during component initialization.
        if (PayButton is not null)
        {
            PayButton.IsEnabled = CanPay;
        }
    }
    private async void Pay_Click(object sender, RoutedEventArgs e)
    {
        // Captured locally because _quote may be replaced while the checkout call is awaited.
        var quote = _quote;
        if (quote is null || !CanPay)
        {
            return;
        }
        _paying = true;
        PayButton.IsEnabled = false;
        PurchaseInputs.IsEnabled = false;
        try
        {
            // The ??= makes retries send the identical request, including the idempotency key
            // taken from QuoteId, or a Guid generated once when the quote has none. Auto-renew and
            // the promo apply only to subscriptions; additions send false and null.
            _pendingRequest ??= new BillingCheckoutRequest(
                quote.PlanId, quote.LicensedStoreLocationCount,
                quote.Addition is null ? _quotedPromo : null,
                quote.Addition is null && AutoRenew.IsChecked == true, quote.FinalAmountMinor,
                quote.QuoteId ?? Guid.NewGuid(), quote.Addition is null ? "Subscription" : "AddStoreLicenses",
                quote.QuoteId, true, quote.OfferVersion, quote.PrivacyPolicyVersion);
            var response = await _gateway.CheckoutAsync(_pendingRequest);
            // These fields are set only on success. On failure _checkoutId stays null, so CanPay
            // still allows the retry.
            _checkoutId = response.CheckoutOrderId;
            _paymentUrl = response.PaymentUrl;
            _paidAddition = quote.Addition;
            CheckoutState.Text = "После оплаты вернитесь сюда и нажмите «Проверить оплату». При неизвестном результате новый счёт не создаётся.";
            CheckPaymentButton.Visibility = Visibility.Visible;
            // The payment page opens in the shell browser only for absolute, non-loopback HTTPS
            // addresses. Loopback addresses are handled by the development completion path in
            // CheckPayment_Click.
            if (Uri.TryCreate(_paymentUrl, UriKind.Absolute, out var url) && url.Scheme == Uri.UriSchemeHttps && !url.IsLoopback)
            {
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true }); }
                catch (Exception)
                {
                    CheckoutState.Text = "Счёт создан, но открыть браузер не удалось. Проверьте этот счёт в истории платежей; новый счёт не создавайте.";
                }
            }
        }
        catch (Exception)
        {
            // A transport timeout/reset may occur after the server has committed the
            // checkout. Keep the same idempotency request until the user explicitly
            // verifies its status; never create a second checkout for the same view.
            CheckoutState.Text =
                "Не удалось подтвердить создание счёта. Повторите запрос: параметры и ключ сохранены, второй счёт не создаётся. " +
                "Для изменения заказа закройте окно и сначала проверьте историю платежей.";
            PayButton.Content = "Повторить тот же запрос";
        }
        finally
        {
            _paying = false;
            // Inputs stay frozen while a request is pending, both after a failed attempt and after
            // a checkout that still awaits verification.
            PurchaseInputs.IsEnabled = _pendingRequest is null;
            PayButton.IsEnabled = CanPay;
        }
    }
    private async void CheckPayment_Click(object sender, RoutedEventArgs e)
    {
        if (_checkoutId is not { } checkoutId)
        {
            return;
        }
        CheckPaymentButton.IsEnabled = false;
        try
        {
            // A loopback payment URL goes to the development completion call instead of a checkout
            // status query.
            var result = Uri.TryCreate(_paymentUrl, UriKind.Absolute, out var url) && url.IsLoopback
                ? await _gateway.CompleteDevelopmentAsync(checkoutId, true)
                : await _gateway.CheckoutAsync(checkoutId);
            // Any other status, including a null result, leaves the pending request and checkout
            // id in place so the user can check again.
            if (result?.Status == "Paid")
            {
                _pendingRequest = null;
                _checkoutId = null;
                PurchaseInputs.IsEnabled = true;
                CheckPaymentButton.Visibility = Visibility.Collapsed;
                // LoadAsync ends with a requote, which now runs because _pendingRequest was
                // cleared above.
                await LoadAsync();
                // Fetched again after LoadAsync so the resulting limit and paid-through date can
                // be compared against the paid addition.
                var current = await _gateway.SummaryAsync();
                LicenseNoticeText.Text = BillingNoticeText.ArchivedStores(current.LicenseNotices);
                TrialWarningText.Text = BillingNoticeText.TrialWarning(current.AccessStatus);
                // For an addition, success means the licensed count reached previous plus added (3
                // + 2 needs at least 5) while the period is still paid; otherwise the message
                // refers the user to support.
                CheckoutState.Text = _paidAddition is null
                    ? "Оплата подтверждена. Подписка продлена."
                    : current.LicensedStoreLocationCount >= _paidAddition.PreviousLicenseCount + _paidAddition.AdditionalLicenseCount &&
                      current.PaidThroughUtc > DateTimeOffset.UtcNow
                        ? "Дополнительные точки оплачены. Закройте окно и нажмите «Добавить точку» или восстановите точку из архива."
                        : "Платёж подтверждён. Период или возврат требует проверки в поддержке; новый срок не начислялся.";
            }
            else CheckoutState.Text = "Подтверждение оплаты пока не получено.";
        }
        catch (Exception ex) { CheckoutState.Text = ex.Message; }
        finally { CheckPaymentButton.IsEnabled = true; }
    }

    /// <summary>
    /// Converts minor units to rubles with ru-RU formatting, e.g. 123456 becomes 1 234,56 followed
    /// by the ruble sign.
    /// </summary>
    private static string Rub(long minor) => (minor / 100m).ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("ru-RU")) + " ₽";
    /// <summary>
    /// Unknown status codes fall through and are shown as received.
    /// </summary>
    private static string Status(string value) => value switch { "Trial" => "пробный период", "Active" => "активна", "GracePeriod" => "льготный период", "Suspended" => "приостановлена", "Archived" => "архив", "PartnerPilot" => "партнёрский пилот", _ => value };
    private static string PaymentStatus(string value) => value switch { "Succeeded" => "Оплачено", "Failed" => "Не оплачено", "Refunded" => "Возвращено", _ => value };
    /// <summary>
    /// Row model for the plan list. Selected marks the offer chosen in LoadAsync, and PlanId is the
    /// value Plan_Checked matches against the button Tag.
    /// </summary>
    private sealed record PlanChoice(BillingPlanOffer Offer, bool Selected)
    {
        public string PlanId => Offer.PlanId;
        public string DisplayName => Offer.DisplayName;
        public string Price => Rub(Offer.UnitPriceMinor) + " / точка";
        /// <summary>
        /// A scheduled price is shown only when both its effective date and its price are present.
        /// </summary>
        public string UpcomingNotice => Offer.UpcomingEffectiveAtUtc is { } effective && Offer.UpcomingUnitPriceMinor is { } price
            ? $"С {effective:dd.MM.yyyy HH:mm} UTC: {Rub(price)}"
            : string.Empty;
    }
}
