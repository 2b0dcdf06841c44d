// Stand-in for the maker's user and media servers that ConstServerUrl names, which cannot be had.
// It speaks the program's texts through src/EncryptionUtils.cs. It sends no text message and
// takes any code, prints the cast information uploaded to it, and serves the hot cast in
// hotplay.json. It sells nothing: every user it signs in has no membership.
using System;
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
                    JObject user = new JObject();
                    user["cpuId"] = login["cpuId"];
                    user["diskId"] = login["diskId"];
                    user["token"] = CryptoRandomStringGenerator.Generate(32);
                    user["userId"] = "u" + form["phone"];
                    user["userName"] = form["phone"];
                    user["memberFlag"] = 0;
                    user["expireTick"] = 0;
                    user["memberExpire"] = "";
                    // Made the way EncryptionUtils.GetDecryptData reads it back.
                    string str = CryptoRandomStringGenerator.Generate(10);
                    reply = Reply(true);
                    reply["data"] = str + EncryptionUtils.AESEncrypt(user.ToString(Formatting.None), str + "<KEY1>");
                }
            }
            else if (path == "portal-app/info")
            {
                Console.WriteLine("info: " + EncryptionUtils.GetDecryptInfoData(form["data"]));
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
