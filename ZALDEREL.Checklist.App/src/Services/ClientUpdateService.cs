/*
 * Runs a single background update check shortly after startup and shows the result to the user.
 * ClientUpdateTelemetryState keeps the latest update health under a lock for readers of
 * IUpdateTelemetryState. ClientUpdateService.Start loads the packaged policy and, if checks are
 * allowed, starts CheckAfterStartup without awaiting it. That method builds the update
 * coordinator, records progress and result in the telemetry, and opens an UpdateNotificationWindow
 * on the UI thread when an update is available. The window only raises Install and Later events,
 * which the service handles through the coordinator. Dispose cancels the shared lifetime token and
 * closes any open window.
 */
using System.Diagnostics; using System.Security.Cryptography.X509Certificates; using System.Windows; using System.Windows.Controls; using Microsoft.Extensions.DependencyInjection; using ZALDEREL.Checklist.Application.Abstractions; using ZALDEREL.Checklist.Application.Diagnostics; using ZALDEREL.Checklist.Application.Models; using ZALDEREL.Checklist.Application.Updates; using ZALDEREL.Checklist.Contracts.Telemetry; using ZALDEREL.Checklist.Domain; using ZALDEREL.Checklist.Infrastructure.Persistence; using ZALDEREL.Checklist.Infrastructure.Updates;
namespace ZALDEREL.Checklist.App.Services;
/// <summary>
/// The state starts as Disabled with no check time until Set is first called.
/// </summary>
public sealed class ClientUpdateTelemetryState:IUpdateTelemetryState{readonly object gate=new();TechnicalUpdateHealth current=new("Disabled",null,ApplicationVersionInfo.Version,null,"Disabled");
/// <summary>
/// The value is read under the same lock that Set writes under.
/// </summary>
public TechnicalUpdateHealth Current{get{lock(gate)return current;}}
/// <summary>
/// Each call replaces the whole record and stamps the running version. Because availableVersion
/// defaults to null, states without a version clear any version reported earlier.
/// </summary>
public void Set(string state,DateTimeOffset? checkedAtUtc,string result,string? availableVersion=null){lock(gate)current=new TechnicalUpdateHealth(state,checkedAtUtc,ApplicationVersionInfo.Version,availableVersion,result);}}
/// <summary>
/// The lifetime token is shared by the check, the deferral and the install. The transport and
/// coordinator are created only inside CheckAfterStartup, so they stay null if checks are disabled
/// or cancelled during the startup delay. The notification field keeps the opened window so Dispose
/// can close it.
/// </summary>
public sealed class ClientUpdateService(ClientUpdateTelemetryState telemetry):IDisposable{readonly CancellationTokenSource lifetime=new();HttpsUpdateTransport?transport;X509Certificate2?tlsRoot;UpdateCoordinator?coordinator;UpdateNotificationWindow?notification;
/// <summary>
/// The returned task is discarded, but CheckAfterStartup catches its own exceptions and records
/// them in the telemetry. When the policy forbids checks, Disabled is recorded and no delayed check
/// starts.
/// </summary>
public void Start(Window main,IServiceProvider services){UpdateReleaseGate policy=PackagedUpdatePolicy.Load();if(!policy.CanCheck){telemetry.Set("Disabled",null,"Disabled");return;}_=CheckAfterStartup(main,services,policy);}
/// <summary>
/// Waits 3 s after startup, and Dispose can cancel during that wait. The current version is taken
/// from the process file version: major.minor.build plus the private part. Any status other than
/// Available or NoUpdate is recorded as Failed. The window is opened on the UI thread and skipped
/// if the service was disposed in the meantime.
/// </summary>
async Task CheckAfterStartup(Window main,IServiceProvider services,UpdateReleaseGate policy){try{await Task.Delay(TimeSpan.FromSeconds(3),lifetime.Token);transport=new HttpsUpdateTransport(policy,tlsRoot);string root=PrivateUpdateStorage.ProductRoot(policy.Identity);var version=FileVersionInfo.GetVersionInfo(Environment.ProcessPath!);coordinator=new UpdateCoordinator(policy,new(version.FileMajorPart,version.FileMinorPart,version.FileBuildPart),version.FilePrivatePart,transport,new AtomicUpdateStateStore(root),transport,new WindowsUpdateSignatureVerifier(policy.Environment),new UpdateHandoffInstaller(policy),new SqliteUpdateReadiness(services.GetRequiredService<SqliteChecklistDatabase>()),new PrivateUpdateStaging(Path.Combine(root,"Stage")),TimeProvider.System);telemetry.Set("Checking",DateTimeOffset.UtcNow,"Checking");var decision=await Task.Run(()=>coordinator.CheckAsync(lifetime.Token),lifetime.Token);telemetry.Set(decision.Status==UpdateStatus.Available?"Available":decision.Status==UpdateStatus.NoUpdate?"Idle":"Failed",DateTimeOffset.UtcNow,decision.Status.ToString(),decision.Update?.Manifest.PublicVersion);if(decision.Status!=UpdateStatus.Available||decision.Update is null)return;await main.Dispatcher.InvokeAsync(()=>{if(!lifetime.IsCancellationRequested)Show(main,services,decision.Update,policy);});}
 catch(OperationCanceledException){telemetry.Set("Deferred",DateTimeOffset.UtcNow,"Cancelled");}catch{telemetry.Set("Failed",DateTimeOffset.UtcNow,"UPDATE_CHECK_FAILED");} }
/// <summary>
/// A Later deferral failure is ignored so the window still closes. During install the main window
/// is disabled, and the dialog refuses to close while busy. So busy is cleared before Close on
/// InstallHandedOff, where the helper waits for the app to exit, or the close would be vetoed.
/// Installed counts as success but leaves the app running and shows an outcome. The finally block
/// always re-enables the main window.
/// </summary>
void Show(Window main,IServiceProvider services,AuthenticatedUpdate update,UpdateReleaseGate policy){var window=notification=new UpdateNotificationWindow(update.Manifest.PublicVersion,update.Manifest.ReleaseNotes,policy.CanInstall){Owner=main};window.Later+=async()=>{try{await coordinator!.DeferAsync(update,lifetime.Token);}catch{}window.Close();};window.Install+=async()=>{window.SetBusy(true);main.IsEnabled=false;try{telemetry.Set("Installing",DateTimeOffset.UtcNow,"Installing",update.Manifest.PublicVersion);var status=await coordinator!.InstallAsync(update,lifetime.Token);telemetry.Set(status is UpdateStatus.Installed or UpdateStatus.InstallHandedOff?"Succeeded":"Failed",DateTimeOffset.UtcNow,status.ToString(),update.Manifest.PublicVersion);if(status==UpdateStatus.InstallHandedOff){window.SetBusy(false);window.Close();services.GetRequiredService<IStoreRuntimeSettingsService>().PrepareForShutdown();services.GetRequiredService<IStoreRuntimeSettingsService>().ExitApplication();return;}window.ShowOutcome(status);}catch(OperationCanceledException){telemetry.Set("Deferred",DateTimeOffset.UtcNow,"Cancelled");window.ShowOutcome(UpdateStatus.Deferred);}catch{telemetry.Set("Failed",DateTimeOffset.UtcNow,"UPDATE_INSTALL_FAILED");window.ShowOutcome(UpdateStatus.InstallerFailed);}finally{main.IsEnabled=true;window.SetBusy(false);}};window.Show();}
/// <summary>
/// Cancelling first lets the pending delay and the queued UI callback see cancellation. Busy is
/// cleared before Close because the window's Closing handler vetoes the close while busy. The token
/// source is disposed last, after everything that uses it.
/// </summary>
public void Dispose(){lifetime.Cancel();notification?.SetBusy(false);notification?.Close();transport?.Dispose();tlsRoot?.Dispose();lifetime.Dispose();}}
/// <summary>
/// The busy flag is what the Closing handler consults. canInstall is kept so that clearing busy
/// never enables Install when the policy disallows installing.
/// </summary>
public sealed class UpdateNotificationWindow:Window{readonly Button install,later;readonly TextBlock outcome;readonly bool canInstall;bool busy;
/// <summary>
/// These events are raised by the button clicks. Subscribers do the actual install or deferral.
/// </summary>
public event Action? Install,Later;
/// <summary>
/// The title comes from the current product profile. The header is docked at the top of a padded
/// DockPanel.
/// </summary>
public UpdateNotificationWindow(string version,string notes,bool canInstall){this.canInstall=canInstall;Title=ProductProfiles.Current.Name+" — обновление";Width=540;Height=380;MinWidth=380;MinHeight=300;WindowStartupLocation=WindowStartupLocation.CenterOwner;Background=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(16,20,24));Foreground=System.Windows.Media.Brushes.White;var p=new DockPanel{Margin=new Thickness(24)};var header=new TextBlock{Text="Доступна новая версия "+version,FontSize=24,FontWeight=FontWeights.Bold,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,16)};DockPanel.SetDock(header,Dock.Top);p.Children.Add(header);
// The Install button starts enabled only when installing is allowed. Later and the details button
// start enabled.
var actions=new WrapPanel{Margin=new Thickness(0,16,0,0)};install=new Button{Content="Обновить сейчас",IsEnabled=canInstall,Padding=new Thickness(12,9,12,9),Margin=new Thickness(0,0,8,0),Background=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255,197,0)),Foreground=System.Windows.Media.Brushes.Black};later=new Button{Content="Позже",Padding=new Thickness(12,9,12,9),Margin=new Thickness(0,0,8,0)};var detail=new Button{Content="Подробнее",Padding=new Thickness(12,9,12,9)};
// The actions are docked at the bottom first and the outcome text is docked just above them. The
// scroll viewer holding the notes is the last child, so it fills the remaining space. The details
// button only focuses the notes and enlarges their font to 16. The Closing handler cancels any
// close while busy, including the title-bar close.
actions.Children.Add(install);actions.Children.Add(later);actions.Children.Add(detail);DockPanel.SetDock(actions,Dock.Bottom);p.Children.Add(actions);outcome=new TextBlock{Text="Данные и настройки сохранятся. Приложение закроется на время установки.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,12,0,0)};DockPanel.SetDock(outcome,Dock.Bottom);p.Children.Add(outcome);var text=new TextBlock{Text=notes,TextWrapping=TextWrapping.Wrap,FontSize=15};p.Children.Add(new ScrollViewer{Content=text,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});Content=p;install.Click+=(_,_)=>Install?.Invoke();later.Click+=(_,_)=>Later?.Invoke();detail.Click+=(_,_)=>{text.Focus();text.FontSize=16;};Closing+=(_,e)=>{if(busy)e.Cancel=true;};}
/// <summary>
/// Setting busy replaces the outcome text with a progress message. Clearing it leaves the text
/// unchanged, so an outcome shown just before the finally block stays visible.
/// </summary>
public void SetBusy(bool value){busy=value;install.IsEnabled=!value&&canInstall;later.IsEnabled=!value;if(value)outcome.Text="Загрузка и проверка обновления…";}
/// <summary>
/// PendingWork means local changes have not been sent yet. Any status not listed gets the generic
/// not-installed text.
/// </summary>
public void ShowOutcome(UpdateStatus status)=>outcome.Text=status switch{UpdateStatus.Deferred=>"Обновление не установлено. Можно продолжить работу и повторить позже.",UpdateStatus.IntegrityFailed or UpdateStatus.SignatureFailed or UpdateStatus.InvalidManifest=>"Проверка безопасности не пройдена. Обновление не установлено.",UpdateStatus.DownloadFailed=>"Не удалось загрузить обновление. Проверьте сеть и свободное место.",UpdateStatus.PendingWork=>"Сначала дождитесь отправки локальных изменений. Данные остаются на компьютере.",UpdateStatus.Installed=>"Обновление установлено.",_=>"Обновление не установлено. Можно продолжить работу и повторить позже."};}
