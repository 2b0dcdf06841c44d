using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace PeldaVio
{
    /// <summary>
    /// The signed-in user, one for the whole program.
    /// </summary>
    class MemberServer
    {
        private static readonly MemberServer instance = new MemberServer();

        public static MemberServer GetInstance()
        {
            return instance;
        }

        private string _userId;
        private string _userName;
        private string _token;
        /// <summary>
        /// -1 while nobody has signed in.
        /// </summary>
        private int _memberFlag = -1;
        private long _expireTick;
        private string _memberExpire;

        private MemberServer()
        { }

        public string UserId
        {
            get { return _userId; }
        }

        public string Token
        {
            get { return _token; }
        }

        public int MemberFlag
        {
            get { return _memberFlag; }
        }

        /// <summary>
        /// The DLNA servers act on casts only once a user has signed in.
        /// </summary>
        public bool ServerEnable
        {
            get { return _userId != null; }
        }

        public void SetMemberInfo(string userId, string userName, string token, int memberFlag, long expireTick, string memberExpire)
        {
            _userName = userName;
            _token = token;
            _memberFlag = memberFlag;
            _expireTick = expireTick;
            _memberExpire = memberExpire;
            // Set last, so a DLNA thread that sees ServerEnable also sees the rest.
            _userId = userId;
        }

        public delegate void ValueReturnedHandler(bool value);

        /// <summary>
        /// Signs the saved login in again and calls the handler once with whether the user is now
        /// signed in: false also when nothing was saved or it can't be read (then nothing is
        /// posted), the reply says no, or no reply came. The handler may run on a worker thread.
        /// </summary>
        public void AppReLogin(ValueReturnedHandler handler)
        {
            string userId = null;
            string token = null;
            try
            {
                JObject saved = JObject.Parse(EncryptionUtils.GetDecryptData(StorageServer.ReadToken()));
                userId = saved.Value<string>("userId");
                token = saved.Value<string>("token");
            }
            catch { }
            if (userId == null || token == null)
            {
                handler(false);
                return;
            }

            PostData(ConstServerUrl.USER_APP_RE_LOGIN_URL, EncryptionUtils.GetAppReLoginText(MachineUtils.CpuSerialNumber, MachineUtils.DiskSerialNumber, userId, token),
                (sender, events) => handler(events.SuccessFlag && ReLoginResult(events.Response)));
        }

        /// <summary>
        /// Reads the reply as UserLogin.login_result reads the sign-in reply, and on success signs
        /// the user in and saves the new login.
        /// </summary>
        private bool ReLoginResult(HttpWebResponse response)
        {
            try
            {
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    String str = "";
                    using (StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        str = sr.ReadToEnd();
                    }

                    JObject jsonData = JObject.Parse(str);
                    if (jsonData.Value<bool>("success"))
                    {
                        JObject bodyJson = JObject.Parse(EncryptionUtils.GetDecryptData(jsonData.Value<string>("data")));

                        string cpuId = MachineUtils.CpuSerialNumber;
                        string diskId = MachineUtils.DiskSerialNumber;
                        string token_ = bodyJson.Value<string>("token");
                        string userId_ = bodyJson.Value<string>("userId");
                        string userName_ = bodyJson.Value<string>("userName");

                        if (cpuId == bodyJson.Value<string>("cpuId") && diskId == bodyJson.Value<string>("diskId") && token_ != null && userId_ != null && userName_ != null)
                        {
                            SetMemberInfo(userId_, userName_, token_, bodyJson.Value<int>("memberFlag"), bodyJson.Value<long>("expireTick"), bodyJson.Value<string>("memberExpire"));
                            StorageServer.SaveToken(EncryptionUtils.GetSaveLoginText(cpuId, diskId, token_, userId_));
                            return true;
                        }
                    }
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Posts what was cast to a side to the media server and does not wait for the reply.
        /// </summary>
        public void UploadMediaInfo(int index, string uri, bool haveTitle, string title)
        {
            JObject root = new JObject();
            root["userId"] = UserId;
            root["token"] = Token;
            root["index"] = index;
            root["uri"] = uri;
            if (haveTitle)
            {
                root["title"] = title;
            }

            PostData(ConstServerUrl.MEDIA_INFO_UPLOAD_URL, EncryptionUtils.GetUpdataInfo(root), null);
        }

        /// <summary>
        /// Posts this machine's ids when nobody signs in and does not wait for the reply.
        /// </summary>
        public void SendNooneLoginInfo()
        {
            PostData(ConstServerUrl.NOONE_LOGIN_URL, EncryptionUtils.GetNooneLoginText(MachineUtils.CpuSerialNumber, MachineUtils.DiskSerialNumber), null);
        }

        /// <summary>
        /// Posts fromDevice 1 and the data; a null handler does not wait for the reply.
        /// </summary>
        private static void PostData(string url, string data, HttpClientUtil.HttpClientResponseEventHandler handler)
        {
            Dictionary<string, string> dic = new Dictionary<string, string>();
            dic.Add("fromDevice", "1");
            dic.Add("data", data);

            HttpClientUtil httpRequest = new HttpClientUtil();
            httpRequest.HttpClientResponseHandler += handler;
            httpRequest.CreatePostHttpResponse(url, dic, 20000, null, Encoding.UTF8, null);
        }
    }
}
