using System;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PeldaVio.Tests
{
    /// <summary>
    /// Points the media server setting at a listener of the test's own, before anything reads
    /// ConstServerUrl.
    /// </summary>
    public sealed class MediaServerFixture : IDisposable
    {
        internal LoopbackServer Server { get; } = new LoopbackServer(200, "{\"success\":true}");

        public MediaServerFixture()
        {
            Environment.SetEnvironmentVariable("PELDAVIO_MEDIA_SERVER_URL", Server.Prefix + "portal-app");
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }

    public class MemberServerTests : IClassFixture<MediaServerFixture>
    {
        private readonly LoopbackServer server;

        public MemberServerTests(MediaServerFixture fixture)
        {
            server = fixture.Server;
        }

        private JObject UploadedInfo()
        {
            var request = server.NextRequest();
            Assert.Equal("/portal-app/info", request.Path);
            Assert.Equal("1", request.Form["fromDevice"]);
            return JObject.Parse(EncryptionUtils.GetDecryptInfoData(request.Form["data"]));
        }

        [Fact]
        public void SignedInUserEnablesCastsAndUploadsWhatIsCast()
        {
            MemberServer member = MemberServer.GetInstance();
            Assert.False(member.ServerEnable);
            Assert.Equal(-1, member.MemberFlag);

            member.SetMemberInfo("u1", "13800000000", "token-1", 0, 0, "");
            Assert.True(member.ServerEnable);
            Assert.Equal(0, member.MemberFlag);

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
            Assert.False(info.ContainsKey("title"));
        }
    }
}
