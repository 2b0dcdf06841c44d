/*
 * Starts an HttpServerHelper on a free loopback port, checks that a POST is answered "OK" and a
 * GET "No Data!", then stops it and checks that IsOpen is false.
 */
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace PeldaVio.Tests
{
    public class HttpServerHelperTests
    {
        [Fact]
        public async Task AnswersPostWithOkAndGetWithNoDataThenStops()
        {
            string prefix = LoopbackServer.FreePrefix();
            HttpServerHelper server = new HttpServerHelper(new[] { prefix });
            server.Start();
            using (HttpClient client = new HttpClient())
            {
                HttpResponseMessage response = await client.PostAsync(prefix + "x", new StringContent("body"));
                string post = await response.Content.ReadAsStringAsync();
                string get = await client.GetStringAsync(prefix + "x");

                Assert.Equal("OK", post);
                Assert.Equal("No Data!", get);
            }

            server.Stop();
            Assert.False(server.IsOpen);
        }
    }
}
