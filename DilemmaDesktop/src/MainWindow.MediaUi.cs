/*
 * Drives two areas of the main window: backing up or flashing MAKCU firmware, and the media
 * settings for preview sound, audio devices and rolling clip capture. Settings live in _uiSettings
 * and are written with UiSettingsStore.Save as the user changes them. While code fills controls
 * itself, _mediaUiLoading is set so the change handlers skip their work. The audio route is torn
 * down by StopMediaAudioRoute and rebuilt by EnsureMediaAudioRoute. The clip recorder exists only
 * while clipping is on and the runtime is running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using DilemmaRemotePlayHost;
using DilemmaDesktop.Makcu;
using DilemmaDesktop.Services;
namespace DilemmaDesktop;
public partial class MainWindow{private bool _mediaUiLoading;
 /// <summary>
 /// Rebuilds the port list and keeps the old selection only if that port is still listed, so a
 /// vanished port leaves nothing selected. _makcuUiLoading is cleared in finally even if GetPorts
 /// throws. The buttons are then re-gated for the new selection.
 /// </summary>
 private void RefreshMakcuFlashPorts(){if(MakcuFlashPortCombo==null)return;var previous=MakcuFlashPortCombo.SelectedItem as string;_makcuUiLoading=true;try{MakcuFlashPortCombo.Items.Clear();foreach(var port in MakcuFirmwareFlasher.GetPorts())MakcuFlashPortCombo.Items.Add(port);MakcuFlashPortCombo.SelectedItem=previous!=null&&MakcuFlashPortCombo.Items.Contains(previous)?previous:null;}finally{_makcuUiLoading=false;}UpdateMakcuFlashUi();}

private void MakcuFlashSelectionChanged(object sender,SelectionChangedEventArgs e)=>UpdateMakcuFlashUi();

/// <summary>
/// "Idle" means no runtime, no runtime action, and no MAKCU or flash work in progress. Flashing
/// also needs authentication and a selected port, while backup needs only a port. The board choice
/// is not checked here; PerformMakcuFlashAsync validates it.
/// </summary>
private void UpdateMakcuFlashUi(){if(MakcuFlashButton==null||MakcuFlashPortCombo==null||MakcuFlashRefreshButton==null)return;bool idle=!_runtimeRunning&&!_runtimeActionInProgress&&!_makcuBusy&&!_makcuFlashBusy;MakcuFlashButton.IsEnabled=idle&&_authenticated&&MakcuFlashPortCombo.SelectedItem is string;MakcuBackupButton.IsEnabled=idle&&MakcuFlashPortCombo.SelectedItem is string;MakcuFlashPortCombo.IsEnabled=idle;MakcuFlashBoardCombo.IsEnabled=idle;MakcuFlashRefreshButton.IsEnabled=idle;}

/// <summary>
/// Exceptions are handled inside PerformMakcuFlashAsync, so this async void handler does not
/// rethrow them.
/// </summary>
private async void MakcuBackup_Click(object sender,RoutedEventArgs e)=>await PerformMakcuFlashAsync(true);

private async void MakcuFlash_Click(object sender,RoutedEventArgs e)=>await PerformMakcuFlashAsync(false);

/// <summary>
/// Re-checks the idle and auth guards from UpdateMakcuFlashUi, since a click can arrive after state
/// changed. The board tag must be exactly "left" or "right". Setting _makcuFlashBusy before
/// SyncMakcuUi disables the controls for the whole run. Progress&lt;string&gt; is built here on the
/// UI thread, so its callbacks post back to it and may update MakcuFlashStatus. After flashing
/// LEFT, the follow-up text explains the RIGHT step; a RIGHT flash tells the user to exit BOOT; a
/// backup adds nothing. The finally block clears the busy flag and reloads ports whether the run
/// succeeded or failed.
/// </summary>
private async System.Threading.Tasks.Task PerformMakcuFlashAsync(bool backup){if(_runtimeRunning||_runtimeActionInProgress||_makcuBusy||_makcuFlashBusy||(!backup&&!_authenticated))return;if(MakcuFlashPortCombo.SelectedItem is not string port||MakcuFlashBoardCombo.SelectedItem is not ComboBoxItem item||item.Tag is not string board||(board!="left"&&board!="right"))return;string label=board=="left"?"LEFT - USB1":"RIGHT - USB3";string title=backup?"Back up MAKCU firmware":"Flash MAKCU firmware";string warning=backup?$"Back up MAKCU {label} on {port}?\n\nConnect ONLY this board to your PC in BOOT mode. A 4 MB read does not change flash contents.\n\nContinue?":$"Flash MAKCU {label} on {port}?\n\nDisconnect from console. Connect ONLY the selected board to your PC in BOOT mode. Do not disconnect during flashing or verification.\n\nContinue?";if(!ThemedMessageWindow.ShowQuestionTall(this,title,warning))return;_makcuFlashBusy=true;SyncMakcuUi();var progress=new Progress<string>(message=>{MakcuFlashStatus.Text=message;AppendUiLog("MAKCU: "+message);});try{string info=backup?await MakcuFirmwareFlasher.BackupAsync(board,port,progress):await MakcuFirmwareFlasher.FlashAsync(board,port,progress);MakcuFlashStatus.Text=backup?"Backup completed: "+info:"Flash and verification completed.";string next=!backup&&board=="left"?"\n\nTo flash RIGHT USB3 next: disconnect LEFT, hold BOOT on RIGHT while connecting it to your PC, refresh the ports, select RIGHT - USB3 and flash.":!backup?"\n\nExit BOOT mode and reconnect the board normally.":string.Empty;ThemedMessageWindow.ShowInfoTall(this,title,info+next);}catch(Exception ex){MakcuFlashStatus.Text="Operation failed: "+ex.Message;AppendUiLog("MAKCU firmware: "+ex);ThemedMessageWindow.ShowError(this,title,ex.Message);}finally{_makcuFlashBusy=false;RefreshMakcuFlashPorts();SyncMakcuUi();}}

/// <summary>
/// Normalises stored values before showing them. A duration outside 15/30/60/120/300 becomes 30
/// (for example 45 → 30), and an fps outside 15/30/60 becomes 30. Because _mediaUiLoading is set,
/// filling toggles, combos and the slider does not fire saves or route restarts.
/// </summary>
private void InitializeMediaUi()
{
    _mediaUiLoading=true;
    try
    {
        _uiSettings.ClipDurationSeconds=_uiSettings.ClipDurationSeconds is 15 or 30 or 60 or 120 or 300?_uiSettings.ClipDurationSeconds:30;
        _uiSettings.ClipFps=_uiSettings.ClipFps is 15 or 30 or 60?_uiSettings.ClipFps:30;
        // An empty or whitespace folder falls back to a subfolder of the user's Videos folder.
        if(string.IsNullOrWhiteSpace(_uiSettings.ClipFolder))_uiSettings.ClipFolder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),"Dilemma 2K Clips");
        SelectComboByTag(ClipDurationCombo,_uiSettings.ClipDurationSeconds.ToString());
        SelectComboByTag(ClipFpsCombo,_uiSettings.ClipFps.ToString());
        ClipOverlaysToggle.IsChecked=_uiSettings.ClipIncludeOverlays;
        ClipEnabledToggle.IsChecked=_uiSettings.ClipEnabled;
        ClipCaptureAudioToggle.IsChecked=_uiSettings.ClipIncludeCaptureAudio;
        ClipDesktopAudioToggle.IsChecked=_uiSettings.ClipIncludeDesktopAudio;
        ClipLocationText.Text=_uiSettings.ClipFolder;
        OutputSoundToggle.IsChecked=_uiSettings.OutputSoundEnabled;
        // Only the slider position is clamped; the stored percent is left as is, and
        // UpdatePreviewAudioIcon clamps it again when computing gain.
        PreviewVolumeSlider.Value=Math.Clamp(_uiSettings.OutputSoundVolumePercent,0,100);
        UpdatePreviewAudioIcon();
        UpdateClipAvailability();
        RefreshMediaAudioDeviceLists();
        RefreshMediaAudioSections();
    }
    finally{_mediaUiLoading=false;}
}

private void PreviewSurface_MouseEnter(object sender,System.Windows.Input.MouseEventArgs e)=>SetPreviewHoverVisible(true);

private void PreviewSurface_MouseLeave(object sender,System.Windows.Input.MouseEventArgs e)
{
    // Keeps the hover controls shown while the volume popup is open, so moving from the surface
    // into the popup does not hide them.
    if(PreviewVolumePopup?.IsOpen!=true)SetPreviewHoverVisible(false);
}

/// <summary>
/// Fades the hover controls over 150 ms. Hit testing is turned on at once when showing, but turned
/// off only once the fade-out completes. HoldEnd keeps the final opacity after the animation ends.
/// </summary>
private void SetPreviewHoverVisible(bool visible)
{
    if(PreviewHoverControls==null)return;
    if(visible)PreviewHoverControls.IsHitTestVisible=true;
    var animation=new System.Windows.Media.Animation.DoubleAnimation(visible?1:0,TimeSpan.FromMilliseconds(150)){FillBehavior=System.Windows.Media.Animation.FillBehavior.HoldEnd};
    if(!visible)animation.Completed+=(_,_)=>PreviewHoverControls.IsHitTestVisible=false;
    PreviewHoverControls.BeginAnimation(UIElement.OpacityProperty,animation);
}

private void OpenSoundSettings_Click(object sender,RoutedEventArgs e)
{
    RefreshMediaAudioSections();
    NavigateSettingsPage(SoundSettingsPage);
}

private void OpenClipSettings_Click(object sender,RoutedEventArgs e)=>NavigateSettingsPage(ClipSettingsPage);

private void BackToAppSettings_Click(object sender,RoutedEventArgs e)=>NavigateSettingsPage(SettingsRootPage);

private bool _mediaSettingsNavigating;

/// <summary>
/// Switches between the three settings pages with a fade-out and a slide-in.
/// _mediaSettingsNavigating drops any request made during a transition, and asking for the page
/// already shown does nothing. The origin is the first visible page; if none is visible, the
/// fade-out is skipped.
/// </summary>
private async void NavigateSettingsPage(StackPanel destination)
{
    if(_mediaSettingsNavigating)return;
    var origin=new[]{SettingsRootPage,SoundSettingsPage,ClipSettingsPage}.FirstOrDefault(p=>p.Visibility==Visibility.Visible);
    if(ReferenceEquals(origin,destination))return;
    _mediaSettingsNavigating=true;
    if(origin!=null)
    {
        // A fresh transform clears any offset left on the outgoing page.
        origin.RenderTransform=new System.Windows.Media.TranslateTransform();
        origin.BeginAnimation(UIElement.OpacityProperty,new System.Windows.Media.Animation.DoubleAnimation(1,0,TimeSpan.FromMilliseconds(95)));
        // The delay matches the 95 ms fade, so the page is collapsed only after it reaches zero
        // opacity.
        await System.Threading.Tasks.Task.Delay(95);
        origin.Visibility=Visibility.Collapsed;
        // Passing null removes the animation so the page's own opacity applies again; otherwise it
        // would stay at 0 the next time it is shown.
        origin.BeginAnimation(UIElement.OpacityProperty,null);
    }

    destination.Visibility=Visibility.Visible;
    // The incoming page starts 18 px to the right and slides to 0 while fading in over the same
    // 160 ms.
    destination.RenderTransform=new System.Windows.Media.TranslateTransform(18,0);
    var duration=TimeSpan.FromMilliseconds(160);
    destination.BeginAnimation(UIElement.OpacityProperty,new System.Windows.Media.Animation.DoubleAnimation(0,1,duration));
    ((System.Windows.Media.TranslateTransform)destination.RenderTransform).BeginAnimation(System.Windows.Media.TranslateTransform.XProperty,new System.Windows.Media.Animation.DoubleAnimation(18,0,duration));
    await System.Threading.Tasks.Task.Delay(160);
    // Clears the finished opacity animation and releases the navigation guard once the slide-in
    // delay has passed.
    destination.BeginAnimation(UIElement.OpacityProperty,null);
    _mediaSettingsNavigating=false;
}

/// <summary>
/// Shows the remote-play or capture-card sound section based on _setupMode. The playback device
/// combo is enabled only outside remote play and while output sound is on. The status text is
/// replaced only when no audio monitor is active.
/// </summary>
private void RefreshMediaAudioSections()
{
    if(CaptureSoundSettingsSection==null)return;
    bool remotePlay=_setupMode=="remote_play";
    CaptureSoundSettingsSection.Visibility=remotePlay?Visibility.Collapsed:Visibility.Visible;
    RemotePlaySoundSettingsSection.Visibility=remotePlay?Visibility.Visible:Visibility.Collapsed;
    OutputSoundToggle.Content="Output sound";
    OutputSoundToggle.Visibility=Visibility.Visible;
    CaptureAudioPlaybackCombo.IsEnabled=!remotePlay&&_uiSettings.OutputSoundEnabled;
    if(_audioMonitor==null)AudioRouteStatus.Text=remotePlay?"Remote Play audio uses its own decoder; enabled clip audio is recorded directly.":"Native capture-card sound works independently of the script. Clip audio is optional.";
}

private void RefreshAudioDevices_Click(object sender,RoutedEventArgs e)=>RefreshMediaAudioDeviceLists();

private void RefreshMediaAudioDeviceLists()
{
    // The prior flag is saved and restored instead of reset, so a call from InitializeMediaUi
    // stays in loading mode until that method's finally.
    bool previousLoading=_mediaUiLoading;_mediaUiLoading=true;
    try
    {
        var input=new List<DilemmaDesktop.Media.AudioDeviceChoice>{new("auto","Auto-detect capture audio")};
        // A sentinel "auto" entry comes first. A stored id not found among the devices falls back
        // to index 0.
        input.AddRange(DilemmaDesktop.Media.CaptureAudioMonitor.Enumerate(NAudio.CoreAudioApi.DataFlow.Capture));CaptureAudioSourceCombo.ItemsSource=input;CaptureAudioSourceCombo.SelectedItem=input.FirstOrDefault(d=>d.Id==_uiSettings.CaptureAudioSourceId)??input[0];
        var output=new List<DilemmaDesktop.Media.AudioDeviceChoice>{new("default","Default Windows Output")};
        // Same pattern for playback devices, with "default" as the fallback entry.
        output.AddRange(DilemmaDesktop.Media.CaptureAudioMonitor.Enumerate(NAudio.CoreAudioApi.DataFlow.Render));CaptureAudioPlaybackCombo.ItemsSource=output;CaptureAudioPlaybackCombo.SelectedItem=output.FirstOrDefault(d=>d.Id==_uiSettings.CaptureAudioPlaybackId)??output[0];
    }
    catch(Exception ex){AudioRouteStatus.Text="Audio devices: "+ex.Message;}
    finally{_mediaUiLoading=previousLoading;}
}

/// <summary>
/// Persists the output sound switch and restarts the audio route. In remote play the value is
/// mirrored to RemotePlaySoundToggle. If that toggle's change reaches
/// SyncRemotePlayOutputSoundToPreview, it stops at the equality check because the setting already
/// matches.
/// </summary>
private void OutputSoundToggle_Changed(object sender,RoutedEventArgs e)
{
    if(_mediaUiLoading||_loading)return;
    _uiSettings.OutputSoundEnabled=OutputSoundToggle.IsChecked==true;
    UiSettingsStore.Save(_uiSettings);
    UpdatePreviewAudioIcon();
    if(_setupMode=="remote_play")RemotePlaySoundToggle.IsChecked=_uiSettings.OutputSoundEnabled;
    CaptureAudioPlaybackCombo.IsEnabled=_uiSettings.OutputSoundEnabled&&_setupMode!="remote_play";
    RestartMediaAudioRoute();
}

/// <summary>
/// Mirrors the remote-play sound toggle into the preview toggle. The loading flag around IsChecked
/// stops OutputSoundToggle_Changed from saving and restarting a second time.
/// </summary>
private void SyncRemotePlayOutputSoundToPreview()
{
    if(_setupMode!="remote_play"||OutputSoundToggle==null||RemotePlaySoundToggle==null)return;
    bool enabled=RemotePlaySoundToggle.IsChecked==true;
    if(_uiSettings.OutputSoundEnabled==enabled)return;
    _uiSettings.OutputSoundEnabled=enabled;
    bool previousLoading=_mediaUiLoading;_mediaUiLoading=true;
    try{OutputSoundToggle.IsChecked=enabled;}finally{_mediaUiLoading=previousLoading;}
    UiSettingsStore.Save(_uiSettings);
    UpdatePreviewAudioIcon();
    RestartMediaAudioRoute();
}

/// <summary>
/// The mute slash shows when sound is off or volume is 0. Gain is the clamped percent over 100, so
/// 75 gives 0.75, while sound off gives 0 even at 80%. The gain goes to both the capture monitor
/// and the remote-play PCM bus.
/// </summary>
private void UpdatePreviewAudioIcon()
{
    if(PreviewSoundButton==null)return;
    PreviewSoundMuteSlash.Visibility=_uiSettings.OutputSoundEnabled&&_uiSettings.OutputSoundVolumePercent>0?Visibility.Collapsed:Visibility.Visible;
    PreviewSoundButton.ToolTip=_uiSettings.OutputSoundEnabled&&_uiSettings.OutputSoundVolumePercent>0?"Mute playback":"Unmute playback";
    float gain=_uiSettings.OutputSoundEnabled?Math.Clamp(_uiSettings.OutputSoundVolumePercent,0,100)/100f:0f;
    _audioMonitor?.SetPlaybackVolume(gain);
    RemotePlayPcmBus.PlaybackGain=gain;
}

private void PreviewAudioHover_MouseEnter(object sender,System.Windows.Input.MouseEventArgs e)
{
    // Bumping the version cancels any close already scheduled by SchedulePreviewVolumeClose.
    _previewVolumeHoverVersion++;
    PreviewVolumePopup.IsOpen=true;
    SetPreviewHoverVisible(true);
}

private void PreviewAudioHover_MouseLeave(object sender,System.Windows.Input.MouseEventArgs e)=>SchedulePreviewVolumeClose();

private void PreviewVolumePopup_MouseEnter(object sender,System.Windows.Input.MouseEventArgs e)
{
    _previewVolumeHoverVersion++;
    SetPreviewHoverVisible(true);
}

private void PreviewVolumePopup_MouseLeave(object sender,System.Windows.Input.MouseEventArgs e)=>SchedulePreviewVolumeClose();

private void PreviewVolumeSlider_PreviewMouseLeftButtonUp(object sender,System.Windows.Input.MouseButtonEventArgs e)
{
    // Persists on mouse release, because ValueChanged updates the volume only in memory.
    UiSettingsStore.Save(_uiSettings);
    SchedulePreviewVolumeClose();
}

/// <summary>
/// Closes the volume popup after 325 ms. It closes only if no newer enter or leave bumped the
/// version, the pointer is off the button group and the popup, and the slider is not captured by a
/// drag. The volume is saved on close.
/// </summary>
private async void SchedulePreviewVolumeClose()
{
    int hoverVersion=++_previewVolumeHoverVersion;
    await System.Threading.Tasks.Task.Delay(325);
    if(hoverVersion!=_previewVolumeHoverVersion||PreviewAudioHoverGroup.IsMouseOver||PreviewVolumePopupSurface.IsMouseOver||PreviewVolumeSlider.IsMouseCaptureWithin)return;
    PreviewVolumePopup.IsOpen=false;
    if(!PreviewHoverControls.IsMouseOver)SetPreviewHoverVisible(false);
    UiSettingsStore.Save(_uiSettings);
}

private void PreviewSound_Click(object sender,RoutedEventArgs e)
{
    // If sound is on but volume is 0, unmuting sets the slider to 50; otherwise the click flips
    // the output sound toggle.
    if(_uiSettings.OutputSoundEnabled&&_uiSettings.OutputSoundVolumePercent==0)PreviewVolumeSlider.Value=50;
    else OutputSoundToggle.IsChecked=!_uiSettings.OutputSoundEnabled;
}

private void PreviewVolumeSlider_ValueChanged(object sender,RoutedPropertyChangedEventArgs<double> e)
{
    if(_uiSettings==null||_mediaUiLoading||_loading)return;
    // Rounds the slider value, so 49.6 becomes 50. A value equal to the stored percent is ignored.
    int percent=(int)Math.Round(e.NewValue);
    if(_uiSettings.OutputSoundVolumePercent==percent)return;
    _uiSettings.OutputSoundVolumePercent=percent;
    UpdatePreviewAudioIcon();
}

private void CaptureAudioSource_Changed(object sender,SelectionChangedEventArgs e)
{
    // Type-checking SelectedItem also filters out the null selection seen while ItemsSource is
    // being replaced.
    if(_mediaUiLoading||_loading||CaptureAudioSourceCombo.SelectedItem is not DilemmaDesktop.Media.AudioDeviceChoice choice)return;
    _uiSettings.CaptureAudioSourceId=choice.Id;UiSettingsStore.Save(_uiSettings);RestartMediaAudioRoute();
}

private void CaptureAudioPlayback_Changed(object sender,SelectionChangedEventArgs e)
{
    if(_mediaUiLoading||_loading||CaptureAudioPlaybackCombo.SelectedItem is not DilemmaDesktop.Media.AudioDeviceChoice choice)return;
    _uiSettings.CaptureAudioPlaybackId=choice.Id;UiSettingsStore.Save(_uiSettings);RestartMediaAudioRoute();
}

/// <summary>
/// Reads every clip control on each change. routingChanged compares the audio toggles with the old
/// settings before they are overwritten.
/// </summary>
private void ClipSettings_Changed(object sender,RoutedEventArgs e)
{
    if(_mediaUiLoading||_loading)return;
    if(int.TryParse(SelectedTag(ClipDurationCombo),out int duration))_uiSettings.ClipDurationSeconds=Math.Clamp(duration,1,300);
    if(int.TryParse(SelectedTag(ClipFpsCombo),out int fps))_uiSettings.ClipFps=Math.Clamp(fps,15,60);
    _uiSettings.ClipIncludeOverlays=ClipOverlaysToggle.IsChecked==true;
    bool routingChanged=_uiSettings.ClipIncludeCaptureAudio!=(ClipCaptureAudioToggle.IsChecked==true)||
        _uiSettings.ClipIncludeDesktopAudio!=(ClipDesktopAudioToggle.IsChecked==true);
    _uiSettings.ClipIncludeCaptureAudio=ClipCaptureAudioToggle.IsChecked==true;
    _uiSettings.ClipIncludeDesktopAudio=ClipDesktopAudioToggle.IsChecked==true;
    bool enabled=ClipEnabledToggle.IsChecked==true;bool changed=_uiSettings.ClipEnabled!=enabled;_uiSettings.ClipEnabled=enabled;
    DilemmaDesktop.Services.UiSettingsStore.Save(_uiSettings);
    _clipRecorder?.SetFps(_uiSettings.ClipFps);
    // With clipping on, the preview rate is raised to at least the clip fps; for example preview
    // 30 and clip 60 gives 60.
    _api.SetPreviewRefreshRate(_uiSettings.ClipEnabled?Math.Max(_previewRefreshRate,_uiSettings.ClipFps):_previewRefreshRate);
    _api.SetRawClipEnabled(_uiSettings.ClipEnabled&&!_uiSettings.ClipIncludeOverlays);
    // When enabled changes, RefreshMediaRuntime ends in EnsureMediaAudioRoute, so a separate
    // restart is done only for routing-only changes.
    if(routingChanged&&!changed)RestartMediaAudioRoute();
    if(changed)
    {
        // Disabling disposes the recorder here, before RefreshMediaRuntime runs.
        if(!enabled){_clipRecorder?.Dispose();_clipRecorder=null;}
        RefreshMediaRuntime(_runtimeRunning);
        RefreshMediaAudioSections();
    }
    UpdateClipAvailability();
    UpdateClipHotkeyRegistration();
}

private void UpdateClipAvailability()
{
    // The clip button stays disabled while a save is in progress.
    if(ClipHotkeyButton!=null)ClipHotkeyButton.IsEnabled=_uiSettings.ClipEnabled;
    if(PreviewClipButton!=null)
    {
        PreviewClipButton.IsEnabled=_uiSettings.ClipEnabled&&!_clipSaving;
        PreviewClipButton.ToolTip=_uiSettings.ClipEnabled?"Save the most recent video (with audio only if enabled)":"Enable clipping under Clip Settings first";
    }
}

private void ChooseClipLocation_Click(object sender,RoutedEventArgs e)
{
    var dialog=new OpenFolderDialog{Title="Choose Dilemma 2K clip folder"};
    // The dialog starts in the current folder only if it still exists. Cancelling leaves the
    // setting unchanged.
    if(Directory.Exists(_uiSettings.ClipFolder))dialog.InitialDirectory=_uiSettings.ClipFolder;
    if(dialog.ShowDialog(this)!=true)return;
    _uiSettings.ClipFolder=dialog.FolderName;ClipLocationText.Text=dialog.FolderName;
    DilemmaDesktop.Services.UiSettingsStore.Save(_uiSettings);
}

private async void PreviewClip_Click(object sender,RoutedEventArgs e)
{
    if(!_uiSettings.ClipEnabled)
    {
        AppendUiLog("Clipping is disabled. Enable it under Clip Settings first.");
        return;
    }
    // Without a recorder there is no rolling buffer to save. _clipSaving blocks a second save
    // while one is running.
    if(_clipSaving||_clipRecorder==null)
    {
        AppendUiLog("Clip: start a capture/script first to build the rolling buffer.");
        return;
    }
    _clipSaving=true;PreviewClipButton.IsEnabled=false;
    try
    {
        // SaveAsync returns the file path, the frame count, and whether any audio made it into the
        // clip.
        var (path,frames,included)=await _clipRecorder.SaveAsync(_uiSettings.ClipFolder,_uiSettings.ClipDurationSeconds,_uiSettings.ClipFps);
        bool includeAudio=_uiSettings.ClipIncludeCaptureAudio||_uiSettings.ClipIncludeDesktopAudio;
        string audio=!includeAudio?"video only (audio recording off)":(included?"with audio":"no audio received");
        AppendUiLog($"Clip saved: {path} ({frames} frames, {audio}).");
        // Audio was requested but none arrived, so the user is pointed to the endpoint selection.
        if(includeAudio&&!included)AudioRouteStatus.Text="Clip saved without audio: verify the selected audio endpoint under Sound Settings.";
    }
    catch(Exception ex){AppendUiLog("Clip failed: "+ex.Message);}
    finally{_clipSaving=false;UpdateClipAvailability();}
}

/// <summary>
/// Creates the recorder only when clipping is on, the runtime is running and none exists yet.
/// Recorder errors are forwarded to QueueUiLog. When clipping is off, the route is stopped and the
/// recorder disposed. Every path ends by ensuring the audio route.
/// </summary>
private void RefreshMediaRuntime(bool running)
{
    _api.SetRawClipEnabled(_uiSettings.ClipEnabled&&!_uiSettings.ClipIncludeOverlays);
    if(_uiSettings.ClipEnabled&&running&&_clipRecorder==null)
    {
        _clipRecorder=new DilemmaDesktop.Media.RollingClipRecorder();
        _clipRecorder.SetFps(_uiSettings.ClipFps);
        _clipRecorder.Error+=message=>QueueUiLog(message);
        _api.SetPreviewRefreshRate(Math.Max(_previewRefreshRate,_uiSettings.ClipFps));
        StartPreviewWorker();
    }
    if(!_uiSettings.ClipEnabled&&_clipRecorder!=null)
    {
        StopMediaAudioRoute();
        _clipRecorder.Dispose();
        _clipRecorder=null;
    }

    EnsureMediaAudioRoute();
}

private void RestartMediaAudioRoute()
{
    // Stop first, so Ensure builds from the current settings rather than keeping the previous
    // route.
    StopMediaAudioRoute();
    EnsureMediaAudioRoute();
}

private void StopMediaAudioRoute()
{
    // Unsubscribes from remote PCM only once, tracked by _remotePcmSubscribed.
    if(_remotePcmSubscribed)
    {
        RemotePlayPcmBus.AudioDecoded-=OnRemotePlayPcm;
        _remotePcmSubscribed=false;
    }
    // Fields are cleared before Dispose, so the rest of the window sees no monitor even if Dispose
    // throws. That exception is swallowed so teardown continues to the clip monitor.
    var monitor=_audioMonitor;
    _audioMonitor=null;
    _activeAudioRoute=string.Empty;
    try{monitor?.Dispose();}catch{}

    var clipAudioMonitor=_desktopClipAudioMonitor;
    _desktopClipAudioMonitor=null;
    try{clipAudioMonitor?.Dispose();}catch{}
}
}
