/*
 * Main window of a multi-source recorder. It loads settings and the license, builds a
 * RecordingCoordinator whose sessions are bound as cards, and routes buttons, tray menu items and
 * global hotkeys into the same start and stop paths. Start actions go through Execute, which lets
 * only one run at a time through the busy flag and saves settings afterwards. A 300 ms timer
 * refreshes sessions, reports failures, redraws counters and periodically re-applies the license
 * limit. Closing the window is redirected into ExitAsync, which stops recordings before shutting
 * the application down.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using MultiRecord.Capture;
using MultiRecord.Models;
using MultiRecord.Services;
using MultiRecord.Licensing;
using MultiRecord.Views;
namespace MultiRecord;
public partial class MainWindow:Window
{
 private readonly SettingsStore store; private readonly AppSettings settings; private readonly LicenseService license;
 private readonly RecordingCoordinator coordinator;
 private bool accountReady;
 private readonly BrowserBridge browserBridge;
 private readonly DispatcherTimer timer=new(){Interval=TimeSpan.FromMilliseconds(300)};
 /// <summary>
 /// exiting, busy and enforcing guard against re-entry into ExitAsync, Execute and the periodic
 /// license check; initializingLanguage mutes the selector handler while it is filled;
 /// previousActive holds the last active count so Update can detect the drop to zero.
 /// </summary>
 private System.Windows.Forms.NotifyIcon? tray; private System.Drawing.Icon? trayIcon; private bool exiting,busy,enforcing,initializingLanguage; private int ticks,previousActive;
 /// <summary>
 /// handle stays zero until SourceInitialized, so hotkeys can only be registered after that event;
 /// shownErrors keys on name plus error text so each distinct failure is announced once, not on
 /// every tick.
 /// </summary>
 private IntPtr handle;private readonly HashSet<string>shownErrors=new();
 internal RecordingCoordinator Coordinator=>coordinator;
 public MainWindow(SettingsStore? settingsStore=null){store=settingsStore??new();InitializeComponent();
 settings=store.Load();Localization.SetLanguage(settings.Language);App.SetTheme(settings.Theme);
 license=new(new SignedLicenseValidator(LicenseService.EmbeddedPublicKey(),LicenseService.GetDeviceId()),store.DirectoryPath);
 coordinator=new(settings,license);browserBridge=new(store.DirectoryPath);Cards.ItemsSource=coordinator.Sessions;
 ConfigureLanguageSelector();ApplyLanguage();
 // Browser-tab sources are not restored at launch, and only as many saved sources as license.Limit
 // allows are re-added, in saved order.
 foreach(var saved in settings.Sources.Where(s=>s.Source.Kind!=CaptureKind.BrowserTab).Take(license.Limit))coordinator.Add(saved);
 // The window handle exists only from SourceInitialized on, which is why the message hook, hotkeys
 // and tray are set up here rather than in the constructor.
 SourceInitialized+=(_,_)=>{handle=new WindowInteropHelper(this).Handle;HwndSource.FromHwnd(handle).AddHook(WindowProc);
  RegisterKeys();SetupTray();};license.Changed+=()=>Update();
 Loaded+=async(_,_)=>{
  // Any of the three test flags skips the mandatory sign-in dialog and the browser bridge, and
  // marks the account as ready.
  bool testing=Environment.GetCommandLineArgs().Any(i=>i=="--self-test"||i=="--ui-test"||i=="--browser-test");
if(!testing&&license.Account==null){new LicenseDialog(license,true){Owner=this}.ShowDialog();
 // Without an account after the blocking dialog, the app exits instead of opening usable.
 if(license.Account==null){await ExitAsync();return;}
}
accountReady=testing||license.Account!=null;
 if(!testing){await browserBridge.StartAsync();}
 if(store.LoadWarning!=null){Banner.Text=store.LoadWarning;}
 ScanRecovery();Update();
 if(!testing&&license.Account is {} cached)
 {
  // The cached account is refreshed online; if that fails, the cached one stays in force and only
  // a banner is shown.
  try{license.ApplyAccount(await new AccountLicenseClient().RefreshAsync(cached,license.DeviceId));}
  catch(Exception ex){Banner.Text="No se pudo actualizar tu cuenta. Se conserva la última edición válida. "+ex.Message;}
  await coordinator.EnforceLicenseAsync();Update();
 }
 // Auto-start waits until the account check and license enforcement above have finished.
 if(settings.AutoStart&&accountReady)await Execute(()=>coordinator.StartAsync());};
 Microsoft.Win32.SystemEvents.UserPreferenceChanged+=SystemPreferenceChanged;
 // Minimizing hides the window only when the tray icon is enabled, so it can still be restored
 // from the tray.
 StateChanged+=(_,_)=>{if(WindowState==WindowState.Minimized&&settings.Tray)Hide();};Closing+=OnClosing;
 timer.Tick+=async(_,_)=>await Tick();timer.Start();}
 private async Task Tick()
 {
  // Runs every 300 ms: each session redraws its state, including previews when enabled.
  foreach(var s in coordinator.Sessions)s.Refresh(settings.ShowPreviews);
  foreach(var failed in coordinator.Sessions.Where(s=>s.State==RecordingState.Failed&&s.Error!=null))
   if(shownErrors.Add(failed.Name+failed.Error)){Banner.Text=failed.Name+": "+failed.Error;tray?.ShowBalloonTip(5000,"Grabación detenida",failed.Name+": "+failed.Error,System.Windows.Forms.ToolTipIcon.Warning);}
 Update();
 // ticks reaches a multiple of 100 every 100 ticks (about 30 s). The check is skipped while a
 // start is running or a previous check has not finished.
 if(++ticks%100==0&&!enforcing&&!busy){enforcing=true;try{await coordinator.EnforceLicenseAsync();if(coordinator.ActiveCount>license.Limit)Banner.Text="La licencia venció. Las grabaciones actuales pueden terminar; el límite gratuito se aplicará a las siguientes.";}finally{enforcing=false;}}
 }
 private void Update()
 {
  // Update is called from the timer, the start and stop paths and license changes, so it must stay
  // cheap apart from the gated disk block below.
  int active=coordinator.ActiveCount;Counter.Text=Localization.T("main.activeCount",active,license.Limit);
  LicenseButton.Content=license.Entitlements.Editor?Localization.T("main.pro"):Localization.T("main.free");
  LicenseButton.ToolTip=license.Account?.Email??Localization.T("license.signIn");
  EditorButton.Content=Localization.T("main.clip");
  EmptyPanel.Visibility=coordinator.Sessions.Count==0?Visibility.Visible:Visibility.Collapsed;
  Footer.Text=Localization.T("main.footer",settings.Hotkey);
  // The disk estimate runs only when ticks is a multiple of 10 (about every 3 s on the timer).
  // Calls between ticks reuse the same value of ticks.
  if(ticks%10==0)
  {
   try{var drive=new DriveInfo(Path.GetPathRoot(Path.GetFullPath(settings.OutputFolder))!);
    var prepared=coordinator.Sessions.Where(s=>s.IsActive||s.State==RecordingState.Ready).ToArray();
    // Each active or ready session adds its quality estimate plus 0.16 Mbps. For example, two
    // sessions at 3.84 Mbps each give 8 Mbps, and 8*3600/8/1000 = 3.6 GB per hour next to the free
    // space in GB.
    double mbps=prepared.Sum(s=>QualityEstimate.Mbps(s.Options.Quality,s.Width,s.Height)+0.16);
    ResourceSummary.Text=Localization.T("main.diskSummary",drive.AvailableFreeSpace/1e9,mbps*3600/8/1000)+(prepared.Length>1&&prepared.Any(s=>VideoProfile.Fps(s.Options.Quality)==60)?" · "+Localization.T("main.highLoad"):"");}
   catch{ResourceSummary.Text=Localization.T("main.diskUnavailable");}
  }
  Title=active>0?$"● ({active}) Grabando — MultiRecord":"MultiRecord";
  if(tray!=null){tray.Text=active>0?$"MultiRecord · {active} grabaciones activas":"MultiRecord · Sin grabaciones activas";tray.Icon=active>0?System.Drawing.SystemIcons.Warning:trayIcon??System.Drawing.SystemIcons.Application;}
  // The change from some active recordings to none triggers a scan for interrupted files and, if
  // configured, opens the output folder.
  if(previousActive>0&&active==0){ScanRecovery();if(settings.OpenFolderAfterStop)OpenFolder();}
  // previousActive is updated after the comparison so the drop to zero is handled once.
  previousActive=active;StartAllButton.IsEnabled=!busy&&accountReady;AddButton.IsEnabled=!busy&&accountReady;
 }
 private void ConfigureLanguageSelector()
 {
  initializingLanguage=true;LanguageSelector.ItemsSource=Localization.Options;
  LanguageSelector.SelectedValuePath="Value";LanguageSelector.DisplayMemberPath="NativeName";
  // The flag is cleared only after SelectedValue is set, so that assignment does not count as a
  // user choice.
  LanguageSelector.SelectedValue=settings.Language;initializingLanguage=false;
 }
 private void LanguageSelector_Changed(object sender,SelectionChangedEventArgs e)
 {
  // Selections made during initialization, non-language values and the current language are
  // ignored, so settings are not saved needlessly.
  if(initializingLanguage||LanguageSelector.SelectedValue is not AppLanguage language||
   language==settings.Language)return;
  settings.Language=language;Localization.SetLanguage(language);ApplyLanguage();Save();
 }
 private void ApplyLanguage()
 {
  LanguageLabel.Text=Localization.T("language.selector");
  SubtitleText.Text=Localization.T("main.subtitle");
  RecordingSpaceText.Text=Localization.T("main.recordingSpace");
  StartAllButton.Content=Localization.T("main.startAll");
  StopAllButton.Content=Localization.T("main.stopAll");
  AddButton.Content=Localization.T("main.add");
  EmptyTitleText.Text=Localization.T("main.emptyTitle");
  EmptyDescriptionText.Text=Localization.T("main.emptyDescription");
  EmptyBrowserText.Text=Localization.T("main.emptyBrowser");
  SettingsButton.Content=Localization.T("main.settings");
  BrowserButton.Content=Localization.T("main.connectBrowser");
  EditorButton.Content=Localization.T("main.clip");
  OpenFolderButton.Content=Localization.T("main.openFolder");
  // Removing before adding keeps exactly one subscription no matter how often ApplyLanguage runs.
  Localization.LanguageChanged-=OnLanguageChanged;
  Localization.LanguageChanged+=OnLanguageChanged;
  // Sessions are notified so card texts bound to localized strings are re-read.
  foreach(RecordingSession session in coordinator.Sessions)session.Notify();Update();
 }
 private void OnLanguageChanged(object? sender,EventArgs e) => ApplyLanguage();
 /// <summary>
 /// Returns at once while another action runs or before the account is ready. Errors become a
 /// banner plus a message box, and busy is always cleared and settings saved, even after a failure.
 /// </summary>
 private async Task Execute(Func<Task> action){if(busy||!accountReady)return;busy=true;Update();try{await action();}catch(Exception e){Banner.Text=RecordingSession.FriendlyError(e);MessageBox.Show(this,Banner.Text,"MultiRecord",MessageBoxButton.OK,MessageBoxImage.Warning);}finally{busy=false;Update();Save();}}
 /// <summary>
 /// Persists the current sessions' options in card order, replacing the saved source list.
 /// </summary>
 private void Save(){try{settings.Sources=coordinator.Sessions.Select(s=>s.Options).ToList();store.Save(settings);}catch(Exception e){Banner.Text="No se pudo guardar la configuración: "+e.Message;}}
 /// <summary>
 /// The limit is first checked against active or ready sessions; coordinator.Add can still refuse
 /// the new source, and the limit dialog is shown then too.
 /// </summary>
 private void Add_Click(object s,RoutedEventArgs e){license.Refresh();if(!license.CanAdd(coordinator.Sessions.Count(x=>x.IsActive||x.State==RecordingState.Ready))){ShowLimit();return;}var d=new SourceDialog{Owner=this};if(d.ShowDialog()==true&&d.Result is not null){if(!coordinator.Add(d.Result))ShowLimit();Save();Update();}}
 private void ShowLimit(){if(new SimpleDialog("Límite de grabaciones","La versión gratuita permite dos grabaciones simultáneas. Activa una licencia para preparar y grabar más fuentes.","Activar licencia"){Owner=this}.ShowDialog()==true)ShowLicense();}
 private async void StartAll_Click(object s,RoutedEventArgs e)=>await Execute(()=>coordinator.StartAsync());
 private async void StopAll_Click(object s,RoutedEventArgs e)=>await StopRequested();
 /// <summary>
 /// Stopping bypasses Execute, so it works even while a start is busy or the account is not ready.
 /// </summary>
 private async Task StopRequested(){await coordinator.StopAsync();Update();Save();}
 private async void StartOne_Click(object s,RoutedEventArgs e){if(((FrameworkElement)s).DataContext is RecordingSession x)await Execute(()=>coordinator.StartAsync(x));}
 private async void StopOne_Click(object s,RoutedEventArgs e){if(((FrameworkElement)s).DataContext is RecordingSession x)await coordinator.StopAsync(x);}
 private async void Pause_Click(object s,RoutedEventArgs e){if(((FrameworkElement)s).DataContext is RecordingSession x)await x.TogglePauseAsync();}
 private void Mute_Click(object s,RoutedEventArgs e){if(((FrameworkElement)s).DataContext is RecordingSession x){x.MicrophoneMuted=!x.MicrophoneMuted;x.Notify();}}
 /// <summary>
 /// Active sessions and any session while busy cannot be removed.
 /// </summary>
 private void Remove_Click(object s,RoutedEventArgs e){if(((FrameworkElement)s).DataContext is RecordingSession x&&!x.IsActive&&!busy){coordinator.Sessions.Remove(x);Save();Update();}}
 private void Edit_Click(object s,RoutedEventArgs e)
 {if(((FrameworkElement)s).DataContext is not RecordingSession old)return;if(old.IsActive){Banner.Text="Detén esta grabación para cambiar fuente o calidad. Puedes ajustar y silenciar el micrófono desde la tarjeta.";return;}
  // The old session is replaced at the same index by a new one built from the edited options,
  // keeping card order.
  var d=new SourceDialog(old.Options){Owner=this};if(d.ShowDialog()==true&&d.Result!=null){int i=coordinator.Sessions.IndexOf(old);coordinator.Sessions[i]=new(d.Result);Save();}}
 private void Settings_Click(object s,RoutedEventArgs e)
 {if(busy||coordinator.ActiveCount>0){Banner.Text="Detén las grabaciones para cambiar la configuración general.";return;}
  // A confirmed dialog may change the theme, hotkey and tray setting, so each is re-applied here.
  if(new SettingsDialog(settings){Owner=this}.ShowDialog()==true){Save();App.SetTheme(settings.Theme);RegisterKeys();SetupTray();Update();}}
 private void License_Click(object s,RoutedEventArgs e) => ShowLicense();
 private async void ShowLicense()
 {if(coordinator.ActiveCount>0||busy){Banner.Text="Detén las grabaciones antes de cambiar la cuenta o la licencia.";return;}
  // After any account change the limit is enforced again before the counters are redrawn.
  new LicenseDialog(license,false){Owner=this}.ShowDialog();await coordinator.EnforceLicenseAsync();Update();}
 private void OpenFolder_Click(object s,RoutedEventArgs e)=>OpenFolder();
 private void Browser_Click(object s,RoutedEventArgs e) => new BrowserConnectWindow{Owner=this}.ShowDialog();
 private void Recovery_Click(object s,RoutedEventArgs e){new RecoveryWindow(settings.OutputFolder){Owner=this}.ShowDialog();ScanRecovery();}
 private void Editor_Click(object s,RoutedEventArgs e){if(coordinator.ActiveCount>0){Banner.Text="Detén las grabaciones antes de exportar clips para disponer de los recursos del equipo.";return;}license.Refresh();new ClipEditorWindow(settings.OutputFolder,null,license){Owner=this}.ShowDialog();}
 private void Clip_Click(object s,RoutedEventArgs e){if(coordinator.ActiveCount>0){Banner.Text="Detén las grabaciones antes de abrir el editor.";return;}license.Refresh();if(((FrameworkElement)s).DataContext is RecordingSession x&&x.OutputPath!=null&&File.Exists(x.OutputPath))new ClipEditorWindow(settings.OutputFolder,x.OutputPath,license){Owner=this}.ShowDialog();else Banner.Text="Primero termina una grabación para extraer sus clips.";}
 /// <summary>
 /// Only the count of interrupted files is used here; the banner and button label show it.
 /// </summary>
 private void ScanRecovery(){try{int n=MediaFiles.FindInterrupted(settings.OutputFolder).Length;RecoveryButton.Content=n>0?$"Recuperar ({n})":"Recuperar";if(n>0)Banner.Text=$"Se encontraron {n} grabaciones interrumpidas. Pulsa Recuperar para guardar una copia reproducible.";}catch(Exception e){Banner.Text=e.Message;}}
 /// <summary>
 /// The folder is created first so opening it does not fail on a fresh setup.
 /// </summary>
 private void OpenFolder(){try{Directory.CreateDirectory(settings.OutputFolder);System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(settings.OutputFolder){UseShellExecute=true});}catch(Exception e){Banner.Text=e.Message;}}
 /// <summary>
 /// Both ids are unregistered before re-registering so a changed hotkey replaces the old one. A
 /// hotkey ending in "F8" maps to 0x77, any other to 0x78. Id 2 is the fixed Ctrl+Shift+F10 stop
 /// key.
 /// </summary>
 private void RegisterKeys(){NativeMethods.UnregisterHotKey(handle,1);NativeMethods.UnregisterHotKey(handle,2);uint vk=(uint)(settings.Hotkey.EndsWith("F8")?0x77:0x78);if(!NativeMethods.RegisterHotKey(handle,1,0x4000|0x0002|0x0004,vk))Banner.Text="El atajo "+settings.Hotkey+" está ocupado por otra aplicación.";if(!NativeMethods.RegisterHotKey(handle,2,0x4000|0x0002|0x0004,0x79))Banner.Text="Ctrl+Shift+F10 está ocupado. Usa Detener todas o el menú de la bandeja.";}
 /// <summary>
 /// 0x0312 is the Win32 WM_HOTKEY message. Id 2 always stops; id 1 toggles, stopping when anything
 /// is active or busy and starting otherwise. The work is queued on the dispatcher so the hook
 /// returns at once.
 /// </summary>
 private nint WindowProc(nint hwnd,int msg,nint wParam,nint lParam,ref bool handled){if(msg==0x0312){handled=true;Dispatcher.InvokeAsync(async()=>{if(wParam.ToInt32()==2||coordinator.ActiveCount>0||busy)await StopRequested();else await Execute(()=>coordinator.StartAsync());});}return IntPtr.Zero;}
 /// <summary>
 /// The old tray icon and its image are disposed before rebuilding, so repeated calls from the
 /// settings dialog leave only one icon.
 /// </summary>
 private void SetupTray(){tray?.Dispose();tray=null;trayIcon?.Dispose();trayIcon=null;if(!settings.Tray)return;
 trayIcon=System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
 tray=new(){Visible=true,Text="MultiRecord",Icon=trayIcon??System.Drawing.SystemIcons.Application};var m=new System.Windows.Forms.ContextMenuStrip();m.Items.Add("Mostrar aplicación",null,(_,_)=>ShowApp());m.Items.Add("Iniciar todas",null,async(_,_)=>await Execute(()=>coordinator.StartAsync()));m.Items.Add("Detener todas",null,async(_,_)=>await StopRequested());m.Items.Add(new System.Windows.Forms.ToolStripSeparator());m.Items.Add("Salir",null,async(_,_)=>await ExitAsync());tray.ContextMenuStrip=m;tray.DoubleClick+=(_,_)=>ShowApp();}
 /// <summary>
 /// Show comes first because a hidden window cannot be restored or activated.
 /// </summary>
 private void ShowApp(){Show();WindowState=WindowState.Normal;Activate();}
 /// <summary>
 /// Every close is cancelled so recordings can stop asynchronously; one made while ExitAsync is
 /// still running starts nothing more. The later Shutdown ignores the cancel and closes the window.
 /// </summary>
 private async void OnClosing(object? s,CancelEventArgs e){e.Cancel=true;if(exiting)return;await ExitAsync();}
 /// <summary>
 /// Steps run in order: stop recordings, close the browser bridge, save, then release timer, tray,
 /// system event and hotkeys before Shutdown. On failure, exiting and IsEnabled are reset so the
 /// user can retry.
 /// </summary>
 private async Task ExitAsync(){if(exiting)return;exiting=true;IsEnabled=false;try{await coordinator.StopAsync();await browserBridge.DisposeAsync();Save();timer.Stop();tray?.Dispose();trayIcon?.Dispose();trayIcon=null;Microsoft.Win32.SystemEvents.UserPreferenceChanged-=SystemPreferenceChanged;NativeMethods.UnregisterHotKey(handle,1);NativeMethods.UnregisterHotKey(handle,2);Application.Current.Shutdown();}catch(Exception e){exiting=false;IsEnabled=true;Banner.Text=e.Message;}}
 /// <summary>
 /// Only the System theme follows Windows changes; BeginInvoke applies it through the window's
 /// dispatcher because the event comes from SystemEvents rather than from WPF.
 /// </summary>
 private void SystemPreferenceChanged(object? s,Microsoft.Win32.UserPreferenceChangedEventArgs e){if(settings.Theme!=ThemeMode.System)return;Dispatcher.BeginInvoke(()=>App.SetTheme(ThemeMode.System));}
}
