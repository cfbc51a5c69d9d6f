/*
 * The settings window runs the shell's actions through callbacks that its creator passes in. The
 * constructor stores those callbacks, fills the read-only info fields and copies the saved profile
 * settings into the controls. The change handlers write user edits back to ProfileSettings. The
 * approved-site list is fetched as JSON when the window loads and on each refresh, then rebuilt as
 * rows with revoke buttons. The action buttons call their callbacks and report progress or errors
 * in ActionStatus.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;

namespace SolneRen;

public partial class SettingsWindow
{
    public SettingsWindow(Action? wallet=null, Func<Task>? cloudLogin=null, Action? session=null, Action? verify=null, Action? bridgeTest=null, Func<Task>? disconnectAll=null, Func<Task<string>>? approvedSites=null, Func<string, Task>? revokeSite=null){InitializeComponent();openWallet=wallet;this.cloudLogin=cloudLogin;openSession=session;verifyMain=verify;this.bridgeTest=bridgeTest;
        this.disconnectAll=disconnectAll;this.approvedSites=approvedSites;this.revokeSite=revokeSite;
        var version=System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString()??"unknown";VersionText.Text="QuaraRia PC Shell "+version;
        // Querying the runtime version can throw. The message is then shown in place of a version
        // so the window still opens.
        try{RuntimeText.Text=CoreWebView2Environment.GetAvailableBrowserVersionString();}catch(Exception ex){RuntimeText.Text="不可用 · "+ex.Message;}
        DataText.Text=AppPaths.Root;LogText.Text=AppPaths.FilePath("poc.log");
        var shared=ProfileSettings.SharedHostProfile;
        // Assigning IsChecked below can fire the change handlers. They return early while this
        // flag is set, so loading does not write the same values back.
        settingsLoading=true;
        SharedProfileRadio.IsChecked=shared;
        IndependentProfileRadio.IsChecked=!shared;
        AllowOfflineCheck.IsChecked=ProfileSettings.AllowOfflineSiteSession;
        StrictMainHashCheck.IsChecked=ProfileSettings.StrictMainHash;
        settingsLoading=false;
        // The approved list is loaded from the Loaded event because a constructor cannot await.
        // The bridge test button is hidden whether or not a callback was given.
        UpdateProfileModeNote();BridgeTestButton.Visibility=Visibility.Collapsed;Loaded+=async(_,_)=>await RefreshApprovedAsync();}

    /// <summary>
    /// This reads which radio is checked rather than using the sender, so a radio being unchecked
    /// never stores the wrong mode.
    /// </summary>
    private void ProfileMode_Checked(object sender,RoutedEventArgs e)
    {
        if(settingsLoading)return;
        if(SharedProfileRadio.IsChecked==true)
            ProfileSettings.SetSharedHostProfile(true);
        else if(IndependentProfileRadio.IsChecked==true)
            ProfileSettings.SetSharedHostProfile(false);
        UpdateProfileModeNote();
    }

    private void AllowOffline_Changed(object sender,RoutedEventArgs e)
    {
        if(settingsLoading)return;
        // IsChecked==true turns an indeterminate (null) state into false.
        ProfileSettings.SetAllowOfflineSiteSession(AllowOfflineCheck.IsChecked==true);
    }

    private void StrictMainHash_Changed(object sender,RoutedEventArgs e)
    {
        if(settingsLoading)return;
        ProfileSettings.SetStrictMainHash(StrictMainHashCheck.IsChecked==true);
    }

    private void UpdateProfileModeNote()
    {
        // Skips the update if the note element is not yet assigned, which can happen when a
        // handler runs before XAML loading finishes.
        if(ProfileModeNote==null)return;
        ProfileModeNote.Text=SharedProfileRadio.IsChecked==true
            ? "快速模式：对之后打开的站点窗口生效；同 host 窗口共享 Cookie/Cache，跨 host 仍隔离。"
            : "独立模式：对之后打开的站点窗口生效；每个窗口独立 Cookie/Cache，隔离更强但冷启动更慢。";
    }

    private async void RefreshApproved_Click(object sender,RoutedEventArgs e)
    {
        await RefreshApprovedAsync();
    }

    /// <summary>
    /// Does nothing when no callback was given. Old rows stay visible during the await and are
    /// cleared only once the JSON arrives.
    /// </summary>
    private async Task RefreshApprovedAsync()
    {
        if(approvedSites==null)return;
        // Any exception from the callback, from parsing, or from a non-string origin (GetString
        // throws) lands in the catch, which replaces the whole list with one error line.
        try
        {
            var json=await approvedSites();
            ApprovedList.Children.Clear();
            // A null result shows a hint to open the wallet page and refresh, instead of a list.
            if(json==null)
            {
                ApprovedList.Children.Add(new TextBlock{Text="钱包页尚未打开。打开钱包页后点“刷新”。",Foreground=new SolidColorBrush((Color)ColorConverter.ConvertFromString("#7e8f85")),FontFamily=new FontFamily("Consolas"),FontSize=10,TextWrapping=TextWrapping.Wrap});
                return;
            }
            using var doc=JsonDocument.Parse(json);
            int count=0;
            // A root that is not an array adds no rows, so the empty message is shown.
            if(doc.RootElement.ValueKind==JsonValueKind.Array)
            foreach(var item in doc.RootElement.EnumerateArray())
            {
                var origin=item.TryGetProperty("origin",out var o)?(o.GetString()??""):"";
                // Entries with a missing or empty origin are skipped and not counted.
                if(origin.Length==0)continue;
                string exp="—";
                // Expiry is read as Unix milliseconds and shown as a local date. A missing expiry,
                // or one that is not a whole number, such as 1.5, keeps the dash.
                if(item.TryGetProperty("expiry",out var expiry)&&expiry.TryGetInt64(out var ms))
                {
                    var dt=DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime();
                    exp=dt.ToString("yyyy-MM-dd");
                }
                var row=new DockPanel{Margin=new Thickness(0,3,0,3)};
                var revoke=new Button{Content="撤销",Padding=new Thickness(8,2,8,2),FontSize=10,Margin=new Thickness(8,0,0,0)};
                // Each handler captures its own row's origin. Disabling the button blocks repeat
                // clicks. On success the whole list is rebuilt, even when no revoke callback
                // exists.
                revoke.Click+=async(_,_)=>
                {
                    revoke.IsEnabled=false;
                    try{if(revokeSite!=null)await revokeSite(origin);await RefreshApprovedAsync();}
                    catch(Exception ex)
                    {
                        ActionStatus.Text="撤销失败："+ex.Message;
                    }
                };
                // The button is docked right. The text added after it becomes the last child, so
                // it fills the remaining width and is trimmed with an ellipsis.
                DockPanel.SetDock(revoke,Dock.Right);
                row.Children.Add(revoke);
                row.Children.Add(new TextBlock{Text=origin+"  ·  到期 "+exp,Foreground=Brushes.LightGray,FontFamily=new FontFamily("Consolas"),FontSize=10,TextTrimming=TextTrimming.CharacterEllipsis,VerticalAlignment=VerticalAlignment.Center});
                ApprovedList.Children.Add(row);
                count++;
            }
            if(count==0)ApprovedList.Children.Add(new TextBlock{Text="暂无已授权站点。",Foreground=Brushes.Gray,FontFamily=new FontFamily("Consolas"),FontSize=10});
        }
        catch(Exception ex){ApprovedList.Children.Clear();ApprovedList.Children.Add(new TextBlock{Text="读取授权列表失败："+ex.Message,Foreground=Brushes.Salmon,FontFamily=new FontFamily("Consolas"),FontSize=10,TextWrapping=TextWrapping.Wrap});}
    }
    private void OpenData_Click(object sender,RoutedEventArgs e)=>OpenFolder(AppPaths.Root);
    private void OpenLog_Click(object sender,RoutedEventArgs e)
    {
        var path=AppPaths.FilePath("poc.log");
        // An existing log opens in its associated application through the shell. Otherwise the
        // data folder opens instead.
        try{if(File.Exists(path))Process.Start(new ProcessStartInfo(path){UseShellExecute=true});else OpenFolder(AppPaths.Root);}
        catch(Exception ex){MessageBox.Show(this,ex.Message,"打开日志失败");}
    }
    /// <summary>
    /// Failures to launch the file explorer are ignored silently.
    /// </summary>
    private static void OpenFolder(string path){try{Process.Start(new ProcessStartInfo("explorer.exe",path){UseShellExecute=true});}catch{}}
    /// <summary>
    /// The four displayed info fields are copied in one text block. Clipboard errors are ignored.
    /// </summary>
    private void CopyInfo_Click(object sender,RoutedEventArgs e){try{Clipboard.SetText($"QuaraRia PC Shell\r\n{VersionText.Text}\r\nWebView2: {RuntimeText.Text}\r\nData: {DataText.Text}\r\nLog: {LogText.Text}");}catch{}}
    private void Wallet_Click(object sender,RoutedEventArgs e)=>openWallet?.Invoke();
    private async void CloudLogin_Click(object sender,RoutedEventArgs e)
    {
        // Without a callback the click does nothing and the status is left unchanged.
        if(cloudLogin==null)return;
        ActionStatus.Text="正在打开云同步登录…";
        try{await cloudLogin();ActionStatus.Text="云同步登录已触发，请按钱包提示操作。";}
        catch(Exception ex){ActionStatus.Text="云同步登录失败："+ex.Message;}
    }
    private void Session_Click(object sender,RoutedEventArgs e)=>openSession?.Invoke();
    private void Verify_Click(object sender,RoutedEventArgs e)=>verifyMain?.Invoke();
    private void BridgeTest_Click(object sender,RoutedEventArgs e)=>bridgeTest?.Invoke();
    private async void DisconnectAll_Click(object sender,RoutedEventArgs e)
    {
        // Same pattern as cloud login: the status is set before awaiting, then replaced with a
        // success or failure message.
        if(disconnectAll==null)return;
        ActionStatus.Text="正在断开全部钱包…";
        try{await disconnectAll();ActionStatus.Text="全部钱包、站点钱包会话与云同步 Cookie 已断开。";}
        catch(Exception ex){ActionStatus.Text="断开失败："+ex.Message;}
    }
    private void Close_Click(object sender,RoutedEventArgs e)=>Close();
    private void Legal_Click(object sender,RoutedEventArgs e)
    {
        // The legal text opens as a modal dialog owned by this window, so it blocks this window
        // until closed.
        try{new LegalWindow{Owner=this}.ShowDialog();}
        catch(Exception ex){ActionStatus.Text="打开法律文本失败："+ex.Message;}
    }
    private async void CheckUpdate_Click(object sender,RoutedEventArgs e)
    {
        try
        {
            ActionStatus.Text="正在检查签名更新清单…";
            var result=await UpdateChecker.CheckAsync();
            // If the window was closed during the network await, it stops here instead of updating
            // hidden controls.
            if(!IsVisible)return;
            ActionStatus.Text=result.Error==null?$"当前 {result.CurrentVersion} · 最新 {result.LatestVersion}":result.Error;
            // The dialog appears only when there is no error and a newer version exists.
            if(result.Error!=null||!result.HasUpdate)return;
            var notes=string.IsNullOrWhiteSpace(result.Notes)?"发现新版本。":result.Notes;
            // No is the default button. The download page opens only on Yes, and the status
            // reports it if opening fails.
            if(MessageBox.Show(this,$"{notes}\n\n版本：{result.LatestVersion}\nZIP SHA-256：{result.Sha256}\n\n将打开官方下载页；应用不会自动下载或安装。","发现新版本 "+result.LatestVersion,MessageBoxButton.YesNo,MessageBoxImage.Information,MessageBoxResult.No)==MessageBoxResult.Yes&&!UpdateChecker.OpenDownload(result.DownloadUrl))ActionStatus.Text="无法打开下载页，请手动访问官方下载地址。";
        }
        catch(Exception ex){ActionStatus.Text="检查更新失败："+ex.Message;}
    }
}
