/*
 * Runs the phone login window. The user requests a verification code, then logs in with phone
 * number, code and the accepted user agreement. Each button checks its inputs, posts a form
 * through HttpClientUtil and handles the answer in a response handler. A successful send starts a
 * 60-second countdown that blocks resending, and a successful login stores member data and the
 * saved token before closing the window. UI updates go through public wrappers that switch to the
 * dispatcher thread when needed, so handlers may call them from any thread.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;

namespace PeldaVio
{
    /// <summary>
    /// UserLogin.xaml 的交互逻辑
    /// </summary>
    public partial class UserLogin : Window
    {
        /// <summary>
        /// Filled by GetWindowHwndSource. Window_Loaded reads it for the interop calls.
        /// </summary>
        public HwndSource Hwnd;

        //同意用户协议
        private bool UserProtocolFlag { get; set; }

        /// <summary>
        /// True while the countdown runs; send_code_btn_Click returns at once while it is set.
        /// </summary>
        private bool CountDownFlag { get; set; }
        private int CountDownVal { get; set; }

        /// <summary>
        /// Set up here but started only by SetCountDown(60).
        /// </summary>
        private DispatcherTimer endTimer = null;

        public UserLogin()
        {
            InitializeComponent();

            UpdateUserProtocolFlag(false);

            SetErrorInfo(false, "");

            CountDownVal = 60;
            CountDownFlag = false;
            endTimer = new DispatcherTimer();
            endTimer.Tick += new EventHandler(endTimeout);
            endTimer.Interval = TimeSpan.FromMilliseconds(1000);
        }

        /// <summary>
        /// PresentationSource is null until the window is shown, so this works only from Loaded on;
        /// earlier, the Handle access throws.
        /// </summary>
        public IntPtr GetWindowHwndSource(DependencyObject window, bool isHwnd = true)
        {
            PresentationSource source = PresentationSource.FromDependencyObject(window);
            HwndSource hwndSrc = source as HwndSource;
            if(isHwnd) Hwnd = hwndSrc;
            return hwndSrc.Handle;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Must run first because the two interop calls below read Hwnd.
            GetWindowHwndSource(this);

            int onColor = 2;
            //启用窗口深色模式
            WIN32Interop.UseDarkMode(Hwnd.Handle, true);
            //设置窗口的边框是深色的
            WIN32Interop.SetTitleBkColor(Hwnd.Handle, onColor);

            phone_num.Focus();
        }

        //设置错误提示信息
        private void ToSetErrorInfo(bool showFlag, string errorInfo)
        {
            try
            {
                if (showFlag)
                {
                    label_error.Visibility = Visibility.Visible;
                    label_error.Content = errorInfo;
                }
                else
                {
                    // Hidden, unlike Collapsed, keeps the label's space, so the layout does not
                    // shift when an error appears.
                    label_error.Visibility = Visibility.Hidden;
                }
            }
            catch { }
        }
        private delegate void SetErrorInfoCallback(bool showFlag, string errorInfo);
        public void SetErrorInfo(bool showFlag, string errorInfo)
        {
            // This is the pattern for every public wrapper here. Off the UI thread, the private
            // worker runs synchronously through Dispatcher.Invoke; on the UI thread, it is called
            // directly. Exceptions from marshalling are swallowed.
            if (!this.Dispatcher.CheckAccess())
            {
                try
                {
                    SetErrorInfoCallback theCallback = new SetErrorInfoCallback(ToSetErrorInfo);
                    this.Dispatcher.Invoke(theCallback, showFlag, errorInfo);
                }
                catch { }
            }
            else
            {
                ToSetErrorInfo(showFlag, errorInfo);
            }
        }

        //设置倒计时计数
        private void ToSetCountDown(int count)
        {
            try
            {
                // 60 starts a run, 0 ends it, and any other value only updates the button text. A
                // run goes 60, 59, … 1, 0: sixty one-second ticks, after which the timer stops and
                // the send label returns.
                if(count == 60)
                {
                    CountDownFlag = true;
                    // Resetting the value makes the ticks count down from 60 whatever was left
                    // from before.
                    CountDownVal = 60;
                    send_code_btn.Content = "" + count;
                    endTimer.Start();
                }
                else if(count == 0)
                {
                    CountDownFlag = false;
                    send_code_btn.Content = "发送验证码";
                    endTimer.Stop();
                }
                else
                {
                    send_code_btn.Content = "" + count;
                }
            }
            catch { }
        }

        private delegate void SetCountDownCallback(int count);
        public void SetCountDown(int count)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                try
                {
                    SetCountDownCallback theCallback = new SetCountDownCallback(ToSetCountDown);
                    this.Dispatcher.Invoke(theCallback, count);
                }
                catch { }
            }
            else
            {
                ToSetCountDown(count);
            }
        }

        public void endTimeout(object sender, EventArgs e)
        {
            // Each tick lowers the value and passes it to SetCountDown. Reaching 0 stops the
            // timer, so the value never goes negative.
            CountDownVal -= 1;
            SetCountDown(CountDownVal);
        }

        private void select_btn_Click(object sender, EventArgs e)
        {
            // Toggles acceptance and clears any error shown for it.
            UpdateUserProtocolFlag(!UserProtocolFlag);
            SetErrorInfo(false, "");
        }

        //更新用户协议选择状态
        private void ToUpdateUserProtocolFlag(bool status)
        {
            try
            {
                // The flag is set before the image so that a failing image load still keeps the
                // new state.
                UserProtocolFlag = status;
                if (status)
                {
                    //获取图片
                    select_btn.UriSource = new Uri("pack://application:,,,/PeldaVio;component/Assets/select.svg");
                }
                else
                {
                    //获取图片
                    select_btn.UriSource = new Uri("pack://application:,,,/PeldaVio;component/Assets/unselect.svg");
                }
            }
            catch { }
        }

        private delegate void UpdateUserProtocolFlagCallback(bool status);
        public void UpdateUserProtocolFlag(bool status)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                try
                {
                    UpdateUserProtocolFlagCallback theCallback = new UpdateUserProtocolFlagCallback(ToUpdateUserProtocolFlag);
                    this.Dispatcher.Invoke(theCallback, status);
                }
                catch { }
            }
            else
            {
                ToUpdateUserProtocolFlag(status);
            }
        }

        private void ToCloseThis()
        {
            try
            {
                this.Close();
            }
            catch { }
        }

        private delegate void CloseThisCallback();
        /// <summary>
        /// Called by login_result after a successful login and marshalled like the other wrappers.
        /// </summary>
        public void CloseThis()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                try
                {
                    CloseThisCallback theCallback = new CloseThisCallback(ToCloseThis);
                    this.Dispatcher.Invoke(theCallback);
                }
                catch { }
            }
            else
            {
                ToCloseThis();
            }
        }


        private void label_select2_Clicked(object sender, EventArgs e)
        {
            ConstServerUrl.GoToUserNote(0);
        }

        private void label_select4_Click(object sender, EventArgs e)
        {
            ConstServerUrl.GoToUserNote(1);
        }

        private void login_btn_Click(object sender, EventArgs e)
        {
            // The phone number must be 11 digits: a 1, then one of 3, 4, 5, 7, 8 or 9, then nine
            // more. For example, 13800000000 passes but 12800000000 fails at the second digit. The
            // code must be exactly six digits. Checks run in this order, and only the first
            // failure is shown.
            if (!Regex.IsMatch(phone_num.Text, @"^1[345789]\d{9}$"))
            {
                SetErrorInfo(true, "请输入正确的电话号码");
                return;
            }
            if (!Regex.IsMatch(code_num.Text, @"^[0-9]\d{5}$"))
            {
                SetErrorInfo(true, "请输入正确的验证码");
                return;
            }
            if (!UserProtocolFlag)
            {
                SetErrorInfo(true, "请先同意用户协议");
                return;
            }

            Dictionary<string, string> dic = new Dictionary<string, string>();
            dic.Add("area", "86");
            dic.Add("phone", this.phone_num.Text);
            dic.Add("code", this.code_num.Text);
            dic.Add("fromDevice", "1");
            // Device identity goes in data, built from the CPU and disk serial numbers.
            // login_result later requires the server to echo the same serials.
            dic.Add("data", EncryptionUtils.GetLoginText(MachineUtils.CpuSerialNumber, MachineUtils.DiskSerialNumber));

            HttpClientUtil httpRequest = new HttpClientUtil();
            httpRequest.HttpClientResponseHandler += login_result;

            string url = ConstServerUrl.USER_LOGIN_URL;
            httpRequest.CreatePostHttpResponse(url, dic, 20000, null, System.Text.Encoding.UTF8, null);
        }

        private void login_result(object sender, HttpClientResponseEventArgs events)
        {
            // A failed request shows nothing. Every other path ends in closing the window, the
            // server's msg text or the generic system-error message.
            if (events.SuccessFlag)
            {
                try
                {
                    HttpWebResponse response = events.Response;
                    // A non-OK status falls through to the generic error at the end.
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        String str = "";
                        using (StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                        {
                            str = sr.ReadToEnd();
                        }

                        JObject jsonData = JObject.Parse(str);

                        if (jsonData != null)
                        {
                            bool success = jsonData.Value<bool>("success");
                            if (success)
                            {
                                // The payload is encrypted. Once decrypted, it is parsed as a
                                // second JSON object holding the device ids and member fields.
                                string encData = jsonData.Value<string>("data");
                                string dataText = EncryptionUtils.GetDecryptData(encData);
                                JObject bodyJson = JObject.Parse(dataText);

                                string cpuId = MachineUtils.CpuSerialNumber;
                                string diskId = MachineUtils.DiskSerialNumber;
                                string cpuId_ = bodyJson.Value<string>("cpuId");
                                string diskId_ = bodyJson.Value<string>("diskId");

                                string token_ = bodyJson.Value<string>("token");
                                string userId_ = bodyJson.Value<string>("userId");
                                string userName_ = bodyJson.Value<string>("userName");
                                int memberFlag_ = bodyJson.Value<int>("memberFlag");
                                long expireTick_ = bodyJson.Value<long>("expireTick");
                                string memberExpire_ = bodyJson.Value<string>("memberExpire");

                                // The login is accepted only if the server echoes this machine's
                                // CPU and disk serials and supplies token, user id and user name.
                                // Otherwise control falls through to the generic error.
                                if (cpuId == cpuId_ && diskId == diskId_ && token_ != null && userId_ != null && userName_ != null)
                                {
                                    MemberServer.GetInstance().SetMemberInfo(userId_, userName_, token_, memberFlag_, expireTick_, memberExpire_);

                                    // The token is saved together with the device ids and user id,
                                    // in the form EncryptionUtils builds.
                                    string saveText = EncryptionUtils.GetSaveLoginText(cpuId, diskId, token_, userId_);
                                    StorageServer.SaveToken(saveText);

                                    //强制关闭
                                    CloseThis();
                                    // Returning skips the generic error below.
                                    return;
                                }
                            }
                            else
                            {
                                SetErrorInfo(true, jsonData.Value<string>("msg"));
                                return;
                            }
                        }
                    }
                }
                catch (Exception) { }
                // Reached for a non-OK status, a failed device check, or any exception, including
                // parse and decrypt failures.
                SetErrorInfo(true, "系统错误");
            }
        }

        private void send_code_btn_Click(object sender, EventArgs e)
        {
            // While a countdown runs the button does nothing. Unlike login, the code field and its
            // format are not checked here.
            if (CountDownFlag) return;
            if (!Regex.IsMatch(phone_num.Text, @"^1[345789]\d{9}$"))
            {
                SetErrorInfo(true, "请输入正确的电话号码");
                return;
            }
            if (!UserProtocolFlag)
            {
                SetErrorInfo(true, "请先同意用户协议");
                return;
            }

            Dictionary<string, string> dic = new Dictionary<string, string>();
            dic.Add("area", "86");
            dic.Add("phone", this.phone_num.Text);
            dic.Add("fromDevice", "1");
            // send_code_result compares the returned minVersion with this same AssemblyVersion.
            dic.Add("version", "" + MachineUtils.AssemblyVersion);

            HttpClientUtil httpRequest = new HttpClientUtil();
            httpRequest.HttpClientResponseHandler += send_code_result;

            string url = ConstServerUrl.SEND_PHONE_CODE_URL;
            httpRequest.CreatePostHttpResponse(url, dic, 20000, null, System.Text.Encoding.UTF8, null);
        }

        private void send_code_result(object sender, HttpClientResponseEventArgs events)
        {
            if (events.SuccessFlag)
            {
                try
                {
                    HttpWebResponse response = events.Response;
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        String str = "";
                        using (StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                        {
                            str = sr.ReadToEnd();
                        }

                        JObject jsonData = JObject.Parse(str);

                        if (jsonData != null)
                        {
                            bool success = jsonData.Value<bool>("success");
                            if (success)
                            {
                                // data is optional. When present, its minVersion is compared with
                                // the running version; for example, running 1.2 with minVersion
                                // "1.3" opens the update dialog and starts no countdown.
                                if (jsonData.ContainsKey("data"))
                                {
                                    try
                                    {
                                        JObject dataBody = jsonData.Value<JObject>("data");
                                        string updateVersion = dataBody.Value<string>("minVersion");
                                        Version newVersion = new Version(updateVersion);
                                        if (MachineUtils.AssemblyVersion < newVersion)
                                        {
                                            ShowUpdateVersion(dataBody.Value<string>("updateUrl"));
                                            return;
                                        }
                                    }
                                    catch { }
                                }

                                // A missing or unparsable minVersion is swallowed above, and the
                                // countdown still starts.
                                SetCountDown(60);
                            }
                            else
                            {
                                SetErrorInfo(true, jsonData.Value<string>("msg"));
                            }
                            // Success and failure both end here, so the generic error below covers
                            // only non-OK statuses and exceptions.
                            return;
                        }
                    }
                }
                catch (Exception) { }
                SetErrorInfo(true, "系统错误");
            }
        }

        private void phone_num_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Editing either field hides a stale error.
            SetErrorInfo(false, "");
        }

        private void code_num_TextChanged(object sender, TextChangedEventArgs e)
        {
            SetErrorInfo(false, "");
        }

        private void ToShowUpdateVersion(string url)
        {
            try
            {
                MessageBoxEx messageBoxEx = new MessageBoxEx("您的版本已经停止使用", "点击升级版本", null, true, "确认", "取消");
                messageBoxEx.ValueReturned = new MessageBoxEx.ValueReturnedHandler(value =>
                {
                    Uri updateUri;
                    // Only an absolute http or https address is passed on; anything else is
                    // ignored. UseShellExecute lets the shell open it with the default handler.
                    if (Uri.TryCreate(url, UriKind.Absolute, out updateUri)
                        && (updateUri.Scheme == Uri.UriSchemeHttp || updateUri.Scheme == Uri.UriSchemeHttps))
                    {
                        Process.Start(new ProcessStartInfo(updateUri.AbsoluteUri) { UseShellExecute = true });
                    }
                });
                messageBoxEx.ShowDialog();
            }
            catch { }
        }

        private delegate void ShowUpdateVersionCallback(string url);
        /// <summary>
        /// Called from send_code_result when the running version is older than minVersion, and
        /// marshalled like the other wrappers.
        /// </summary>
        public void ShowUpdateVersion(string url)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                try
                {
                    ShowUpdateVersionCallback theCallback = new ShowUpdateVersionCallback(ToShowUpdateVersion);
                    this.Dispatcher.Invoke(theCallback, url);
                }
                catch { }
            }
            else
            {
                ToShowUpdateVersion(url);
            }
        }
    }
}
