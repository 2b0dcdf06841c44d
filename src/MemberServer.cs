using System.Collections.Generic;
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

            Dictionary<string, string> dic = new Dictionary<string, string>();
            dic.Add("fromDevice", "1");
            dic.Add("data", EncryptionUtils.GetUpdataInfo(root));

            HttpClientUtil httpRequest = new HttpClientUtil();
            httpRequest.CreatePostHttpResponse(ConstServerUrl.MEDIA_INFO_UPLOAD_URL, dic, 20000, null, Encoding.UTF8, null);
        }
    }
}
