/*
 * Lets the user choose what to record (a window, a drawn region, a browser tab or a whole
 * monitor), along with video quality, audio mode and microphone. When the user saves, the choice
 * is stored as RecordingOptions in Result. The Kind selector's index drives everything downstream:
 * 0 is window, 1 is region, 2 is tab and 3 is fullscreen. It decides which panels show, how
 * UpdateEstimate finds the source size and which CaptureSource Save_Click builds. UpdateEstimate
 * reruns whenever the kind, quality, window, tab, monitor or region changes. A one-second timer
 * keeps the tab list current in tab mode, a 60 ms timer drives the microphone test meter, and both
 * timers and the audio service are shut down when the window closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MultiRecord.Audio;
using MultiRecord.Capture;
using MultiRecord.Models;
using Forms = System.Windows.Forms;

namespace MultiRecord.Views;
public partial class SourceDialog:Window
{
    /// <summary>
    /// QualityList shows these in this exact order, so its selected index maps straight back into
    /// this array in UpdateEstimate and Save_Click.
    /// </summary>
    private static readonly Quality[] QualityOptions=[Quality.Low,Quality.Medium,Quality.High,Quality.Qhd30,Quality.Qhd60,Quality.Uhd30,Quality.Uhd60,Quality.Original];
    public RecordingOptions? Result{get;private set;}
    private CaptureSource? region;
    /// <summary>
    /// Serves only the microphone test and is disposed on Closed, after StopTest has released any
    /// test lease.
    /// </summary>
    private readonly AudioService audio=new();
    /// <summary>
    /// Non-null only while a microphone test runs; TestMic_Click checks it to decide between
    /// starting and stopping.
    /// </summary>
    private AudioLease? test;
    private readonly DispatcherTimer timer=new(){Interval=TimeSpan.FromMilliseconds(60)};
    private readonly DispatcherTimer browserTabsTimer=new(){Interval=TimeSpan.FromSeconds(1)};
    /// <summary>
    /// MonotonicClock time at which the running test stops itself.
    /// </summary>
    private double testEnd;
    /// <summary>
    /// Unfiltered window list; ApplySearch derives the visible list from it.
    /// </summary>
    private List<WindowEntry> windows=[];

    public SourceDialog(RecordingOptions? current=null)
    {
        InitializeComponent();
        ApplyLanguage();
        QualityList.ItemsSource=QualityOptions.Select(VideoProfile.Label);
        AudioList.ItemsSource=Enum.GetValues<AudioMode>().Select(VideoProfile.AudioLabel);
        RefreshWindows();
        MonitorList.ItemsSource=Forms.Screen.AllScreens;MonitorList.SelectedIndex=0;
        // The description and the estimate depend on the monitor only in fullscreen mode.
        MonitorList.SelectionChanged+=(_,_)=>{ if(Kind.SelectedIndex!=3) return;
            if(MonitorList.SelectedItem is Forms.Screen screen) RegionInfo.Text=FullscreenInfo(screen);
            UpdateEstimate();};
        try{MicrophoneList.ItemsSource=AudioService.Microphones();MicrophoneList.SelectedIndex=0;}catch(Exception ex){MicrophoneInfo.Text=ex.Message;}
        if(MicrophoneList.Items.Count==0) MicrophoneInfo.Text=Services.Localization.T("source.micMissing");
        // Setting the kind fires Kind_Changed, which rebuilds the audio list and selects index 1.
        // The audio selection below therefore has to come after this line, so the saved or default
        // mode replaces that reset.
        Kind.SelectedIndex=(int?)(current?.Source.Kind)??0;
        // IndexOf returns -1 when the saved quality is not offered here; UpdateEstimate skips a
        // negative index, and Save_Click then stores the default, Medium.
        QualityList.SelectedIndex=Array.IndexOf(QualityOptions,current?.Quality??Quality.Medium);
        // The list index is the AudioMode value. Without saved options, the default is System when
        // no microphone was listed and Both otherwise.
        AudioList.SelectedIndex=(int)(current?.Audio??(MicrophoneList.Items.Count==0?AudioMode.System:AudioMode.Both));
        // Tab mode offers only two entries, so the saved mode collapses to 0 when it was None and
        // to 1 otherwise.
        if(Kind.SelectedIndex==2) AudioList.SelectedIndex=current?.Audio==AudioMode.None?0:1;
        WindowsList.SelectionChanged+=(_,_)=>UpdateEstimate();
        TabsList.SelectionChanged+=(_,_)=>UpdateEstimate();
        RefreshTabs();
        // The tab list is polled only while tab mode is shown, so tabs opening or closing in the
        // browser appear without a manual refresh.
        browserTabsTimer.Tick+=(_,_)=>{if(Kind.SelectedIndex==2){RefreshTabs();UpdateEstimate();}};
        browserTabsTimer.Start();
        if(current is not null)
        {
            Volume.Value=current.MicrophoneVolume;
            // Yields null, and so no selection, when the saved window handle is no longer in the
            // list.
            WindowsList.SelectedItem=WindowsList.Items.OfType<WindowEntry>().FirstOrDefault(w=>w.Handle==current.Source.WindowHandle);
            // Keeps the first microphone selected when the saved device id is not found.
            MicrophoneList.SelectedItem=MicrophoneList.Items.OfType<MicrophoneDevice>().FirstOrDefault(m=>m.Id==current.MicrophoneId)??MicrophoneList.SelectedItem;
            if(current.Source.Kind==CaptureKind.Region){region=current.Source;RegionInfo.Text=region.Name;UpdateEstimate();}
        }
        // The meter shows the test peak scaled by the volume slider. For example, a peak of 0.5
        // with volume 1.2 gives 60. Each tick also ends the test once testEnd has passed.
        timer.Tick+=(_,_)=>{Meter.Value=(test?.Peak??0)*Volume.Value*100;if(MonotonicClock.Now>testEnd)StopTest();};
        // StopTest runs before audio.Dispose, so the test lease is released while its service
        // still exists.
        Closed+=(_,_)=>{StopTest();browserTabsTimer.Stop();audio.Dispose();};
    }

    /// <summary>
    /// Re-reads the open windows, then reapplies the current search filter.
    /// </summary>
    private void RefreshWindows(){windows=NativeMethods.Windows();ApplySearch();}
    private void ApplySearch()
    {
        // XAML handlers such as Search_Changed can fire during InitializeComponent, before these
        // controls are assigned.
        if(WindowsList is null||Search is null)return;
        // The selection is captured by handle before ItemsSource is replaced and restored
        // afterwards. A window hidden by the filter ends up with no selection.
        var selected=(WindowsList.SelectedItem as WindowEntry)?.Handle;
        WindowsList.ItemsSource=windows.Where(w=>w.DisplayName.Contains(Search.Text,
            StringComparison.OrdinalIgnoreCase)).ToArray();
        WindowsList.SelectedItem=WindowsList.Items.OfType<WindowEntry>().FirstOrDefault(w=>w.Handle==selected);
    }
    private void Search_Changed(object sender,TextChangedEventArgs e)=>ApplySearch();
    private void RefreshTabs()
    {
        if(TabsList is null)return;
        // Restores the selected tab by Id across refreshes. With no bridge, the list becomes
        // empty.
        var selectedId=(TabsList.SelectedItem as Services.BrowserPeer)?.Id;
        var tabs=Services.BrowserBridge.Current?.Tabs??Array.Empty<Services.BrowserPeer>();
        TabsList.ItemsSource=tabs;
        TabsList.SelectedItem=tabs.FirstOrDefault(t=>t.Id==selectedId);
    }
    private void RefreshTabs_Click(object sender,RoutedEventArgs e)=>RefreshTabs();
    private void Connect_Click(object sender,RoutedEventArgs e)
    {
        new BrowserConnectWindow{Owner=this}.ShowDialog();
        // Refreshes after the connect dialog closes, so tabs from a newly connected browser show
        // at once.
        RefreshTabs();
    }
    private void Refresh_Click(object sender,RoutedEventArgs e)=>RefreshWindows();

    private void Kind_Changed(object sender,SelectionChangedEventArgs e)
    {
        // Guards against calls made during InitializeComponent, before the panels exist.
        if(WindowsPanel is null||TabsPanel is null) return;
        WindowsPanel.Visibility=Kind.SelectedIndex==0?Visibility.Visible:Visibility.Collapsed;
        // Region and fullscreen share the region panel. Fullscreen hides the draw button and shows
        // the monitor's bounds instead.
        RegionPanel.Visibility=Kind.SelectedIndex is 1 or 3?Visibility.Visible:Visibility.Collapsed;
        TabsPanel.Visibility=Kind.SelectedIndex==2?Visibility.Visible:Visibility.Collapsed;
        Search.Visibility=Kind.SelectedIndex==0?Visibility.Visible:Visibility.Collapsed;
        SearchLabel.Visibility=Search.Visibility;
        if(RegionButton is not null)RegionButton.Visibility=Kind.SelectedIndex==3?Visibility.Collapsed:Visibility.Visible;
        if(Kind.SelectedIndex==3&&RegionInfo is not null&&MonitorList?.SelectedItem is Forms.Screen selectedScreen)
        {
            RegionInfo.Text=FullscreenInfo(selectedScreen);
        }
        if(AudioList is not null)
        {
            // In tab mode the audio list is reduced to two entries. Their indices are cast
            // straight to AudioMode in Save_Click, like the full list's.
            AudioList.ItemsSource=Kind.SelectedIndex==2
                ?new[]{Services.Localization.T("audio.none"),Services.Localization.T("audio.tab")}
                :Enum.GetValues<AudioMode>().Select(VideoProfile.AudioLabel).ToArray();
            AudioList.SelectedIndex=1;
        }
        UpdateEstimate();
    }
    private static string FullscreenInfo(Forms.Screen screen)=>
        $"Pantalla completa · {screen.Bounds.Width} × {screen.Bounds.Height} px · Posición {screen.Bounds.X}, {screen.Bounds.Y}";
    private void Quality_Changed(object sender,SelectionChangedEventArgs e) => UpdateEstimate();

    private void UpdateEstimate()
    {
        // A negative quality index, such as a saved quality not in QualityOptions, leaves the
        // estimate unchanged.
        if(QualityWarning is null||Estimate is null||QualityList.SelectedIndex<0)return;
        var q=QualityOptions[QualityList.SelectedIndex];
        QualityWarning.Text=VideoProfile.Warning(q);
        // Used as the source size when the real one is unknown. In that case the text omits the
        // source size and the upscale note.
        var width=1920;
        var height=1080;
        var dimensionsKnown=false;
        if(Kind.SelectedIndex==0&&WindowsList.SelectedItem is WindowEntry selectedWindow
            &&NativeMethods.GetWindowRect((nint)selectedWindow.Handle,out var windowRect))
        {
            width=windowRect.Right-windowRect.Left;
            height=windowRect.Bottom-windowRect.Top;
            // A window whose rect is 1 pixel or less in either direction counts as unknown. For
            // example, Left 100 and Right 1380 give width 1280.
            dimensionsKnown=width>1&&height>1;
        }
        else if(Kind.SelectedIndex==1&&region?.Region is PixelRect selectedRegion)
        {
            width=selectedRegion.Width;
            height=selectedRegion.Height;
            dimensionsKnown=true;
        }
        else if(Kind.SelectedIndex==3&&MonitorList.SelectedItem is Forms.Screen selectedScreen)
        {
            width=selectedScreen.Bounds.Width;
            height=selectedScreen.Bounds.Height;
            dimensionsKnown=true;
        }
        else if(Kind.SelectedIndex==2&&TabsList.SelectedItem is Services.BrowserPeer selectedTab)
        {
            width=selectedTab.Width;
            height=selectedTab.Height;
            dimensionsKnown=true;
        }
        try
        {
            var output=VideoProfile.Size(q,width,height);
            Estimate.Text=$"Salida: {output.Width} × {output.Height} · {VideoProfile.Fps(q)} FPS\n"
                +Services.QualityEstimate.Describe(q,width,height)
                +(dimensionsKnown?$"\nFuente aproximada: {width} × {height}.":"");
            // Added when the source is smaller than the output in either direction, for example a
            // 1280 × 720 window at a 1920 × 1080 output.
            if(dimensionsKnown&&(width<output.Width||height<output.Height))
                Estimate.Text+=" La salida se ampliará: no añade detalle a la fuente.";
        }
        catch(Exception ex){Estimate.Text=ex.Message;}
    }
    private void Audio_Changed(object sender,SelectionChangedEventArgs e)
    {
        if(MicrophonePanel is not null)
        {
            // The microphone controls are enabled only for audio indices 2 and above. Any running
            // test is stopped on each change.
            MicrophonePanel.IsEnabled=AudioList.SelectedIndex>=2;
            StopTest();
        }
    }
    private void Region_Click(object sender,RoutedEventArgs e)
    {
        if(MonitorList.SelectedItem is not Forms.Screen screen)return;
        var selector=new RegionSelector(screen){Owner=this};
        var selected=selector.ShowDialog();
        // Brings this dialog back to the front after the full-screen selector closes.
        Activate();
        // A null or false result from ShowDialog, or no selection, keeps the previous region.
        if(selected==true&&selector.Selection is not null)
        {
            var rectangle=selector.Selection;
            var monitor=NativeMethods.MonitorFor(rectangle);
            // The region records the device of the monitor that contains it, as given by
            // MonitorFor.
            region=new CaptureSource(CaptureKind.Region,$"Zona {rectangle.Width} × {rectangle.Height}",0,monitor.device,rectangle);
            RegionInfo.Text=$"{rectangle.Width} × {rectangle.Height} px · Posición {rectangle.X}, {rectangle.Y}";
            UpdateEstimate();
        }
    }

    private void Save_Click(object sender,RoutedEventArgs e)
    {
        // Builds a window source for every kind except region. Tab and fullscreen then replace it
        // below.
        CaptureSource? source=Kind.SelectedIndex!=1
            ?(WindowsList.SelectedItem as WindowEntry) is {} w?new CaptureSource(CaptureKind.Window,w.DisplayName,w.Handle,ProcessId:w.ProcessId,ProcessStartUtcTicks:w.ProcessStartUtcTicks):null
            :region;
        if(Kind.SelectedIndex==2)
        {
            source=TabsList.SelectedItem is Services.BrowserPeer t
                ?new CaptureSource(CaptureKind.BrowserTab,t.Name,TabId:t.Id):null;
        }
        // Fullscreen is saved as a Region source covering the monitor's whole bounds and named
        // after its device.
        if(Kind.SelectedIndex==3&&MonitorList.SelectedItem is Forms.Screen selectedScreen)
        {
            var bounds=selectedScreen.Bounds;
            var displayArea=new PixelRect(bounds.X,bounds.Y,bounds.Width,bounds.Height);
            source=new CaptureSource(CaptureKind.Region,$"Pantalla completa · {selectedScreen.DeviceName}",
                0,selectedScreen.DeviceName,displayArea);
        }
        if(source is null){Error.Text=Services.Localization.T("source.selectError");return;}
        // The list index is cast directly to AudioMode, in both the full list and the two-entry
        // tab list.
        var audioMode=(AudioMode)AudioList.SelectedIndex;
        if(audioMode is AudioMode.Microphone or AudioMode.Both && MicrophoneList.SelectedItem is null)
        {Error.Text=Services.Localization.T("source.micError");return;}
        // Releases the test capture before the dialog closes with a result.
        StopTest();
        Result=new RecordingOptions{Source=source,Quality=QualityList.SelectedIndex<0?Quality.Medium:QualityOptions[QualityList.SelectedIndex],
            Audio=audioMode,MicrophoneId=(MicrophoneList.SelectedItem as MicrophoneDevice)?.Id,
            MicrophoneVolume=(float)Volume.Value};
        DialogResult=true;
    }
    private void TestMic_Click(object sender,RoutedEventArgs e)
    {
        // A second click on the test button stops the running test.
        if(test is not null){StopTest();return;}
        try
        {
            // The test captures only the selected microphone. A failure to acquire it is reported
            // in Error and leaves no test running.
            test=audio.Acquire(new RecordingOptions{Audio=AudioMode.Microphone,
                MicrophoneId=(MicrophoneList.SelectedItem as MicrophoneDevice)?.Id});
            // The test runs for six seconds of MonotonicClock time; the meter timer checks this on
            // each tick.
            testEnd=MonotonicClock.Now+6;TestButton.Content=Services.Localization.T("source.stopTest");
            MicrophoneInfo.Text=Services.Localization.T("source.speak");timer.Start();
        }
        catch(Exception ex){Error.Text=ex.Message;}
    }
    private void StopTest()
    {
        // Can be called repeatedly: it stops the meter, disposes any lease and clears the
        // reference, which resets the toggle.
        timer.Stop();test?.Dispose();test=null;
        if(TestButton is not null)TestButton.Content=Services.Localization.T("source.testMic");
        if(Meter is not null)Meter.Value=0;
    }
    private void ApplyLanguage()
    {
        Title=Services.Localization.T("source.title");PrepareText.Text=Services.Localization.T("source.prepare");
        SelectText.Text=Services.Localization.T("source.select");KindWindow.Content=Services.Localization.T("source.window");
        KindRegion.Content=Services.Localization.T("source.region");KindTab.Content=Services.Localization.T("source.tab");
        KindFullscreen.Content=Services.Localization.T("source.fullscreen");SearchLabel.Text=Services.Localization.T("source.search");
        Search.ToolTip=Services.Localization.T("source.search");
        // Gives the search box an accessible name for screen readers, matching its label.
        System.Windows.Automation.AutomationProperties.SetName(Search,Services.Localization.T("source.search"));
        TabsTitle.Text=Services.Localization.T("source.tabs");ConnectButton.Content=Services.Localization.T("source.connect");
        RefreshTabsButton.Content=Services.Localization.T("source.refreshNow");TabsHelp.Text=Services.Localization.T("source.tabsHelp");
        WindowsTitle.Text=Services.Localization.T("source.windows");RefreshButton.Content=Services.Localization.T("source.refresh");
        RegionButton.Content=Services.Localization.T("source.draw");QualityText.Text=Services.Localization.T("source.videoQuality");
        AudioText.Text=Services.Localization.T("source.audio");MicrophoneText.Text=Services.Localization.T("source.microphone");
        TestButton.Content=Services.Localization.T("source.testMic");VolumeText.Text=Services.Localization.T("source.volume");
        CancelButton.Content=Services.Localization.T("source.cancel");SaveButton.Content=Services.Localization.T("source.save");
    }
}
