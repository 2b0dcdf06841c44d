/*
 * Drives the MemberServer singleton against the two LoopbackServers that PortalFixture puts behind
 * the user and media server addresses. It covers casting while signed in, reopening a login from
 * the saved token, refusals, and the not-signed-in info. Each request is taken back with
 * NextRequest and decrypted with EncryptionUtils, so the tests check exactly what was sent. All
 * tests share one MemberServer, one token file and the same two listeners, so they run in one
 * collection. Each test takes the requests it causes, since NextRequest hands them out in arrival
 * order to whichever test asks next.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PeldaVio.Tests
{
    /// <summary>
    /// Points both server settings at listeners of the tests' own, before anything reads
    /// ConstServerUrl.
    /// </summary>
    public sealed class PortalFixture : IDisposable
    {
        /// <summary>
        /// The user server refuses by default; the reopen test swaps in a signed-in reply through
        /// Reply.
        /// </summary>
        internal LoopbackServer UserServer { get; } = new LoopbackServer(200, "{\"success\":false}");
        internal LoopbackServer MediaServer { get; } = new LoopbackServer(200, "{\"success\":true}");

        public PortalFixture()
        {
            // The addresses end in portal-api and portal-app, so requests arrive at the
            // /portal-api/... and /portal-app/... paths the tests assert.
            Environment.SetEnvironmentVariable("PELDAVIO_USER_SERVER_URL", UserServer.Prefix + "portal-api");
            Environment.SetEnvironmentVariable("PELDAVIO_MEDIA_SERVER_URL", MediaServer.Prefix + "portal-app");
        }

        public void Dispose()
        {
            UserServer.Dispose();
            MediaServer.Dispose();
        }
    }

    /// <summary>
    /// The signed-in user and the saved login are one each for the whole run, so the tests that
    /// use them run one after another.
    /// </summary>
    [CollectionDefinition("MemberServer")]
    public class MemberServerCollection : ICollectionFixture<PortalFixture>
    { }

    [Collection("MemberServer")]
    public class MemberServerTests
    {
        private readonly LoopbackServer userServer;
        private readonly LoopbackServer mediaServer;

        public MemberServerTests(PortalFixture fixture)
        {
            userServer = fixture.UserServer;
            mediaServer = fixture.MediaServer;
        }

        private JObject UploadedInfo()
        {
            // The next request the media server got, which must be a cast upload from the device
            // marked 1.
            var request = mediaServer.NextRequest();
            Assert.Equal("/portal-app/info", request.Path);
            Assert.Equal("1", request.Form["fromDevice"]);
            return JObject.Parse(EncryptionUtils.GetDecryptInfoData(request.Form["data"]));
        }

        private static bool AppReLogin()
        {
            var result = new TaskCompletionSource<bool>();
            // AppReLogin reports through a callback; the TaskCompletionSource lets the test wait
            // up to 15 seconds for it.
            MemberServer.GetInstance().AppReLogin(value => result.SetResult(value));
            Assert.True(result.Task.Wait(15000), "the handler was not called");
            return result.Task.Result;
        }

        /// <summary>
        /// The last sent reopen text, read back.
        /// </summary>
        private JObject ReLoginSent()
        {
            var request = userServer.NextRequest();
            Assert.Equal("/portal-api/user/appLogin", request.Path);
            Assert.Equal("1", request.Form["fromDevice"]);
            // The reopen text is read with the login key, unlike the info texts.
            return JObject.Parse(EncryptionUtils.GetDecryptData(request.Form["data"]));
        }

        [Fact]
        public void SignedInUserEnablesCastsAndUploadsWhatIsCast()
        {
            MemberServer member = MemberServer.GetInstance();
            // After SetMemberInfo with member flag 0 the server is enabled for casting.
            member.SetMemberInfo("u1", "13800000000", "token-1", 0, 0, "");
            Assert.True(member.ServerEnable);
            Assert.Equal(0, member.MemberFlag);

            // The upload carries the userId and token set above along with index, address and
            // title.
            member.UploadMediaInfo(1, "http://127.0.0.1/a.mp4", true, "标题");

            JObject info = UploadedInfo();
            Assert.Equal("u1", info.Value<string>("userId"));
            Assert.Equal("token-1", info.Value<string>("token"));
            Assert.Equal(1, info.Value<int>("index"));
            Assert.Equal("http://127.0.0.1/a.mp4", info.Value<string>("uri"));
            Assert.Equal("标题", info.Value<string>("title"));
        }

        [Fact]
        public void UploadWithoutTitleSendsNoTitle()
        {
            MemberServer.GetInstance().UploadMediaInfo(0, "http://127.0.0.1/b.mp4", false, "");

            JObject info = UploadedInfo();
            Assert.Equal("http://127.0.0.1/b.mp4", info.Value<string>("uri"));
            // With "" as title, the uploaded info has no title key at all.
            Assert.False(info.ContainsKey("title"));
        }

        [Fact]
        public void ReopenWithTheSavedLoginSignsInAndSavesTheNewToken()
        {
            // The saved login holds this machine's ids from MachineUtils, the same ids the reply
            // carries back.
            StorageServer.SaveToken(EncryptionUtils.GetSaveLoginText(MachineUtils.CpuSerialNumber, MachineUtils.DiskSerialNumber, "token-old", "u7"));
            JObject user = new JObject();
            user["cpuId"] = MachineUtils.CpuSerialNumber;
            user["diskId"] = MachineUtils.DiskSerialNumber;
            user["token"] = "token-new";
            user["userId"] = "u7";
            user["userName"] = "13800000007";
            user["memberFlag"] = 1;
            user["expireTick"] = 0;
            user["memberExpire"] = "";
            // A fixed prefix builds the reply the way the portal server's UserReply does.
            string prefix = "ABCDEFGHIJ";
            JObject reply = new JObject();
            reply["success"] = true;
            reply["data"] = prefix + EncryptionUtils.AESEncrypt(user.ToString(Formatting.None), prefix + "<KEY1>");
            // Reply is read per request, so this takes effect for the reopen below.
            userServer.Reply = reply.ToString(Formatting.None);

            // AppReLogin posts the saved userId and old token, then takes the new token from the
            // reply and saves it.
            Assert.True(AppReLogin());

            JObject sent = ReLoginSent();
            Assert.Equal("u7", sent.Value<string>("userId"));
            Assert.Equal("token-old", sent.Value<string>("token"));
            MemberServer member = MemberServer.GetInstance();
            Assert.Equal("u7", member.UserId);
            Assert.Equal("token-new", member.Token);
            Assert.Equal(1, member.MemberFlag);
            // The saved login now holds the new token, so the next reopen uses it.
            JObject saved = JObject.Parse(EncryptionUtils.GetDecryptData(StorageServer.ReadToken()));
            Assert.Equal("u7", saved.Value<string>("userId"));
            Assert.Equal("token-new", saved.Value<string>("token"));
        }

        [Fact]
        public void ReopenFailsWithNothingSavedOrARefusal()
        {
            // With no token file there is nothing to reopen, and AppReLogin gives false.
            File.Delete(StorageServer.TokenFile);
            Assert.False(AppReLogin());

            string saved = EncryptionUtils.GetSaveLoginText(MachineUtils.CpuSerialNumber, MachineUtils.DiskSerialNumber, "token-x", "u8");
            StorageServer.SaveToken(saved);
            // A refusal with success false and a message.
            userServer.Reply = "{\"success\":false,\"msg\":\"登录已失效\"}";
            Assert.False(AppReLogin());
            // The first request to arrive is the refused one: nothing was posted without a saved login.
            Assert.Equal("u8", ReLoginSent().Value<string>("userId"));
            // A refused reopen leaves the saved login text as it was.
            Assert.Equal(saved, StorageServer.ReadToken());
        }

        [Fact]
        public void NotSignedInInfoSendsTheMachineIds()
        {
            MemberServer.GetInstance().SendNooneLoginInfo();

            var request = mediaServer.NextRequest();
            Assert.Equal("/portal-app/getInfo", request.Path);
            Assert.Equal("1", request.Form["fromDevice"]);
            JObject ids = new JObject();
            ids["cpuId"] = MachineUtils.CpuSerialNumber;
            ids["diskId"] = MachineUtils.DiskSerialNumber;
            // The data must be exactly the compact JSON of cpuId then diskId, under the info key.
            Assert.Equal(ids.ToString(Formatting.None), EncryptionUtils.GetDecryptInfoData(request.Form["data"]));
        }
    }
}
