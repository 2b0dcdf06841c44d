/*
 * Walks the user through a sequence of setup steps, read from JSON, for casting to two screens,
 * and then passes the two collected video URIs and their timing to a VideoTaskServer. The
 * constructor estimates where each list item should be playing now and compares that with what
 * PushServer instances 0 and 1 report. Where a device already plays a matching stream, its slot is
 * marked as reusable. Keyed steps advance when UPnpHotServer pushes a URI or when the user accepts
 * the cache dialog; unkeyed steps advance through the confirm button. Closing the window stops the
 * UPnP server and clears MainWindow.hotPlayFlag.
 */
using System;
using System.Windows;
using Newtonsoft.Json.Linq;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace PeldaVio
{
    /// <summary>
    /// PlayHot.xaml 的交互逻辑
    /// </summary>
    public partial class PlayHot : Window
    {
        /// <summary>
        /// Null until Window_Loaded calls GetWindowHwndSource.
        /// </summary>
        public HwndSource Hwnd;

        private Window father;
        private JObject data;
        /// <summary>
        /// readDataTime and readDataTick are a wall-clock time and a PushServer.GetRunTime reading
        /// taken together. Adding the milliseconds elapsed since that tick to the time gives the
        /// current time.
        /// </summary>
        private DateTime readDataTime;
        /// <summary>
        /// Parsed from data.dataTime. It is the moment the list items' playDts values refer to.
        /// </summary>
        private DateTime recordTime;
        private long readDataTick;
        private UPnpHotServer upnpServer = null;
        /// <summary>
        /// Index into data.step of the step being displayed.
        /// </summary>
        private int nowStep = 0;
        /// <summary>
        /// Starts at -1 and is raised once per keyed step shown. The first step with a textKey
        /// therefore uses slot 0 and the second uses slot 1. It indexes playUriStatus and, clamped
        /// at 0, is what upnpServer.SetStep receives.
        /// </summary>
        private int nowStepTextKeyIndex = -1;
        private int totalStepCount = 0;
        /// <summary>
        /// Set once the last step is passed, so later pushes and clicks no longer advance anything.
        /// </summary>
        private bool stopFlag = false;
        private string nowStepTextKey = "";
        private string[] playUri;
        /// <summary>
        /// Per slot: 0 is the default and is restored when a URI arrives from the web, 2 means the
        /// device already plays the matching item, and 1 means the user chose to reuse it.
        /// </summary>
        private int[] playUriStatus;
        /// <summary>
        /// For each keyed-step slot, the index of the list item whose textKey equals that step's
        /// textKey.
        /// </summary>
        private int[] stepToList;
        private int[] stepToScreen; // 0为默认，1为交换
        /// <summary>
        /// Stays false until Window_Loaded, so the SetStepInfo(0) call made in the constructor
        /// cannot open the cache dialog before the window exists.
        /// </summary>
        private bool showWindowFlag = false;

        public PlayHot(Window father, JObject data, DateTime readDataTime, long readDataTick)
        {
            InitializeComponent();

            playUri = new string[2];
            playUriStatus = new int[2];
            stepToList = new int[2];
            stepToScreen = new int[2];
            for (int i = 0; i < 2; i++) {
                playUriStatus[i] = 0;
            }

            // 保存变量
            this.father = father;
            this.data = data;
            this.readDataTime = readDataTime;
            this.readDataTick = readDataTick;
            // This name is kept if parsing throws before the dlna field is read.
            string dlnaName = "PeldaVio_热点投屏";
            ((MainWindow)father).hotPlayFlag = true;

            // 判断当前是否已有投屏视频，并读取档位信息，从而判断是否可以启用缓存
            try
            {
                // Any missing field or failed cast jumps to the empty catch. Whatever was assigned
                // up to that point is kept, the arrays otherwise stay zero, and the steps and UPnP
                // server are still set up.
                Title = data.Value<string>("title");
                dlnaName = data.Value<string>("dlna");
                JArray step = data.Value<JArray>("step");
                JObject json = data.Value<JObject>("data");
                string dataTime = json.Value<string>("dataTime");
                JArray list = json.Value<JArray>("list");
                JObject item1 = (JObject)list[0];
                JObject item2 = (JObject)list[1];

                recordTime = DateTime.Parse(dataTime);
                totalStepCount = step.Count;

                long timeTick = PushServer.GetRunTime();
                // Example: readDataTime 12:00:00.000, readDataTick 5000 and timeTick 8500 give a
                // nowTime of 12:00:03.500.
                DateTime nowTime = readDataTime.AddMilliseconds(timeTick - readDataTick);
                Console.WriteLine("nowTime=" + nowTime);

                // 当前样本
                int it1_Delay10Ms = item1.Value<int>("delay10Ms");
                int it2_Delay10Ms = item2.Value<int>("delay10Ms");
                int it1_BaseNum = item1.Value<int>("baseNum");
                int it2_BaseNum = item2.Value<int>("baseNum");
                int it1_BaseDen = item1.Value<int>("baseDen");
                int it2_BaseDen = item2.Value<int>("baseDen");
                long it1_PlayDts = item1.Value<long>("playDts");
                long it2_PlayDts = item2.Value<long>("playDts");

                // 当前设备播放信息
                TimeSpan ts = nowTime.Subtract(recordTime);
                long msDura = (long)ts.TotalMilliseconds;
                // Each window centres on playDts advanced by the elapsed time plus the item's
                // delay, plus or minus 120000 ms. Milliseconds become dts units through
                // baseDen/(baseNum*1000). Example: msDura 60000, delay10Ms 50, baseNum 1 and
                // baseDen 90000 give a centre offset of 60500 ms, which is 5,445,000 units. The
                // window then runs from -5,355,000 to 16,245,000 units past playDts.
                long s1_MinDts = it1_PlayDts + (long)((double)(msDura + it1_Delay10Ms * 10 + 120000 - 240000) * it1_BaseDen / (it1_BaseNum * 1000));
                long s1_MaxDts = it1_PlayDts + (long)((double)(msDura + it1_Delay10Ms * 10 + 120000) * it1_BaseDen / (it1_BaseNum * 1000));
                long s2_MinDts = it2_PlayDts + (long)((double)(msDura + it2_Delay10Ms * 10 + 120000 - 240000) * it2_BaseDen / (it2_BaseNum * 1000));
                long s2_MaxDts = it2_PlayDts + (long)((double)(msDura + it2_Delay10Ms * 10 + 120000) * it2_BaseDen / (it2_BaseNum * 1000));

                // 查看设备当前的播放情况
                int c1_OutDelay10Ms, c1_PlayStatus, c1_BaseNum, c1_BaseDen;
                long c1_PlayDts, c1_PlayPts, c1_StartDts, c1_StartTick;
                PushServer.GetInstance(0).GetNowPlayInfo(out c1_OutDelay10Ms, out c1_PlayStatus, out c1_PlayDts, out c1_PlayPts,
                    out c1_BaseNum, out c1_BaseDen, out c1_StartDts, out c1_StartTick);
                int c2_OutDelay10Ms, c2_PlayStatus, c2_BaseNum, c2_BaseDen;
                long c2_PlayDts, c2_PlayPts, c2_StartDts, c2_StartTick;
                PushServer.GetInstance(1).GetNowPlayInfo(out c2_OutDelay10Ms, out c2_PlayStatus, out c2_PlayDts, out c2_PlayPts,
                    out c2_BaseNum, out c2_BaseDen, out c2_StartDts, out c2_StartTick);

                // long.MinValue means the device is not playing or reported incomplete timing, and
                // lies below every window. Otherwise its last recorded dts is extrapolated by the
                // ticks elapsed since it was recorded.
                long c1_NowDts = long.MinValue;
                long c2_NowDts = long.MinValue;
                if (c1_PlayStatus == 1 && c1_StartDts > 0 && c1_StartTick > 0 && c1_BaseNum > 0 && c1_BaseDen > 0)
                {
                    // Uses the same conversion as the windows. For example, 2000 ms elapsed at
                    // baseNum 1 and baseDen 90000 adds 180000 to StartDts.
                    c1_NowDts = c1_StartDts + (long)((double)(timeTick - c1_StartTick) * c1_BaseDen / (c1_BaseNum * 1000));
                }
                if (c2_PlayStatus == 1 && c2_StartDts > 0 && c2_StartTick > 0 && c2_BaseNum > 0 && c2_BaseDen > 0)
                {
                    c2_NowDts = c2_StartDts + (long)((double)(timeTick - c2_StartTick) * c2_BaseDen / (c2_BaseNum * 1000));
                }

                // 首先，判断采用哪种均衡匹配机制
                int it1_Match = 0; // 1代表c1与it1匹配，2代表c1与it2匹配，3代表都匹配
                // it2_Match uses the same bits for device c2. A match needs an identical time base
                // and a dts strictly inside the window.
                int it2_Match = 0;
                if (c1_BaseNum == it1_BaseNum && c1_BaseDen == it1_BaseDen && c1_NowDts > s1_MinDts && c1_NowDts < s1_MaxDts)
                {
                    it1_Match |= 1;
                    // These logged offsets, from window centre to device dts, are diagnostic
                    // output only.
                    Console.WriteLine("ms1 = " + (((s1_MaxDts + s1_MinDts) / 2) - c1_NowDts));
                }
                if (c1_BaseNum == it2_BaseNum && c1_BaseDen == it2_BaseDen && c1_NowDts > s2_MinDts && c1_NowDts < s2_MaxDts)
                {
                    it1_Match |= 2;
                    Console.WriteLine("ms2 = " + (((s2_MaxDts + s2_MinDts) / 2) - c1_NowDts));
                }
                if (c2_BaseNum == it1_BaseNum && c2_BaseDen == it1_BaseDen && c2_NowDts > s1_MinDts && c2_NowDts < s1_MaxDts)
                {
                    it2_Match |= 1;
                    Console.WriteLine("ms3 = " + (((s1_MaxDts + s1_MinDts) / 2) - c2_NowDts));
                }
                if (c2_BaseNum == it2_BaseNum && c2_BaseDen == it2_BaseDen && c2_NowDts > s2_MinDts && c2_NowDts < s2_MaxDts)
                {
                    it2_Match |= 2;
                    Console.WriteLine("ms4 = " + (((s2_MaxDts + s2_MinDts) / 2) - c2_NowDts));
                }

                // 当前匹配情况
                bool switchFlag = false; // 是否需要交换
                // Indexed by list item. A value of 2 means the item's stream is already playing
                // and can be offered as a cache.
                int[] listStatus = new int[2];
                for (int i = 0; i < 2; i++)
                {
                    listStatus[i] = 0;
                }

                // When either device matches both items, listStatus stays all 0, so no step offers
                // the cache.
                if (it1_Match == 3 || it2_Match == 3)
                {
                    // 此时可以两个设备任意分配
                }
                else if (it1_Match == 1)
                {
                    // c1 plays only item1. Item 0 is reusable, and item 1 is reusable too if c2
                    // plays only item2.
                    listStatus[0] = 2;
                    if (it2_Match == 2)
                    {
                        listStatus[1] = 2;
                    }
                }
                else if (it1_Match == 2)
                {
                    // c1 plays only item2, so the screen assignment is swapped. Item 0 is marked
                    // reusable, and item 1 is marked too when c2 plays only item1.
                    switchFlag = true;
                    listStatus[0] = 2;
                    if (it2_Match == 1)
                    {
                        listStatus[1] = 2;
                    }
                }
                else if (it2_Match == 1)
                {
                    // c1 matched nothing and c2 plays item1, so the screens are swapped and item 1
                    // is marked reusable.
                    switchFlag = true;
                    listStatus[1] = 2;
                    if (it1_Match == 2)
                    {
                        listStatus[0] = 2;
                    }
                }
                else if (it2_Match == 2)
                {
                    // c1 matched nothing and c2 plays item2, so no swap is needed and item 1 is
                    // marked reusable.
                    listStatus[1] = 2;
                    if (it1_Match == 1)
                    {
                        listStatus[0] = 2;
                    }
                }

                // 查找需要使用哪些缓存
                int stepCount = 0;
                // Steps are walked in order, and each keyed step takes the next slot. Example:
                // steps [intro, textKey B, textKey A] with list [A, B] give stepToList {1, 0}.
                for (int i = 0; i < step.Count; i++)
                {
                    JObject stepObj = (JObject)step[i];
                    if (stepObj.ContainsKey("textKey"))
                    {
                        string textKey = stepObj.Value<string>("textKey");
                        for (int j = 0; j < list.Count; j++)
                        {
                            JObject valObj = (JObject)list[j];
                            string valTextKey = valObj.Value<string>("textKey");
                            if (textKey == valTextKey)
                            {
                                stepToList[stepCount++] = j;
                            }
                        }
                    }
                }

                // 查看匹配情况，设置投屏对应
                for (int i = 0; i < 2; i++)
                {
                    // Screen i shows list item stepToList[i], or the other slot's item when
                    // switchFlag is set. Example: stepToList {1, 0} with a swap gives stepToScreen
                    // {0, 1}.
                    stepToScreen[i] = stepToList[i];
                }
                if (switchFlag)
                {
                    stepToScreen[0] = stepToList[1];
                    stepToScreen[1] = stepToList[0];
                }

                // 将投屏对应映射到播放状态
                for (int i = 0; i < 2; i++)
                {
                    // Each slot takes the reuse status of the list item its screen will show.
                    playUriStatus[i] = listStatus[stepToScreen[i]];
                }

                // Logs the resulting mappings for diagnostics.
                string str1 = "stepToList=", str2 = "stepToScreen=", str3 = "playUriStatus=";
                for (int i = 0; i < 2; i++)
                {
                    str1 += stepToList[i] + " ";
                    str2 += stepToScreen[i] + " ";
                    str3 += playUriStatus[i] + " ";
                }
                Console.WriteLine(str1 + "   " + str2 + "   " + str3);

            }
            catch
            {
                // do nothing
            }

            // showWindowFlag is still false here, so no cache dialog appears for step 0.
            // Window_Loaded repeats that check.
            SetStepInfo(0);
            upnpServer = new UPnpHotServer(father, dlnaName);
            // The handler is attached before StartThread, so every push the server raises reaches
            // UPnpHotServerNextStep.
            upnpServer.UPnpHotServerHandler += UPnpHotServerNextStep;
            upnpServer.StartThread();
        }

        // 用于获取窗口的句柄
        public IntPtr GetWindowHwndSource(DependencyObject window, bool isHwnd = true)
        {
            PresentationSource source = PresentationSource.FromDependencyObject(window);
            HwndSource hwndsource = source as HwndSource;
            // Hwnd is stored only when isHwnd is true; the handle is returned either way.
            if (isHwnd) Hwnd = hwndsource;
            return hwndsource.Handle;
        }

        // 关闭窗口事件
        private void Window_Closed(object sender, EventArgs e)
        {
            ((MainWindow)father).hotPlayFlag = false;
            // Every close path ends here: cancel, CloseIt, or the end of ToStartFFmpegServer.
            upnpServer.Stop();
        }

        // 打开窗口事件
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            GetWindowHwndSource(this, true);
            int color = 2; // 改变顶部颜色
            WIN32Interop.UseDarkMode(Hwnd.Handle, true); // 改变顶部样式
            WIN32Interop.SetTitleBkColor(Hwnd.Handle, color); // 设置标题栏颜色
            // Cache dialogs for later steps may now open from ToSetStepInfo.
            showWindowFlag = true;

            // 检测是否可用缓存
            if (nowStepTextKey != "")
            {
                // SetStepInfo(0) has already raised nowStepTextKeyIndex, so the index points at
                // this step's slot. Choosing the cache marks the slot 1 and advances. "重新投屏"
                // closes the dialog without the callback, so the step waits for a web push.
                if (playUriStatus[nowStepTextKeyIndex] == 2)
                {
                    MessageBoxEx messageBox = new MessageBoxEx("是否使用已缓存视频？", "检测到 " + nowStepTextKey + " 已经在缓存", "确认", true, "使用缓存", "重新投屏");
                    messageBox.Owner = this;
                    messageBox.ValueReturned += delegate (bool value)
                    {
                        playUriStatus[nowStepTextKeyIndex] = 1;
                        ToNextStep(nowStep);
                    };
                    messageBox.ShowDialog();
                }
            }
        }

        // 监听网页事件
        private void UPnpHotServerNextStep(object sender, UPnpHotServerEventArgs e)
        {
            // e.Step is a keyed-step slot. A freshly pushed URI replaces any cached stream, so its
            // status returns to 0 before the step advances. This may run on the server thread;
            // SetStepInfo and StartFFmpegServer marshal to the UI thread.
            playUriStatus[e.Step] = 0;
            playUri[e.Step] = e.Uri;
            ToNextStep(nowStep);
        }


        // 下一步设置
        private void ToNextStep(int step)
        {
            // After the last step, further pushes or dialog answers are ignored.
            if (stopFlag) return;

            // Example: with 3 steps, steps 0 and 1 advance, and leaving step 2 starts the server.
            if (step < totalStepCount - 1)
            {
                nowStep = step + 1;
                SetStepInfo(nowStep);
                // The server's step is the keyed-step slot, not the step number.
                upnpServer.SetStep(Math.Max(nowStepTextKeyIndex, 0));
            }
            else
            {
                stopFlag = true; // 阻止继续接收网页消息
                // Runs once, because stopFlag is set immediately before it.
                StartFFmpegServer();
            }
        }

        // 启动子窗口
        private void ToStartFFmpegServer()
        {
            try
            {
                // 指定视频延时
                JObject json = data.Value<JObject>("data");
                JArray list = json.Value<JArray>("list");
                JObject[] packList = new JObject[2];
                for (int i = 0; i < 2; i++)
                {
                    packList[i] = (JObject)list[i];
                }

                // Screen i takes the URI and status stored at slot stepToScreen[i].
                string uri1 = playUri[stepToScreen[0]];
                int uri1Status = playUriStatus[stepToScreen[0]];
                string uri2 = playUri[stepToScreen[1]];
                int uri2Status = playUriStatus[stepToScreen[1]];

                VideoTaskServer server = new VideoTaskServer(father, readDataTime, readDataTick, recordTime,
                    uri1, uri1Status, uri2, uri2Status);

                for (int i = 0; i < 2; i++)
                {
                    // Server entry stepToScreen[i] gets the timing of list item stepToList[i].
                    // Example: with stepToList {1, 0} and stepToScreen {0, 1}, server entry 0 is
                    // filled from list item 1.
                    server.delay10Ms[stepToScreen[i]] = packList[stepToList[i]].Value<int>("delay10Ms");
                    server.playDts[stepToScreen[i]] = packList[stepToList[i]].Value<long>("playDts");
                    server.baseNum[stepToScreen[i]] = packList[stepToList[i]].Value<int>("baseNum");
                    server.baseDen[stepToScreen[i]] = packList[stepToList[i]].Value<int>("baseDen");
                }

                server.StartServer();
            }
            catch
            {
                // do nothing
            }
            // The window closes even when setup throws, and Window_Closed then stops the UPnP
            // server.
            Close();
        }
        private delegate void StartFFmpegServerCallback();
        public void StartFFmpegServer()
        {
            // Dispatcher.Invoke is synchronous, so a caller on another thread waits until the
            // server has been started and the window has closed.
            if (!this.Dispatcher.CheckAccess())
            {
                try
                {
                    StartFFmpegServerCallback s = new StartFFmpegServerCallback(ToStartFFmpegServer);
                    this.Dispatcher.Invoke(s);
                }
                catch
                {
                    // do nothing
                }
            }
            else
            {
                ToStartFFmpegServer();
            }
        }

        // 修改文本

        private void ToSetStepInfo(int step)
        {
            try
            {
                nowStep = step;
                // Titles exist only for steps 0 to 5; a later step keeps the previous title.
                if (step == 0)
                {
                    step_title.Content = "第一步";
                }
                else if (step == 1)
                {
                    step_title.Content = "第二步";
                }
                else if (step == 2)
                {
                    step_title.Content = "第三步";
                }
                else if (step == 3)
                {
                    step_title.Content = "第四步";
                }
                else if (step == 4)
                {
                    step_title.Content = "第五步";
                }
                else if (step == 5)
                {
                    step_title.Content = "第六步";
                }
                JArray array = data.Value<JArray>("step");
                JObject item = (JObject)array[step];
                string text = item.Value<string>("text");
                // Reset first so that a step without a textKey counts as unkeyed.
                nowStepTextKey = "";
                if (item.ContainsKey("textKey"))
                {
                    nowStepTextKey = item.Value<string>("textKey");
                }


                // 使用 \n 来分割每一行
                string[] lines = text.Split('\n');

                for (int i = 0; i < lines.Length; i++)
                {
                    StackPanel stackPanel;
                    // Rows 0 to 5 each have a panel. Every line past the sixth goes to step_data5,
                    // and each one clears it, so only the last of those lines stays visible.
                    if (i == 0)
                    {
                        stackPanel = step_data0;
                    }
                    else if (i == 1)
                    {
                        stackPanel = step_data1;
                    }
                    else if (i == 2)
                    {
                        stackPanel = step_data2;
                    }
                    else if (i == 3)
                    {
                        stackPanel = step_data3;
                    }
                    else if (i == 4)
                    {
                        stackPanel = step_data4;
                    }
                    else
                    {
                        stackPanel = step_data5;
                    }
                    stackPanel.Children.Clear();

                    // 正则表达式，用于匹配<b></b>标签内及标签外的文本
                    string pattern = @"(<b\b[^>]*>.*?</b>)|((?!</?b\b)[^<]+)";

                    // 存储匹配结果的列表
                    List<string> resultList = new List<string>();

                    // 使用Regex.Matches捕获所有的匹配项
                    MatchCollection matches = Regex.Matches(lines[i], pattern);
                    // Each match is either a whole <b…>…</b> run or a run of text that starts
                    // without a b tag and contains no '<'. Example: "Press <b>OK</b> now" gives
                    // "Press ", "<b>OK</b>" and " now". A '<' that does not open a b tag is never
                    // matched and is dropped.
                    for (int j = 0; j < matches.Count; j++)
                    {
                        Match match = matches[j];
                        if (!string.IsNullOrEmpty(match.Value))
                        {
                            resultList.Add(match.Value);
                        }
                    }

                    // 根据匹配结果生成文本标签
                    for (int j = 0; j < resultList.Count; j++)
                    {
                        string str = resultList[j];
                        // Only an exact "<b>" prefix counts as bold. Substring(3, Length - 7)
                        // strips the 3-character opening tag and the 4-character closing tag, so
                        // "<b>OK</b>" (length 9) becomes "OK". A tag with attributes fails this
                        // test and is shown literally in the normal style.
                        if (str.StartsWith("<b>") && str.EndsWith("</b>"))
                        {
                            str = str.Substring(3, str.Length - 7);
                            Label label = new Label();
                            label.Content = str;
                            label.VerticalContentAlignment = VerticalAlignment.Bottom;
                            label.FontSize = 16;
                            label.Height = 40;
                            label.Foreground = new SolidColorBrush(Color.FromRgb(238, 113, 167));
                            label.FontWeight = FontWeights.Bold;
                            stackPanel.Children.Add(label);
                        }
                        else
                        {
                            Label label = new Label();
                            label.Content = str;
                            label.VerticalContentAlignment = VerticalAlignment.Bottom;
                            label.FontSize = 14;
                            label.Height = 40;
                            label.Foreground = new SolidColorBrush(Color.FromRgb(255, 255, 255));
                            label.FontWeight = FontWeights.Bold;
                            stackPanel.Children.Add(label);
                        }
                    }

                }

                // Rows that have a line get 40 pixels, matching the label height, and unused rows
                // collapse to 0.
                for (int i = 0; i < 6; i++)
                {
                    if (i == 0)
                    {
                        step_data0_Height.Height = new GridLength(i < lines.Length ? 40 : 0, GridUnitType.Pixel);
                    }
                    else if (i == 1)
                    {
                        step_data1_Height.Height = new GridLength(i < lines.Length ? 40 : 0, GridUnitType.Pixel);
                    }
                    else if (i == 2)
                    {
                        step_data2_Height.Height = new GridLength(i < lines.Length ? 40 : 0, GridUnitType.Pixel);
                    }
                    else if (i == 3)
                    {
                        step_data3_Height.Height = new GridLength(i < lines.Length ? 40 : 0, GridUnitType.Pixel);
                    }
                    else if (i == 4)
                    {
                        step_data4_Height.Height = new GridLength(i < lines.Length ? 40 : 0, GridUnitType.Pixel);
                    }
                    else if (i == 5)
                    {
                        step_data5_Height.Height = new GridLength(i < lines.Length ? 40 : 0, GridUnitType.Pixel);
                    }
                }

                // Only the last step labels the button "确认"; its click still goes through
                // ToNextStep.
                if (step < totalStepCount - 1)
                {
                    sure_btn.Content = "下一步";
                }
                else
                {
                    sure_btn.Content = "确认";
                }
            }
            catch
            {
                // do nothing
            }

            // 检测是否可用缓存
            if (nowStepTextKey != "")
            {
                // Raised outside the try, once per keyed step displayed, so it stays in step with
                // the keyed-step slots.
                nowStepTextKeyIndex++;
                // ShowDialog blocks until the user answers. Accepting marks the slot 1 and
                // advances through ToNextStep.
                if (playUriStatus[nowStepTextKeyIndex] == 2 && showWindowFlag)
                {
                    MessageBoxEx messageBox = new MessageBoxEx("是否使用已缓存视频？", "检测到 " + nowStepTextKey + " 已经在缓存", "确认", true, "使用缓存", "重新投屏");
                    messageBox.Owner = this;
                    messageBox.ValueReturned += delegate (bool value)
                    {
                        playUriStatus[nowStepTextKeyIndex] = 1;
                        ToNextStep(nowStep);
                    };
                    messageBox.ShowDialog();
                }
            }
        }

        private delegate void SetStepInfoCallback(int step);
        public void SetStepInfo(int step)
        {
            // Marshals to the UI thread with a synchronous Invoke. Exceptions raised there are
            // swallowed.
            if (!this.Dispatcher.CheckAccess())
            {
                try
                {
                    SetStepInfoCallback s = new SetStepInfoCallback(ToSetStepInfo);
                    this.Dispatcher.Invoke(s, step);
                }
                catch
                {
                    // do nothing
                }
            }
            else
            {
                ToSetStepInfo(step);
            }
        }



        // 莫名其妙的关闭窗口

        private delegate void CloseItCallback();
        private void ToCloseIt()
        {
            // Closing raises Window_Closed, which stops the UPnP server.
            Close();
        }
        public void CloseIt()               // 从其他线程中调用此方法关闭屏幕
        {
            if (!this.Dispatcher.CheckAccess())
            {                               // 如果调用此方法的线程不是创建窗体的线程 
                try
                {
                    CloseItCallback d = new CloseItCallback(ToCloseIt);
                    this.Dispatcher.Invoke(d);// 使用当前窗体的 Dispatcher 去执行关闭方法，确保它在UI线程上执行
                }
                catch
                {
                    // do nothing
                }
            }
            else
            {                               // 如果这两个方法在同一线程中调用，则直接调用
                ToCloseIt();
            }
        }



        // 窗口按键点击事件

        private void sure_btn_Click(object sender, RoutedEventArgs e)
        {
            // Only unkeyed steps advance here; keyed steps advance from a web push or the cache
            // dialog. ToNextStep also updates upnpServer and starts playback on the last step.
            if (nowStepTextKey == "")
            {
                ToNextStep(nowStep);
            }
        }
        private void cancel_btn_Click(object sender, RoutedEventArgs e)
        {
            // No VideoTaskServer is started on this path; Window_Closed still stops the UPnP
            // server.
            Close();
        }



    }
}
