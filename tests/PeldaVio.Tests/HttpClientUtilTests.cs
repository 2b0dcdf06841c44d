/*
 * Posts form fields through HttpClientUtil to a LoopbackServer and checks both ends. It checks
 * which fields arrive, that an error status still reaches the handler as a response, and that with
 * no listener SuccessFlag is false. Post blocks on a TaskCompletionSource that the response
 * handler completes, because the handler may run after CreatePostHttpResponse returns.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace PeldaVio.Tests
{
    public class HttpClientUtilTests
    {
        /// <summary>
        /// Posts the fields and gives back what the handler saw: the response is read inside the
        /// handler, because it is closed once the handler returns.
        /// </summary>
        private static (bool Success, HttpStatusCode Status, string Body) Post(string url, Dictionary<string, string> fields)
        {
            var result = new TaskCompletionSource<(bool, HttpStatusCode, string)>();
            HttpClientUtil httpRequest = new HttpClientUtil();
            httpRequest.HttpClientResponseHandler += (sender, e) =>
            {
                if (!e.SuccessFlag)
                {
                    // Status 0 and a null body only mark the failure; the tests then look at
                    // Success alone.
                    result.SetResult((false, 0, null));
                    return;
                }
                using (StreamReader sr = new StreamReader(e.Response.GetResponseStream(), Encoding.UTF8))
                {
                    result.SetResult((true, e.Response.StatusCode, sr.ReadToEnd()));
                }
            };
            httpRequest.CreatePostHttpResponse(url, fields, 5000, null, Encoding.UTF8, null);
            // Fails the test instead of hanging when the handler never runs.
            Assert.True(result.Task.Wait(15000), "the handler was not called");
            return result.Task.Result;
        }

        [Fact]
        public void FormFieldsArriveAndTheHandlerReadsTheReply()
        {
            using (LoopbackServer server = new LoopbackServer(200, "答复"))
            {
                // The data field holds +, =, &, a space and Chinese text, so it can only arrive
                // unchanged if HttpClientUtil encodes it for the form body.
                var reply = Post(server.Prefix + "form", new Dictionary<string, string> { { "phone", "13800000000" }, { "data", "a+b=c&d 电话" } });

                // NextRequest parses the body with ParseQueryString and waits up to ten seconds.
                var request = server.NextRequest();
                Assert.Equal("/form", request.Path);
                Assert.Equal("13800000000", request.Form["phone"]);
                Assert.Equal("a+b=c&d 电话", request.Form["data"]);
                Assert.Equal((true, HttpStatusCode.OK, "答复"), reply);
            }
        }

        [Fact]
        public void AnErrorStatusStillReachesTheHandlerAsAResponse()
        {
            using (LoopbackServer server = new LoopbackServer(500, "failed"))
            {
                var reply = Post(server.Prefix, new Dictionary<string, string> { { "fromDevice", "1" } });

                // A 500 reply still counts as a response: Success is true and the body is read.
                Assert.Equal((true, HttpStatusCode.InternalServerError, "failed"), reply);
            }
        }

        [Fact]
        public void NoListenerGivesSuccessFlagFalse()
        {
            // Nothing listens on the probed port, so the post cannot connect.
            var reply = Post(LoopbackServer.FreePrefix(), new Dictionary<string, string> { { "fromDevice", "1" } });

            Assert.False(reply.Success);
        }
    }
}
