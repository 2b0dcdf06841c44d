/*
 * Drives a two-sided player window: each side gets a cast URI, a PushServer instance sends it on
 * to a fixed local UDP address with a chosen delay, and a VLC control plays that address. The
 * constructor maps the XAML controls into per-side arrays, creates the VLC players, then starts
 * the pushers and both UPnP servers; Window_Loaded tries the saved sign-in. A new cast flows
 * through UpdateUri, which stops the player; a pool thread then stops the old pusher and restarts
 * it through StartDelayPlay, and startMemberAd starts playing the local address. Each public
 * member pairs a To-prefixed worker holding the logic with a wrapper that marshals it onto the
 * Dispatcher, and the getters return 0 or TimeSpan.Zero when that Dispatcher call fails.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Vlc.DotNet.Core;
using Vlc.DotNet.Wpf;

namespace PeldaVio
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// Two sides, index 0 and 1, each played from its own pusher. The DLNA servers and the pusher
    /// call in from native threads and VideoTaskServer from the thread pool, so each member they
    /// call runs on the UI thread through the Dispatcher.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The longest delay in seconds the pusher keeps; VideoTaskServer searches 120 s either
        /// side of the expected position.
        /// </summary>
        public static int MaxDelay1s = 120;

        // 热点投屏打开时，不接收其他投屏
        public bool hotPlayFlag = false;
        /// <summary>
        /// Source URI last cast to each side; ToStartDelayPlay hands it to the pusher when the side
        /// restarts.
        /// </summary>
        public string[] vlcUri = new string[2];
        /// <summary>
        /// Delay per side in tenths of a second, applied to the pusher each time the side restarts;
        /// ToUpdateUri does not reset it, so it carries over to the next cast.
        /// </summary>
        public int[] liveDelay100Ms = new int[2];
        /// <summary>
        /// Live flag of each side's current cast, stored by ToUpdateUri.
        /// </summary>
        public bool[] liveFlag = new bool[2];

        // Each side's pusher writes to its own address on this machine, where its player reads it.
        private static readonly string[] pushUri = { "udp://127.0.0.1:30100", "udp://127.0.0.1:30101" };
        /// <summary>
        /// The '@' form makes VLC listen on the address instead of sending to it; playUri[i] pairs
        /// with pushUri[i].
        /// </summary>
        private static readonly string[] playUri = { "udp://@127.0.0.1:30100", "udp://@127.0.0.1:30101" };

        // 1播放，2暂停，30推流异常
        private int[] playStatus = new int[2];
        // The panel shows the membership notice, so a click goes to the purchase page.
        private bool[] memberNoticeFlag = new bool[2];

        /// <summary>
        /// Per-side control arrays; index 0 and 1 map to the XAML controls ending in 0 and 1.
        /// </summary>
        private VlcControl[] vlcPlayer;
        private Label[] titleLabel;
        private Button[] delayBtn;
        private Label[] panelLabel;

        /// <summary>
        /// Started in the constructor and stopped in Window_Closed.
        /// </summary>
        private UPnpServer1 upnpServer1;
        private UPnpServer2 upnpServer2;

        public MainWindow()
        {
            InitializeComponent();

            // The arrays are built before any server starts, because the servers' callbacks index
            // them.
            vlcPlayer = new VlcControl[] { vlc_player0, vlc_player1 };
            titleLabel = new Label[] { title_label0, title_label1 };
            delayBtn = new Button[] { delay_btn0, delay_btn1 };
            panelLabel = new Label[] { panel_label0, panel_label1 };

            // Native VLC libraries load from a libvlc folder beside the executable; Player(index)
            // only works after CreatePlayer has run for that control.
            DirectoryInfo vlcLibDirectory = new DirectoryInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libvlc"));
            foreach (VlcControl player in vlcPlayer)
            {
                player.SourceProvider.CreatePlayer(vlcLibDirectory);
            }

            // MachineUtils.Init comes before anything that can post, since MemberServer's posts
            // read its serial numbers; the pushers are set up before the servers that feed them
            // casts.
            MachineUtils.Init();
            PushServer.InitServer(this);

            upnpServer1 = new UPnpServer1(this);
            upnpServer1.StartThread();
            upnpServer2 = new UPnpServer2(this);
            upnpServer2.StartThread();
        }

        /// <summary>
        /// Index must be 0 or 1; any other value throws IndexOutOfRangeException.
        /// </summary>
        private VlcMediaPlayer Player(int index)
        {
            return vlcPlayer[index].SourceProvider.MediaPlayer;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The window handle exists only once the window is shown, so these calls belong in
            // Loaded rather than the constructor.
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            int color = 2;
            //启用窗口深色模式
            WIN32Interop.UseDarkMode(hwnd, true);
            //设置窗口的边框是深色的
            WIN32Interop.SetTitleBkColor(hwnd, color);

            // Nobody has signed in: reopen with the saved login; only when that fails, send the
            // not-signed-in info and ask for a new sign-in.
            if (!MemberServer.GetInstance().ServerEnable)
            {
                // The handler may run on a pool thread, which ShowUserLogin handles; a successful
                // re-login needs nothing more here.
                MemberServer.GetInstance().AppReLogin(new MemberServer.ValueReturnedHandler(value =>
                {
                    if (!value)
                    {
                        MemberServer.GetInstance().SendNooneLoginInfo();
                        ShowUserLogin();
                    }
                }));
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // The servers stop before the pushers exit, so no new cast reaches a pusher being shut
            // down.
            upnpServer1.Stop();
            upnpServer2.Stop();
            PushServer.GetInstance(0).Exit();
            PushServer.GetInstance(1).Exit();
        }

        private void ToShowUserLogin()
        {
            try
            {
                UserLogin userLogin = new UserLogin();
                // Owned by this window, so it stays above it.
                userLogin.Owner = this;
                userLogin.ShowDialog();
            }
            catch { }
        }

        private delegate void ShowUserLoginCallback();
        private void ShowUserLogin()
        {
            // From another thread, Dispatcher.Invoke runs the dialog on the UI thread and holds
            // the calling thread until it closes.
            if (!this.Dispatcher.CheckAccess())
            {
                try
                {
                    ShowUserLoginCallback theCallback = new ShowUserLoginCallback(ToShowUserLogin);
                    this.Dispatcher.Invoke(theCallback);
                }
                catch { }
            }
            else
            {
                ToShowUserLogin();
            }
        }

        private void login_btn_Click(object sender, RoutedEventArgs e)
        {
            // Signed in means a user id is set; the button then opens the user page instead of the
            // sign-in dialog.
            if (MemberServer.GetInstance().ServerEnable)
            {
                ConstServerUrl.GoToUserPage();
            }
            else
            {
                ShowUserLogin();
            }
        }

        private void panel_label_Click(object sender, MouseButtonEventArgs e)
        {
            // The sender is one of the panel labels, so IndexOf gives its side; clicks act only
            // while that side shows the membership notice.
            if (memberNoticeFlag[Array.IndexOf(panelLabel, sender)])
            {
                ConstServerUrl.GoToBuyMember(0);
            }
        }

        private void hot_play_btn_Click(object sender, RoutedEventArgs e)
        {
            // Only fromDevice is sent, with no data field.
            Dictionary<string, string> dic = new Dictionary<string, string>();
            dic.Add("fromDevice", "1");

            HttpClientUtil httpRequest = new HttpClientUtil();
            // Attached before the post starts, so the reply cannot arrive first.
            httpRequest.HttpClientResponseHandler += hot_play_result;
            httpRequest.CreatePostHttpResponse(ConstServerUrl.GET_HOT_PLAY_LIST, dic, 20000, null, Encoding.UTF8, null);
        }

        /// <summary>
        /// Runs on a pool thread; every dialog it opens goes through the Dispatcher.
        /// </summary>
        private void hot_play_result(object sender, HttpClientResponseEventArgs events)
        {
            // If the request itself fails, nothing is shown.
            if (events.SuccessFlag)
            {
                try
                {
                    HttpWebResponse response = events.Response;
                    // Status is checked before reading, because an error response also arrives
                    // here with SuccessFlag true.
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        String str = "";
                        using (StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                        {
                            str = sr.ReadToEnd();
                        }

                        // Expects a JSON body with success, data and msg fields; data is encrypted
                        // text that decrypts to another JSON object for PlayHot.
                        JObject jsonData = JObject.Parse(str);
                        if (jsonData.Value<bool>("success"))
                        {
                            string dataText = EncryptionUtils.GetDecryptInfoData(jsonData.Value<string>("data"));
                            ShowPlayHot(JObject.Parse(dataText));
                        }
                        else
                        {
                            // A reply with success false shows the server's msg as the error text.
                            ShowMessageBoxEx(jsonData.Value<string>("msg"), null, "错误", false, "确认", "取消");
                        }
                        return;
                    }
                }
                catch (Exception) { }
                // Reached on any non-200 status or any exception while reading, parsing or
                // decrypting the reply.
                ShowMessageBoxEx("系统错误", null, "错误", false, "确认", "取消");
            }
        }

        private void ToShowPlayHot(JObject json)
        {
            try
            {
                // The current clock and the pusher's run time are both taken at the moment the
                // window opens.
                PlayHot playHot = new PlayHot(this, json, DateTime.Now, PushServer.GetRunTime());
                playHot.Owner = this;
                // Show, not ShowDialog, so the main window stays usable while it is open.
                playHot.Show();
            }
            catch { }
        }

        private delegate void ShowPlayHotCallback(JObject json);
        public void ShowPlayHot(JObject json)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                try
                {
                    ShowPlayHotCallback theCallback = new ShowPlayHotCallback(ToShowPlayHot);
                    // Invoke waits until the window has been created and shown.
                    this.Dispatcher.Invoke(theCallback, json);
                }
                catch { }
            }
            else
            {
                ToShowPlayHot(json);
            }
        }

        // 新的投屏：重启该侧的推流
        private void ToUpdateUri(int index, string uri, bool live)
        {
            try
            {
                // Stored before the restart, because ToStartDelayPlay reads vlcUri when the pusher
                // starts again.
                vlcUri[index] = uri;
                liveFlag[index] = live;
                // The player stops here on the UI thread, before the old pusher stops.
                Player(index).Stop();
                // Stopping waits for the native pusher, so it runs off the UI thread, in the order
                // VideoTaskServer uses.
                WaitCallback work = o =>
                {
                    // StartDelayPlay runs only after SyncStop returns and marshals itself back to
                    // the UI thread.
                    PushServer.GetInstance(index).SyncStop();
                    StartDelayPlay(index);
                };
                // ToUpdateUri, and so UpdateUri, returns without waiting for the restart.
                ThreadPool.QueueUserWorkItem(work);
            }
            catch { }
        }

        private delegate void UpdateUriCallback(int index, string uri, bool live);
        public void UpdateUri(int index, string uri, bool live)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                try
                {
                    UpdateUriCallback theCallback = new UpdateUriCallback(ToUpdateUri);
                    this.Dispatcher.Invoke(theCallback, index, uri, live);
                }
                catch { }
            }
            else
            {
                // On the UI thread ToUpdateUri runs directly; the restart is queued either way.
                ToUpdateUri(index, uri, live);
            }
        }

        // 按延时启动推流
        private void ToStartDelayPlay(int index)
        {
            try
            {
                // Points the pusher from the cast URI to this side's local address, then applies
                // the stored delay; liveDelay100Ms 50 asks for 5 seconds.
                PushServer.GetInstance(index).StartServer(index, vlcUri[index], pushUri[index], playUri[index]);
                PushServer.GetInstance(index).SetDelay100Ms(liveDelay100Ms[index]);
            }
            catch { }
        }

        private delegate void StartDelayPlayCallback(int index);
        /// <summary>
        /// Called from ToUpdateUri's pool thread, so it usually takes the Dispatcher path.
        /// </summary>
        public void StartDelayPlay(int index)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                try
                {
                    StartDelayPlayCallback theCallback = new StartDelayPlayCallback(ToStartDelayPlay);
                    this.Dispatcher.Invoke(theCallback, index);
                }
                catch { }
            }
            else
            {
                ToStartDelayPlay(index);
            }
        }

        // 推流已开始：播放，非会员显示开通会员提示
        private void ToStartMemberAd(int index)
        {
            try
            {
                // Plays the local address the pusher writes to, not vlcUri, so what is seen is the
                // delayed stream.
                Player(index).Play(new Uri(playUri[index]));
                // Any MemberFlag of 0 or below, including -1 when nobody has signed in, shows the
                // notice and turns on the click-through.
                if (MemberServer.GetInstance().MemberFlag <= 0)
                {
                    memberNoticeFlag[index] = true;
                    panelLabel[index].Content = "您还不是会员，点击开通会员";
                    panelLabel[index].Visibility = Visibility.Visible;
                }
            }
            catch { }
        }

        private delegate void StartMemberAdCallback(int index);
        public void startMemberAd(int index)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                try
                {
                    StartMemberAdCallback theCallback = new StartMemberAdCallback(ToStartMemberAd);
                    this.Dispatcher.Invoke(theCallback, index);
                }
                catch { }
            }
            else
            {
                ToStartMemberAd(index);
            }
        }

        private void ToSetVlcPlayStatus(int index, int status)
        {
            try
            {
                // Stored first, so GetPlayStatus reports the code even if the player call below
                // throws.
                playStatus[index] = status;
                // Other codes, such as 30 from the pusher, are only kept.
                if (status == 1)
                {
                    Player(index).Play();
                    // The pusher gets the same code after the player, keeping both in the same
                    // state.
                    PushServer.GetInstance(index).SetPlayStatus(status);
                }
                else if (status == 2)
                {
                    Player(index).Pause();
                    PushServer.GetInstance(index).SetPlayStatus(status);
                }
            }
            catch { }
        }

        private delegate void SetVlcPlayStatusCallback(int index, int status);
        public void SetVlcPlayStatus(int index, int status)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                try
                {
                    SetVlcPlayStatusCallback theCallback = new SetVlcPlayStatusCallback(ToSetVlcPlayStatus);
                    this.Dispatcher.Invoke(theCallback, index, status);
                }
                catch { }
            }
            else
            {
                ToSetVlcPlayStatus(index, status);
            }
        }

        private int ToGetPlayStatus(int index)
        {
            return playStatus[index];
        }

        private delegate int GetPlayStatusCallback(int index);
        public int GetPlayStatus(int index)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                try
                {
                    GetPlayStatusCallback theCallback = new GetPlayStatusCallback(ToGetPlayStatus);
                    // The result returns boxed from Invoke; any failure gives 0, which matches
                    // none of the status codes.
                    return (int)this.Dispatcher.Invoke(theCallback, index);
                }
                catch { return 0; }
            }
            else
            {
                return ToGetPlayStatus(index);
            }
        }

        // 播放时间，毫秒
        private long ToGetPlayTime(int index)
        {
            // Milliseconds from VLC's Time, for the local stream rather than the source.
            return Player(index).Time;
        }

        private delegate long GetPlayTimeCallback(int index);
        public long GetPlayTime(int index)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                try
                {
                    GetPlayTimeCallback theCallback = new GetPlayTimeCallback(ToGetPlayTime);
                    // Falls back to 0 if the Dispatcher call fails.
                    return (long)this.Dispatcher.Invoke(theCallback, index);
                }
                catch { return 0; }
            }
            else
            {
                return ToGetPlayTime(index);
            }
        }

        private TimeSpan ToGetPlayTotalTime(int index)
        {
            // Length is in milliseconds; e.g. 90000 gives 00:01:30.
            return TimeSpan.FromMilliseconds(Player(index).Length);
        }

        private delegate TimeSpan GetPlayTotalTimeCallback(int index);
        public TimeSpan GetPlayTotalTime(int index)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                try
                {
                    GetPlayTotalTimeCallback theCallback = new GetPlayTotalTimeCallback(ToGetPlayTotalTime);
                    // Falls back to TimeSpan.Zero if the Dispatcher call fails.
                    return (TimeSpan)this.Dispatcher.Invoke(theCallback, index);
                }
                catch { return TimeSpan.Zero; }
            }
            else
            {
                return ToGetPlayTotalTime(index);
            }
        }

        private int ToGetVolume(int index)
        {
            return Player(index).Audio.Volume;
        }

        private delegate int GetVolumeCallback(int index);
        public int GetVolume(int index)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                try
                {
                    GetVolumeCallback theCallback = new GetVolumeCallback(ToGetVolume);
                    // Falls back to 0 if the Dispatcher call fails.
                    return (int)this.Dispatcher.Invoke(theCallback, index);
                }
                catch { return 0; }
            }
            else
            {
                return ToGetVolume(index);
            }
        }

        // on 为 false 时静音
        private void ToSetVlcVolumeByRemote(int index, bool on, int vol, bool remote)
        {
            try
            {
                // Volume is set first, then mute; on true also unmutes a side muted earlier.
                Player(index).Audio.Volume = vol;
                Player(index).Audio.IsMute = !on;
            }
            catch { }
        }

        private delegate void SetVlcVolumeByRemoteCallback(int index, bool on, int vol, bool remote);
        public void SetVlcVolumeByRemote(int index, bool on, int vol, bool remote)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                try
                {
                    SetVlcVolumeByRemoteCallback theCallback = new SetVlcVolumeByRemoteCallback(ToSetVlcVolumeByRemote);
                    this.Dispatcher.Invoke(theCallback, index, on, vol, remote);
                }
                catch { }
            }
            else
            {
                ToSetVlcVolumeByRemote(index, on, vol, remote);
            }
        }

        // target 为 h:mm:ss
        private void ToSetPlaySeek(int index, string unit, string target)
        {
            try
            {
                // Only these two units seek; other units, or a target TimeSpan.Parse rejects,
                // leave the position unchanged, while e.g. 0:01:30 seeks to 90000 ms.
                if (unit == "REL_TIME" || unit == "ABS_TIME")
                {
                    Player(index).Time = (long)TimeSpan.Parse(target).TotalMilliseconds;
                }
            }
            catch { }
        }

        private delegate void SetPlaySeekCallback(int index, string unit, string target);
        public void SetPlaySeek(int index, string unit, string target)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                try
                {
                    SetPlaySeekCallback theCallback = new SetPlaySeekCallback(ToSetPlaySeek);
                    this.Dispatcher.Invoke(theCallback, index, unit, target);
                }
                catch { }
            }
            else
            {
                ToSetPlaySeek(index, unit, target);
            }
        }

        private void ToSetTitle(int index, string title)
        {
            try
            {
                // Replaces the side's title text; a null title clears it.
                titleLabel[index].Content = title;
            }
            catch { }
        }

        private delegate void SetTitleCallback(int index, string title);
        public void SetTitle(int index, string title)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                try
                {
                    SetTitleCallback theCallback = new SetTitleCallback(ToSetTitle);
                    this.Dispatcher.Invoke(theCallback, index, title);
                }
                catch { }
            }
            else
            {
                ToSetTitle(index, title);
            }
        }

        // type 1 显示提示，-1 隐藏
        private void ToChangeVlcPanel(int index, int type, Dictionary<string, object> param)
        {
            try
            {
                if (type == 1)
                {
                    memberNoticeFlag[index] = false;
                    // E.g. count 2 and showCount 5 end the text with 2/5; a missing key throws
                    // after the notice flag is already cleared, leaving the text as it was.
                    panelLabel[index].Content = "播放出现错误，正在重新检测 " + param["count"] + "/" + param["showCount"];
                    panelLabel[index].Visibility = Visibility.Visible;
                }
                else if (type == -1)
                {
                    // Hiding clears the notice flag too; other type values change nothing.
                    memberNoticeFlag[index] = false;
                    panelLabel[index].Visibility = Visibility.Hidden;
                }
            }
            catch { }
        }

        private delegate void ChangeVlcPanelCallback(int index, int type, Dictionary<string, object> param);
        public void ChangeVlcPanel(int index, int type, Dictionary<string, object> param)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                try
                {
                    ChangeVlcPanelCallback theCallback = new ChangeVlcPanelCallback(ToChangeVlcPanel);
                    this.Dispatcher.Invoke(theCallback, index, type, param);
                }
                catch { }
            }
            else
            {
                ToChangeVlcPanel(index, type, param);
            }
        }

        private void ToShowMessageBoxEx(string text1, string text2, string title, bool showCancel, string sureText, string cancelText)
        {
            try
            {
                MessageBoxEx messageBoxEx = new MessageBoxEx(text1, text2, title, showCancel, sureText, cancelText);
                messageBoxEx.Owner = this;
                // Modal and owned by this window; errors opening it are ignored.
                messageBoxEx.ShowDialog();
            }
            catch { }
        }

        private delegate void ShowMessageBoxExCallback(string text1, string text2, string title, bool showCancel, string sureText, string cancelText);
        public void ShowMessageBoxEx(string text1, string text2, string title, bool showCancel, string sureText, string cancelText)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                try
                {
                    ShowMessageBoxExCallback theCallback = new ShowMessageBoxExCallback(ToShowMessageBoxEx);
                    // Invoke holds the calling thread, such as hot_play_result's pool thread,
                    // until the box is closed.
                    this.Dispatcher.Invoke(theCallback, text1, text2, title, showCancel, sureText, cancelText);
                }
                catch { }
            }
            else
            {
                ToShowMessageBoxEx(text1, text2, title, showCancel, sureText, cancelText);
            }
        }

        private void ToSetDelayBtnText(int index, bool live, int delay100Ms)
        {
            try
            {
                // Live shows the live text; otherwise tenths become seconds, e.g. 25 shows 2.5 and
                // 30 shows 3.
                delayBtn[index].Content = live ? "直播" : (delay100Ms / 10.0) + "秒";
            }
            catch { }
        }

        private delegate void SetDelayBtnTextCallback(int index, bool live, int delay100Ms);
        public void SetDelayBtnText(int index, bool live, int delay100Ms)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                try
                {
                    SetDelayBtnTextCallback theCallback = new SetDelayBtnTextCallback(ToSetDelayBtnText);
                    this.Dispatcher.Invoke(theCallback, index, live, delay100Ms);
                }
                catch { }
            }
            else
            {
                ToSetDelayBtnText(index, live, delay100Ms);
            }
        }
    }
}
