// Stand-in for the maker's user and media servers that ConstServerUrl names, which cannot be had.
// It speaks the program's texts through src/EncryptionUtils.cs. It sends no text message and
// takes any code, reopens a login with the token it gave while it runs, prints the cast and
// not-signed-in information sent to it, and serves the hot cast in hotplay.json. It sells
// nothing: every user it signs in has no membership.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PeldaVio.PortalServer
{
    class Program
    {
        // The token given to each userId at mobileCodeAppLogin, while this run lasts.
        private static readonly Dictionary<string, string> tokens = new Dictionary<string, string>();

        static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8090/";
            string basePath = new Uri(prefix).AbsolutePath;
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("portal stand-in listening on " + prefix);
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                try
                {
                    Answer(ctx, ctx.Request.Url.AbsolutePath.Substring(basePath.Length));
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    ctx.Response.StatusCode = 500;
                }
                ctx.Response.Close();
            }
        }

        private static void Answer(HttpListenerContext ctx, string path)
        {
            NameValueCollection form;
            using (StreamReader reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
            {
                form = HttpUtility.ParseQueryString(reader.ReadToEnd());
            }

            JObject reply;
            if (path == "portal-api/user/sendMobileCode")
            {
                reply = Regex.IsMatch(form["phone"] ?? "", @"^\d{11}$") ? Reply(true) : Reply(false, "请输入正确的电话号码");
            }
            else if (path == "portal-api/user/mobileCodeAppLogin")
            {
                JObject login = ReadJson(EncryptionUtils.GetDecryptData(form["data"]));
                if (login == null)
                {
                    reply = Reply(false, "登录信息错误");
                }
                else
                {
                    string userId = "u" + form["phone"];
                    tokens[userId] = CryptoRandomStringGenerator.Generate(32);
                    reply = UserReply(login, userId);
                }
            }
            else if (path == "portal-api/user/appLogin")
            {
                // Reopens only with the token this run gave that user at mobileCodeAppLogin.
                JObject login = ReadJson(EncryptionUtils.GetDecryptData(form["data"]));
                string token;
                if (login != null && tokens.TryGetValue(login.Value<string>("userId") ?? "", out token) && token == login.Value<string>("token"))
                {
                    reply = UserReply(login, login.Value<string>("userId"));
                }
                else
                {
                    reply = Reply(false, "登录已失效，请重新登录");
                }
            }
            else if (path == "portal-app/info" || path == "portal-app/getInfo")
            {
                Console.WriteLine(path.Substring("portal-app/".Length) + ": " + EncryptionUtils.GetDecryptInfoData(form["data"]));
                reply = Reply(true);
            }
            else if (path == "portal-app/list/hotPlayList")
            {
                JObject hot = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "hotplay.json")));
                hot["data"]["dataTime"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                reply = Reply(true);
                reply["data"] = EncryptionUtils.GetUpdataInfo(hot);
            }
            else
            {
                ctx.Response.StatusCode = 404;
                return;
            }

            byte[] bs = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = bs.Length;
            ctx.Response.OutputStream.Write(bs, 0, bs.Length);
        }

        /// <summary>
        /// The signed-in user, with the machine ids sent and the token given to the user.
        /// </summary>
        private static JObject UserReply(JObject login, string userId)
        {
            JObject user = new JObject();
            user["cpuId"] = login["cpuId"];
            user["diskId"] = login["diskId"];
            user["token"] = tokens[userId];
            user["userId"] = userId;
            user["userName"] = userId.Substring(1);
            user["memberFlag"] = 0;
            user["expireTick"] = 0;
            user["memberExpire"] = "";
            // Made the way EncryptionUtils.GetDecryptData reads it back.
            string str = CryptoRandomStringGenerator.Generate(10);
            JObject reply = Reply(true);
            reply["data"] = str + EncryptionUtils.AESEncrypt(user.ToString(Formatting.None), str + "<KEY1>");
            return reply;
        }

        private static JObject Reply(bool success, string msg = null)
        {
            JObject reply = new JObject();
            reply["success"] = success;
            if (msg != null)
                reply["msg"] = msg;
            return reply;
        }

        private static JObject ReadJson(string text)
        {
            try
            {
                return JObject.Parse(text);
            }
            catch
            {
                return null;
            }
        }
    }
}
