/*
 * Runs the client's online services against an in-process FakeBackend that stands in for the
 * server. Each test starts an Online harness, scripts the server's replies route by route, then
 * calls the real services. It asserts on their statuses, on the local SQLite data and on the
 * requests the backend recorded. Online builds the services in dependency order: availability,
 * owner authentication, device authentication, a token provider over both, then bootstrap and sync
 * over that provider. Several tests re-register a route part-way through and rely on the newer
 * answer taking over.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Application.Services;
using ZALDEREL.Checklist.Contracts.Authentication;
using ZALDEREL.Checklist.Contracts.Bootstrap;
using ZALDEREL.Checklist.Contracts.Billing;
using ZALDEREL.Checklist.Contracts.DeviceProvisioning;
using ZALDEREL.Checklist.Contracts.Onboarding;
using ZALDEREL.Checklist.Contracts.OwnerPin;
using ZALDEREL.Checklist.Contracts.Support;
using ZALDEREL.Checklist.Contracts.Sync;
using ZALDEREL.Checklist.Contracts.System;
using ZALDEREL.Checklist.Contracts.Platform;
using ZALDEREL.Checklist.Contracts.Telemetry;
using ZALDEREL.Checklist.Domain.Enums;
using ZALDEREL.Checklist.Infrastructure.Networking;
using ZALDEREL.Checklist.Infrastructure.Persistence;
using ZALDEREL.Checklist.Infrastructure.Persistence.Sync;

namespace ZALDEREL.Checklist.Tests;

/// <summary>
/// The online jobs with the gateways and services joined as ClientServiceRegistration joins them,
/// and a FakeBackend standing for the server.
/// </summary>
public sealed class OnlineServicesTests
{
    /// <summary>
    /// Created once when the class loads and shared by all canned responses, so the organization,
    /// store and device ids agree across every route the client calls.
    /// </summary>
    private static readonly Guid Organization = Guid.NewGuid();
    private static readonly Guid Store = Guid.NewGuid();
    private static readonly Guid DeviceId = Guid.NewGuid();
    /// <summary>
    /// Three days ahead, so tokens, codes and sessions issued with it stay unexpired while a test
    /// runs.
    /// </summary>
    private static readonly DateTimeOffset Expires = DateTimeOffset.UtcNow.AddDays(3);

    [Fact]
    public async Task LoginRestoreAndLogout()
    {
        using var online = await Online.StartAsync();
        // The first login is answered 401, and the service reports InvalidCredentials as a status
        // instead of throwing.
        online.Backend.Json("POST", ApiRoutes.Login, null, HttpStatusCode.Unauthorized);
        Assert.Equal(ClientAuthenticationStatus.InvalidCredentials, (await online.Auth.LoginAsync("owner", "wrong")).Status);

        // Re-registers login with a token reply and adds the refresh, logout and current-session
        // routes, so the second attempt succeeds.
        online.OwnerServer();
        var login = await online.Auth.LoginAsync("owner", "right-password");
        Assert.True(login.IsAuthenticated);
        // The current-session reply lists only Store, and the session ends up with it selected.
        Assert.Equal(Store, online.Local.Sessions.Session!.SelectedStoreLocationId);
        // The body is matched case-insensitively, so the test holds whatever casing the serializer
        // gives the property name.
        Assert.Contains("\"login\":\"owner\"", online.Backend.BodiesOf("POST " + ApiRoutes.Login).Last(), StringComparison.OrdinalIgnoreCase);

        // A second authentication service shares the same SessionStore and runtime sessions, so
        // the restore works from the persisted tokens rather than from state held inside Auth.
        var restored = await online.NewAuth().RestoreSessionAsync();
        Assert.Equal(ClientAuthenticationStatus.Authenticated, restored.Status);

        // Logout clears both the runtime session and the persisted store, and the logout call
        // still carries the old access token.
        await online.Auth.LogoutAsync();
        Assert.Null(online.Local.Sessions.Session);
        Assert.Null(online.SessionStore.Stored);
        Assert.Contains(online.Backend.Requests, r => r.Route == "POST " + ApiRoutes.Logout && r.Token == "access");
    }

    [Fact]
    public async Task OwnerAccountFlowsReachTheirResults()
    {
        using var online = await Online.StartAsync();
        online.OwnerServer();
        // Registration is answered with the same token pair that Token builds for login.
        online.Backend.Json("POST", ApiRoutes.OwnerRegistration, Token());
        var registered = await online.Auth.RegisterOwnerAsync(new ClientOwnerRegistrationInput(
            "Музыка", "owner", "owner@example.test", "long-password-1", "long-password-1", "zalderel-checklist"));
        Assert.True(registered.Succeeded);

        var security = new ClientOwnerAccountSecurityService(new HttpClientOwnerAccountSecurityGateway(online.Backend.Client, online.Backend.Options, online.Tokens), online.Local.Sessions);
        // All four security routes are scripted up front through the chained Json calls, and each
        // following call is answered by its own route.
        online.Backend.Json("POST", ApiRoutes.RequestEmailVerification, new EmailVerificationRequestResponse("sent", "Код отправлен", Expires))
            .Json("POST", ApiRoutes.ConfirmEmailVerification, new ConfirmEmailVerificationResponse("verified", "Готово", DateTimeOffset.UtcNow))
            .Json("POST", ApiRoutes.RequestPasswordRecovery, new PasswordRecoveryRequestResponse("Инструкции отправлены"))
            .Json("POST", ApiRoutes.ResetPassword, new PasswordResetResponse("updated", "Пароль изменён"));
        Assert.Equal(ClientEmailVerificationRequestStatus.Sent, (await security.RequestEmailVerificationAsync()).Status);
        Assert.Equal(ClientEmailVerificationStatus.Verified, (await security.ConfirmEmailVerificationAsync("123456")).Status);
        Assert.Equal(ClientPasswordRecoveryRequestStatus.Accepted, (await security.RequestPasswordRecoveryAsync("owner@example.test")).Status);
        Assert.Equal(ClientPasswordResetStatus.PasswordUpdated, (await security.ResetPasswordAsync("owner@example.test", "123456", "new-password-12", "new-password-12")).Status);

        // The setup service takes no token provider, unlike the gateways below.
        var setup = new HttpInitialOwnerSetupService(online.Backend.Client, online.Backend.Options);
        online.Backend.Json("GET", ApiRoutes.InitialOwnerSetup, new InitialOwnerSetupStatusResponse(true, true))
            .Json("POST", ApiRoutes.InitialOwnerSetup, null, HttpStatusCode.NoContent);
        Assert.True((await setup.GetAvailabilityAsync()) is { Status: InitialOwnerSetupAvailabilityStatus.Available, IsRequired: true });
        Assert.Equal(InitialOwnerSetupCreationStatus.Created, (await setup.CreateAsync("code", "Музыка", "Анапа", "owner", "long-password-1")).Status);

        var onboarding = new HttpCommercialOnboardingGateway(online.Backend.Client, online.Backend.Options, online.Tokens);
        online.Backend.Json("GET", ApiRoutes.OnboardingState, new CommercialOnboardingStateResponse("mirinor", "owner@example.test", true, false, null, false, null, null, false, null, 1, false))
            .Json("POST", ApiRoutes.OnboardingOrganization, new CommercialOnboardingErrorResponse("invalid_name", "Название занято"), HttpStatusCode.BadRequest);
        Assert.True((await onboarding.GetStateAsync()) is { Status: CommercialOnboardingGatewayStatus.Success, State.EmailVerified: true });
        Assert.Equal((CommercialOnboardingGatewayStatus.InvalidName, "Название занято"),
            await onboarding.CreateOrganizationAsync("X") is var refused ? (refused.Status, refused.Message) : default);
    }

    [Fact]
    public async Task DeviceActivatesLoadsItsStoreAndPushesLocalChanges()
    {
        using var online = await Online.StartAsync();
        // Scripts activation, the device session, the current device and a snapshot holding one
        // task.
        online.DeviceServer();
        var activated = await online.Device.ActivateAsync("ABCD-1234");
        Assert.Equal(StoreDeviceStatus.Authenticated, activated.Status);
        // Activation replaces any owner principal with the store device's.
        Assert.Equal(RuntimePrincipalType.StoreDevice, online.Local.Sessions.Session!.PrincipalType);

        // Bootstrap writes the snapshot into the local database, and the reads below see its one
        // task, its one rule and its settings.
        Assert.True((await online.Bootstrap.BootstrapAsync(Store)).Succeeded);
        var today = await online.Local.Today.GetForDateAsync(online.Local.Date);
        var task = Assert.Single(today.Tasks);
        Assert.Equal("Открыть смену", task.Name);
        Assert.Equal("Правило", Assert.Single(await online.Local.DailyRules.GetActiveRulesAsync()).Title);
        Assert.False((await online.Local.StoreSettings.GetAsync()).TrayEnabled);

        // Every push from here on is answered Applied.
        online.SyncAnswers(StoreSyncItemResultStatus.Applied);
        await online.Local.Today.SetCheckboxCompletionAsync(task.Id, online.Local.Date, true);
        // A local tick adds one pending outbox operation for DeviceId and Store.
        Assert.Equal(1, (await online.Summary()).Pending);
        // The push sends the queued operation, and the reply empties the outbox and leaves the
        // coordinator Online.
        var pushed = await online.Connectivity.PushPendingAsync();
        Assert.Equal((1, 1), (pushed.Submitted, pushed.Applied));
        Assert.Equal(0, (await online.Summary()).Pending);
        Assert.Equal(StoreConnectivityStatus.Online, online.Connectivity.Current.Status);

        // A Rejected answer takes the operation out of Pending and counts it as a permanent
        // failure. The coordinator then shows SyncProblem.
        online.SyncAnswers(StoreSyncItemResultStatus.Rejected);
        await online.Local.Today.SetCheckboxCompletionAsync(task.Id, online.Local.Date, false);
        await online.Connectivity.PushPendingAsync();
        Assert.Equal((0, 1), await online.Summary() is var kept ? (kept.Pending, kept.PermanentFailures) : default);
        Assert.Equal(StoreConnectivityStatus.SyncProblem, online.Connectivity.Current.Status);

        // A 401 asks for fresh access; it is no entitlement block.
        var invalidated = false;
        // Subscribed before the push, so the event raised during PushPendingAsync is caught.
        online.Connectivity.BindingInvalidated += (_, _) => invalidated = true;
        // This registration takes over from the SyncAnswers handler for the push route.
        online.Backend.Json("POST", ApiRoutes.StoreSyncPush(Store), null, HttpStatusCode.Unauthorized);
        await online.Local.Today.SetCheckboxCompletionAsync(task.Id, online.Local.Date, true);
        await online.Connectivity.PushPendingAsync();
        // The status stays SyncProblem, but the 401 also sets AccessRefreshRequired and raises
        // BindingInvalidated.
        Assert.Equal((StoreConnectivityStatus.SyncProblem, true, true), (online.Connectivity.Current.Status, online.Connectivity.Current.AccessRefreshRequired, invalidated));
    }

    [Fact]
    public async Task BootstrapAgainKeepsNoProtectedChangeAndTakesTheServersNextChange()
    {
        using var online = await Online.StartAsync();
        // Runs as a signed-in owner rather than an activated device.
        await online.SignInOwnerAsync();
        var task = Online.TaskDto("Открыть смену");
        // A number task with a 10 to 50 range, so the later change to decimal bounds can be
        // checked.
        var metric = Online.TaskDto("Посетители") with { ExecutionType = (int)TaskExecutionType.Number, NumberMinimum = 10, NumberMaximum = 50 };
        online.BootstrapServes(task, metric);
        // Two bootstraps of the same snapshot both succeed; the second re-applies rows the first
        // already wrote.
        Assert.Equal(StoreBootstrapStatus.Success, (await online.Bootstrap.BootstrapAsync(Store)).Status);
        Assert.Equal(StoreBootstrapStatus.Success, (await online.Bootstrap.BootstrapAsync(Store)).Status);

        // The server takes the owner's edit as revision 2 and serves it from then on.
        online.SyncAnswers(StoreSyncItemResultStatus.Applied, item =>
        {
            // The pushed payload is parsed as JSON and its Revision is set to 2. It is then served
            // as the task, so the next snapshot carries the owner's edit.
            var edited = JsonNode.Parse(item.Payload)!;
            edited["Revision"] = 2;
            // Assigning to the captured task means the later `task with` copies start from the
            // edited version.
            online.BootstrapServes(task = edited.Deserialize<TaskDefinitionBootstrapDto>()!, metric);
        });
        // The dispatcher hands administrative edits to the sync gateway. It shares the harness's
        // connectivity coordinator and bootstrap service, so the SyncAnswers callback above sees
        // the edit.
        var dispatcher = new AdministrativeSyncDispatcher(online.Local.Sessions, new HttpStoreSyncGateway(online.Backend.Client, online.Backend.Options, online.Tokens),
            new SqliteServerRevisionProvider(online.Local.Database, online.Local.Time), online.Connectivity, online.Bootstrap);
        await new TaskManagementService(online.Local.Tasks, online.Local.Pin, online.Local.Sessions, null, online.Local.Sessions, dispatcher)
            .UpdateAsync(task.Id, new TaskDefinitionDraft("Открыть смену к 9:00", "", true, TaskDayBlock.Morning, TaskExecutionType.Checkbox, TaskScheduleType.Daily, null, null, null, null));
        // After the edit the local copy and the served snapshot both carry revision 2.
        Assert.Equal(StoreBootstrapStatus.Success, (await online.Bootstrap.BootstrapAsync(Store)).Status);

        // The server moves on: the task goes to revision 3 with a new name, and the metric goes to
        // revision 2 with fractional bounds.
        online.BootstrapServes(task with { Name = "Открыть смену к 8:30", Revision = 3 }, metric with { NumberMinimum = 1.5m, NumberMaximum = 2.25m, Revision = 2 });
        Assert.Equal(StoreBootstrapStatus.Success, (await online.Bootstrap.BootstrapAsync(Store)).Status);
        Assert.Equal("Открыть смену к 8:30", (await online.Local.Tasks.GetByIdAsync(task.Id))!.Name);
        // Checks that the fractional maximum survives the round trip into the local row.
        Assert.Equal(2.25m, (await online.Local.Tasks.GetByIdAsync(metric.Id))!.NumberMaximum);
    }

    [Fact]
    public async Task OwnerInEmployeeModeTicksAgainAfterALostReplyAndAnUntick()
    {
        using var online = await Online.StartAsync();
        await online.SignInOwnerAsync();
        var dto = Online.TaskDto("Открыть смену");
        online.BootstrapServes(dto);
        Assert.True((await online.Bootstrap.BootstrapAsync(Store)).Succeeded);
        // Enter returns true and puts the owner into employee mode for Store.
        Assert.True(online.Local.DelegatedMode.Enter(Store));

        // The server applies each operation once; its answer to the first one is lost.
        var applied = new HashSet<Guid>();
        bool? completed = null;
        // Trace: the first tick is operation 1, recorded with completed true, and the count of 1
        // returns 503. The untick is operation 2, fresh, completed false, answered 200 Applied.
        // The second tick is operation 3, fresh, completed true, answered Applied. A retry of
        // operation 1 would instead get 200 AlreadyApplied.
        online.Backend.On("POST", ApiRoutes.StoreSyncPush(Store), request =>
        {
            // Each push is expected to carry exactly one item, and Assert.Single fails the handler
            // otherwise.
            var item = Assert.Single(JsonSerializer.Deserialize<StoreSyncPushRequest>(request.Content!.ReadAsStringAsync().Result, JsonSerializerOptions.Web)!.Items);
            var fresh = applied.Add(item.OperationId);
            if (fresh) completed = JsonSerializer.Deserialize<TaskCompletionMutationDto>(item.Payload)!.Completed;
            return applied.Count == 1 ? new HttpResponseMessage(HttpStatusCode.ServiceUnavailable) : new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = JsonContent.Create(new StoreSyncPushResponse([new StoreSyncPushItemResultDto(item.OperationId, fresh ? StoreSyncItemResultStatus.Applied : StoreSyncItemResultStatus.AlreadyApplied, 2)]))
            };
        });
        // Built with its own sync gateway, but it shares the bootstrap service, revision provider
        // and execution store with the harness.
        var operations = new OwnerDelegatedEmployeeOperations(online.Local.Sessions, online.Local.DelegatedMode, new HttpStoreSyncGateway(online.Backend.Client, online.Backend.Options, online.Tokens),
            online.Bootstrap, new SqliteServerRevisionProvider(online.Local.Database, online.Local.Time), online.Local.Executions);
        var task = (await online.Local.Tasks.GetByIdAsync(dto.Id))!;
        var now = online.Local.Time.GetLocalNow();
        // The lost reply reaches the caller as a validation error, even though the server has
        // already applied the operation.
        await Assert.ThrowsAsync<ChecklistValidationException>(() => operations.SetTaskCompletionAsync(task, online.Local.Date, true, now));
        await operations.SetTaskCompletionAsync(task, online.Local.Date, false, now);
        await operations.SetTaskCompletionAsync(task, online.Local.Date, true, now);
        // True because the last fresh operation was the re-tick.
        Assert.True(completed);
    }

    [Fact]
    public async Task OwnerCreatesListsAndRevokesDevices()
    {
        using var online = await Online.StartAsync();
        await online.SignInOwnerAsync();

        // Unlike the other gateways, the provisioning gateway also takes the local time provider.
        var devices = new OwnerStoreDeviceProvisioningService(online.Local.Sessions, new HttpStoreDeviceProvisioningGateway(online.Backend.Client, online.Backend.Options, online.Tokens, online.Local.Time));
        online.Backend.Json("POST", ApiRoutes.CreateDeviceActivationCode(Store), new StoreDeviceActivationCodeResponse("ABCD-1234", Expires))
            .Json("GET", ApiRoutes.StoreDevices(Store), new OwnerStoreDeviceListResponse([new OwnerStoreDeviceResponse(DeviceId, true, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow)]))
            .Json("POST", ApiRoutes.RevokeStoreDevice(DeviceId), null, HttpStatusCode.NoContent);
        // The activation code value comes straight from the scripted response.
        Assert.Equal("ABCD-1234", (await devices.CreateForCurrentStoreAsync()).ActivationCode!.Value);
        Assert.Equal(DeviceId, Assert.Single((await devices.ListForCurrentStoreAsync()).Devices!).StoreDeviceId);
        Assert.Equal(StoreDeviceManagementStatus.Success, (await devices.RevokeForCurrentStoreAsync(DeviceId)).Status);
    }

    [Fact]
    public async Task OwnerCreatesSelectsArchivesAndRestoresAStore()
    {
        using var online = await Online.StartAsync();
        await online.SignInOwnerAsync();

        var stores = new OwnerStoreLocationManagementService(online.Local.Sessions, new HttpStoreLocationManagementGateway(online.Backend.Client, online.Backend.Options, online.Tokens));
        // A 409 whose body code is license_limit_reached maps to LicenseLimitReached.
        online.Backend.Json("POST", ApiRoutes.StoreLocations, new { code = "license_limit_reached" }, HttpStatusCode.Conflict);
        Assert.Equal(StoreLocationCreationStatus.LicenseLimitReached, (await stores.CreateAsync("Анапа-2")).Status);
        var created = Guid.NewGuid();
        // Re-registering the create route replaces the 409 with a 201 that returns the new store's
        // id.
        online.Backend.Json("POST", ApiRoutes.StoreLocations, new { id = created, name = "Анапа-2" }, HttpStatusCode.Created)
            .Json("POST", ApiRoutes.ArchiveStoreLocation(Store), null, HttpStatusCode.NoContent)
            .Json("POST", ApiRoutes.RestoreStoreLocation(Store), null, HttpStatusCode.NoContent);
        Assert.Equal(created, (await stores.CreateAsync("Анапа-2")).StoreLocation!.Id);

        // The server lists the new store; the session read at sign-in does not.
        online.OwnerServer(new StoreLocationAccessResponse(created, "Анапа-2"));
        Assert.True((await online.Auth.SelectStoreLocationAsync(created)).IsAuthenticated);
        Assert.Equal(created, online.Local.Sessions.Session!.SelectedStoreLocationId);

        // Archive and restore target the original Store, and each is answered 204.
        Assert.Equal(StoreLocationArchiveStatus.Success, await stores.ArchiveAsync(Store));
        Assert.Equal(StoreLocationArchiveStatus.Success, await stores.RestoreAsync(Store));
    }

    [Fact]
    public async Task OwnerReadsTheBillingSummary()
    {
        using var online = await Online.StartAsync();
        await online.SignInOwnerAsync();

        // Billing routes are plain string paths here rather than ApiRoutes members.
        online.Backend.Json("GET", "/api/billing/history", new BillingCustomerSummary("Active", Expires, 2, false, null, null, null, false, false, [], 1));
        // The licensed store count is read from the positional summary built above.
        Assert.Equal(2, (await new HttpCustomerBillingGateway(online.Backend.Client, online.Backend.Options, online.Tokens).SummaryAsync()).LicensedStoreLocationCount);
    }

    [Fact]
    public async Task BillingPlansFailWithTheBillingMessage()
    {
        using var online = await Online.StartAsync();
        var billing = new HttpCustomerBillingGateway(online.Backend.Client, online.Backend.Options, online.Tokens);
        // Before any sign-in the gateway throws CustomerBillingException with its own
        // session-ended message.
        Assert.Equal("Сессия владельца завершена. Войдите снова.", (await Assert.ThrowsAsync<CustomerBillingException>(() => billing.PlansAsync())).Message);

        await online.SignInOwnerAsync();
        // After sign-in a 500 whose body has a message field surfaces that message in the
        // exception.
        online.Backend.Json("GET", "/api/billing/plans", new { message = "Тарифы временно недоступны" }, HttpStatusCode.InternalServerError);
        Assert.Equal("Тарифы временно недоступны", (await Assert.ThrowsAsync<CustomerBillingException>(() => billing.PlansAsync())).Message);
    }

    [Fact]
    public async Task SupportOpensATelegramSession()
    {
        using var online = await Online.StartAsync();
        await online.SignInOwnerAsync();

        var support = new HttpClientSupportGateway(online.Backend.Client, online.Backend.Options, online.Tokens);
        // Availability and session creation are both scripted, and the deep link is taken from the
        // session reply.
        online.Backend.Json("GET", ApiRoutes.SupportAvailability, new SupportAvailabilityResponse(true, "https://t.me/support_bot", true))
            .Json("POST", ApiRoutes.SupportSession, new SupportSessionResponse("https://t.me/support_bot?start=abc", "https://t.me/support_bot", Expires));
        Assert.Equal(ClientSupportStatus.Available, (await support.GetAvailabilityAsync()).Status);
        Assert.EndsWith("start=abc", (await support.CreateSessionAsync(new CreateSupportSessionRequest("zalderel-checklist", "1.0", false))).DeepLink);
    }

    [Fact]
    public async Task StoreDeviceStoresTheOrganizationPinVerifier()
    {
        using var online = await Online.StartAsync();
        online.DeviceServer();
        await online.Device.ActivateAsync("ABCD-1234");

        // The verifier store keeps in memory whatever the PIN service saves, so the test can read
        // it back.
        var verifiers = new MemoryVerifierStore();
        var pin = new OwnerPinService(new SqliteSecuritySettingsRepository(online.Local.Database, online.Local.Sessions), online.Local.Time, online.Local.Sessions,
            new HttpOrganizationOwnerPinGateway(online.Backend.Client, online.Backend.Options, online.Tokens), verifiers);
        // The verifier reply is for Organization, the organization the device activation bound to.
        online.Backend.Json("GET", ApiRoutes.DeviceOwnerPinVerifier, new OrganizationOwnerPinVerifierResponse(
            Organization, true, 1, DateTimeOffset.UtcNow, Convert.ToBase64String(new byte[32]), Convert.ToBase64String(new byte[16]), 600_000));
        Assert.True(await pin.RefreshOrganizationVerifierAsync());
        // The saved verifier records the device id from the activation reply.
        Assert.Equal(DeviceId, verifiers.Stored!.StoreDeviceId);
        // Once a verifier is stored, the PIN counts as configured on this device.
        Assert.True((await pin.GetStateAsync()).IsConfigured);
    }

    [Fact]
    public async Task StoreDeviceIsRefusedAPreviousDayTickWhenTheStoreForbidsIt()
    {
        using var online = await Online.StartAsync();
        online.DeviceServer();
        await online.Device.ActivateAsync("ABCD-1234");
        await online.Bootstrap.BootstrapAsync(Store);
        // The snapshot from DeviceServer gives exactly one task for today.
        var task = Assert.Single((await online.Local.Today.GetForDateAsync(online.Local.Date)).Tasks);

        // The same tick dated one day back is refused with a validation error under the settings
        // this snapshot serves.
        await Assert.ThrowsAsync<ChecklistValidationException>(
            () => online.Local.Today.SetCheckboxCompletionAsync(task.Id, online.Local.Date.AddDays(-1), true));
    }

    [Fact]
    public async Task DeviceHeartbeatGoesWithTheDeviceTokenAndWaitsForTheNextInterval()
    {
        using var online = await Online.StartAsync();
        online.DeviceServer();
        await online.Device.ActivateAsync("ABCD-1234");
        // The heartbeat route is answered 204.
        online.Backend.Json("POST", Heartbeat, null, HttpStatusCode.NoContent);
        var (heartbeat, snapshots) = online.Heartbeat();
        // The interval checks below are measured from this clock value.
        var start = online.Local.Clock.Now;

        // The first report is due at once, and the 204 makes it Sent.
        Assert.Equal(TelemetryAttempt.Sent, await heartbeat.TryReportAsync(CancellationToken.None));
        var sent = Assert.Single(online.Backend.Requests, r => r.Route == "POST " + Heartbeat);
        // A device session sends the device token from DeviceServer, not an owner token.
        Assert.Equal("device", sent.Token);
        var request = JsonSerializer.Deserialize<InstallationHeartbeatRequest>(sent.Body!, JsonSerializerOptions.Web)!;
        // The product id comes from ProductIdentifiers, and the version is the one passed to the
        // coordinator in Heartbeat.
        Assert.Equal((ProductIdentifiers.Zalderel, "1.2.0"), (request.ProductId, request.AppVersion));
        // The snapshot was stamped with the clock at start, and the coordinator marked it
        // delivered through that time.
        Assert.Equal(start, snapshots.DeliveredThrough);

        // At 14 minutes the 15-minute success interval has not passed, so the report is NotDue; at
        // 15 it is sent again.
        online.Local.Clock.Now = start.AddMinutes(14);
        Assert.Equal(TelemetryAttempt.NotDue, await heartbeat.TryReportAsync(CancellationToken.None));
        online.Local.Clock.Now = start.AddMinutes(15);
        Assert.Equal(TelemetryAttempt.Sent, await heartbeat.TryReportAsync(CancellationToken.None));
    }

    [Fact]
    public async Task HeartbeatWaitsForASessionAndARefusedOneForTheRetryInterval()
    {
        using var online = await Online.StartAsync();
        // Every heartbeat is answered 503.
        online.Backend.Json("POST", Heartbeat, null, HttpStatusCode.ServiceUnavailable);
        var (heartbeat, snapshots) = online.Heartbeat();
        var start = online.Local.Clock.Now;
        // Without a session the attempt is NoSession; the Single assertion below shows it sent no
        // request.
        Assert.Equal(TelemetryAttempt.NoSession, await heartbeat.TryReportAsync(CancellationToken.None));

        await online.SignInOwnerAsync();
        // Signed in, the request goes out with the owner's access token, and the 503 makes it
        // Deferred.
        Assert.Equal(TelemetryAttempt.Deferred, await heartbeat.TryReportAsync(CancellationToken.None));
        Assert.Equal("access", Assert.Single(online.Backend.Requests, r => r.Route == "POST " + Heartbeat).Token);
        // A failed attempt waits for the 5-minute retry interval: NotDue at 4 minutes, tried again
        // and Deferred at 5.
        online.Local.Clock.Now = start.AddMinutes(4);
        Assert.Equal(TelemetryAttempt.NotDue, await heartbeat.TryReportAsync(CancellationToken.None));
        online.Local.Clock.Now = start.AddMinutes(5);
        Assert.Equal(TelemetryAttempt.Deferred, await heartbeat.TryReportAsync(CancellationToken.None));
        // No heartbeat succeeded, so no snapshot was marked delivered.
        Assert.Null(snapshots.DeliveredThrough);
    }

    [Fact]
    public async Task BootstrapGatewayReportsRateLimitWithItsRetryAfter()
    {
        using var online = await Online.StartAsync();
        await online.SignInOwnerAsync();
        // Answers 429 with a Retry-After of seven seconds.
        online.Backend.On("GET", ApiRoutes.StoreBootstrap(Store), _ =>
            new HttpResponseMessage(HttpStatusCode.TooManyRequests) { Headers = { RetryAfter = new(TimeSpan.FromSeconds(7)) } });

        // This gateway is built from the client and token provider only, without the backend
        // options.
        var result = await new HttpStoreBootstrapGateway(online.Backend.Client, online.Tokens).FetchAsync(Store);

        // The result carries the mapped status, the Retry-After delay and the raw code 429.
        Assert.Equal((StoreBootstrapGatewayStatus.RateLimited, TimeSpan.FromSeconds(7), 429), (result.Status, result.RetryAfter, result.HttpStatusCode));
    }

    /// <summary>
    /// Route shared by both heartbeat tests, both to script the reply and to find the recorded
    /// request.
    /// </summary>
    private const string Heartbeat = "/api/installations/heartbeat";

    /// <summary>
    /// Access token "access" and refresh token "refresh", both valid until Expires; the tests match
    /// "access" against the token recorded on requests.
    /// </summary>
    private static AuthenticationTokenResponse Token() => new("Bearer", "access", Expires, "refresh", Expires);

    /// <summary>
    /// Owns one local client and one fake backend for a single test, and exposes every wired
    /// service so a test can script the server and call the client.
    /// </summary>
    private sealed class Online : IDisposable
    {
        /// <summary>
        /// The order matters: Tokens reads both Auth and Device, so both are built first. Bootstrap
        /// and Outbox must exist before Connectivity takes them.
        /// </summary>
        private Online(LocalClient local)
        {
            Local = local;
            // Backend, SessionStore and Bindings are property initializers, which run before this
            // body, so they are already usable here.
            Availability = new HttpBackendAvailabilityService(Backend.Client, Backend.Options);
            Auth = NewAuth();
            // Device authentication shares Bindings with the heartbeat coordinator and
            // Local.Sessions with owner authentication.
            Device = new StoreDeviceAuthenticationService(Availability, new HttpStoreDeviceGateway(Backend.Client, Backend.Options), Bindings,
                new SqliteLocalStoreDeviceIdentityProvider(local.Database), local.Sessions, local.Time, new RevokedStoreDeviceWorkspace(local.Database));
            Tokens = new RuntimeAccessTokenProvider(local.Sessions, Auth, Device);
            Bootstrap = new StoreBootstrapService(new HttpStoreBootstrapGateway(Backend.Client, Tokens), new SqliteStoreBootstrapApplier(local.Database, local.Time),
                timeProvider: local.Time, sessionContext: local.Sessions);
            // One outbox instance serves both the connectivity coordinator's sync service and
            // Summary.
            Outbox = new SqliteStoreSyncOutboxRepository(local.Database);
            Connectivity = new StoreDeviceConnectivityCoordinator(
                new StoreDeviceSyncService(local.Sessions, Outbox, new HttpStoreSyncGateway(Backend.Client, Backend.Options, Tokens), local.Time),
                local.Sessions, Outbox, Availability, Bootstrap, new SqliteLocalStoreDeviceIdentityProvider(local.Database), local.Time);
            // Every harness starts with the system-info route answered as ready.
            Backend.Json("GET", ApiRoutes.SystemInfo, new SystemInfoResponse("ready", 1, "1.0", DateTimeOffset.UtcNow));
        }

        public LocalClient Local { get; }
        public FakeBackend Backend { get; } = new();
        /// <summary>
        /// Holds persisted owner tokens in memory; NewAuth services share it, which makes the
        /// restore test possible.
        /// </summary>
        public MemorySessionStore SessionStore { get; } = new();
        public MemoryBindingStore Bindings { get; } = new();
        public HttpBackendAvailabilityService Availability { get; }
        public ClientAuthenticationService Auth { get; }
        public StoreDeviceAuthenticationService Device { get; }
        public RuntimeAccessTokenProvider Tokens { get; }
        public StoreBootstrapService Bootstrap { get; }
        public SqliteStoreSyncOutboxRepository Outbox { get; }
        public StoreDeviceConnectivityCoordinator Connectivity { get; }

        /// <summary>
        /// Starts the local client in online mode before wiring the services over it.
        /// </summary>
        public static async Task<Online> StartAsync() => new(await LocalClient.StartAsync(online: true));

        /// <summary>
        /// Each call gives a separate service over the same SessionStore and runtime sessions.
        /// </summary>
        public ClientAuthenticationService NewAuth() =>
            new(Availability, new HttpClientAuthenticationGateway(Backend.Client, Backend.Options), SessionStore, Local.Sessions, Local.Time);

        /// <summary>
        /// The heartbeat as ClientServiceRegistration builds it, with the technical snapshot the App
        /// would build standing in a test source.
        /// </summary>
        public (InstallationTelemetryCoordinator Coordinator, SnapshotSource Snapshots) Heartbeat()
        {
            var snapshots = new SnapshotSource(Local.Time);
            // The heartbeat tests step the clock by 14 and 15 minutes, then by 4 and 5 minutes,
            // against these 15-minute success and 5-minute retry intervals.
            return (new InstallationTelemetryCoordinator(new FileInstallationIdentityStore(Local.Folder),
                new HttpInstallationTelemetryTransport(Backend.Client), Local.Sessions, Bindings, Device, Auth, "1.2.0",
                new InstallationTelemetryOptions { SuccessInterval = TimeSpan.FromMinutes(15), RetryInterval = TimeSpan.FromMinutes(5), RequestTimeout = TimeSpan.FromSeconds(5) },
                Local.Time, snapshots), snapshots);
        }

        /// <summary>
        /// Counts only operations for DeviceId and Store, the identity DeviceServer scripts.
        /// </summary>
        public Task<StoreSyncOutboxSummary> Summary() => Outbox.GetSummaryAsync(DeviceId, Store);

        /// <summary>
        /// Scripts the owner routes and logs in, ignoring the result; the tests that call it check
        /// success later.
        /// </summary>
        public async Task SignInOwnerAsync()
        {
            OwnerServer();
            await Auth.LoginAsync("owner", "right-password");
        }

        /// <summary>
        /// A new user id and session id are made on each call; createdStores are appended after
        /// Store in the listed access.
        /// </summary>
        public void OwnerServer(params StoreLocationAccessResponse[] createdStores) => Backend.Json("POST", ApiRoutes.Login, Token())
            .Json("POST", ApiRoutes.Refresh, Token())
            .Json("POST", ApiRoutes.Logout, null, HttpStatusCode.NoContent)
            .Json("GET", ApiRoutes.CurrentSession, new CurrentSessionResponse(Guid.NewGuid(), Guid.NewGuid(), "Владелец", Organization, "Музыка",
                "Owner", "None", [new StoreLocationAccessResponse(Store, "Анапа"), .. createdStores], "owner@example.test", DateTimeOffset.UtcNow, null, "zalderel-checklist"));

        /// <summary>
        /// Scripts the device routes with the shared DeviceId and Store, plus a snapshot of one
        /// task.
        /// </summary>
        public void DeviceServer()
        {
            Backend.Json("POST", ApiRoutes.ActivateDevice, new StoreDeviceActivationResponse(DeviceId, Store, "secret"))
                .Json("POST", ApiRoutes.DeviceSession, new StoreDeviceSessionResponse("Bearer", "device", Expires))
                .Json("GET", ApiRoutes.CurrentDevice, new CurrentStoreDeviceResponse(DeviceId, Organization, "Музыка", Store, "Анапа", true));
            BootstrapServes(TaskDto("Открыть смену"));
        }

        /// <summary>
        /// One day back, so created and updated stamps in the snapshots precede the current time.
        /// </summary>
        public static readonly DateTime At = DateTime.UtcNow.AddDays(-1);
        /// <summary>
        /// One rule per harness, served unchanged in every snapshot.
        /// </summary>
        private readonly DailyRuleBootstrapDto _rule = new(Guid.NewGuid(), 10, "Правило", "Текст", true, false, null, 1, At, At);

        /// <summary>
        /// Each call makes a task with a new id; the tests change fields with `with`.
        /// </summary>
        public static TaskDefinitionBootstrapDto TaskDto(string name) => new(Guid.NewGuid(), null, name, "", true, 10, 1, 1, 1, null, null, null, null, false, null, 1, At, At);

        /// <summary>
        /// The store's snapshot: these tasks, one rule and the settings.
        /// </summary>
        public void BootstrapServes(params TaskDefinitionBootstrapDto[] tasks) => Backend.Json("GET", ApiRoutes.StoreBootstrap(Store), new StoreBootstrapResponse(Organization, "Музыка", 1,
            new StoreLocationBootstrapDto(Store, "Анапа", true, 10, 1, At, At), DateOnly.FromDateTime(At), DateTimeOffset.UtcNow, [], [], tasks, [_rule],
            new StoreSettingsBootstrapDto(Store, true, false, true, true, true, true, 1, At, At), [], [], []));

        /// <summary>
        /// Every pushed operation gets the same answer, after the server has seen it.
        /// </summary>
        public void SyncAnswers(StoreSyncItemResultStatus status, Action<StoreSyncPushItemDto>? received = null) => Backend.On("POST", ApiRoutes.StoreSyncPush(Store), request =>
        {
            // Blocks on reading the body because the handler is synchronous.
            var pushed = JsonSerializer.Deserialize<StoreSyncPushRequest>(request.Content!.ReadAsStringAsync().Result, JsonSerializerOptions.Web)!;
            // The callback runs for each item before the answer is built, so it can change what
            // the next snapshot serves.
            foreach (var item in pushed.Items) received?.Invoke(item);
            // Each item is answered with the given status and server revision 2.
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = JsonContent.Create(new StoreSyncPushResponse(pushed.Items.Select(item => new StoreSyncPushItemResultDto(item.OperationId, status, 2)).ToList()))
            };
        });

        public void Dispose() => Local.Dispose();
    }

    /// <summary>
    /// Stands in for the technical snapshot and records the time the coordinator reports as
    /// delivered.
    /// </summary>
    private sealed class SnapshotSource(TimeProvider clock) : IClientTechnicalSnapshotSource
    {
        public DateTimeOffset? DeliveredThrough { get; private set; }

        /// <summary>
        /// Stamps each snapshot with the injected clock's UTC time, which is how DeliveredThrough
        /// can equal the test's start time.
        /// </summary>
        public Task<ClientTechnicalSnapshot> BuildAsync(CancellationToken cancellationToken) =>
            Task.FromResult(new ClientTechnicalSnapshot(
                clock.GetUtcNow(), "1.2.0", "7", "Running", "Bound", null, null, null, 0, null, "Online", "1", "Compatible",
                new TechnicalUpdateHealth("Idle", null, "1.2.0", null!, "None"), new TechnicalErrorSummary(0, 0, null!, null)));

        /// <summary>
        /// Contact success is not tracked here.
        /// </summary>
        public void MarkApiContactSucceeded(DateTimeOffset atUtc) { }

        /// <summary>
        /// Only successful sends set this, so it stays null when every heartbeat fails.
        /// </summary>
        public void MarkSnapshotDelivered(DateTimeOffset throughUtc) => DeliveredThrough = throughUtc;
    }
}
