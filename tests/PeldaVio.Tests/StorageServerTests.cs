/*
 * Checks that a second SaveToken replaces the first; it joins the MemberServer collection because
 * both use the one token file.
 */
using Xunit;

namespace PeldaVio.Tests
{
    [Collection("MemberServer")]
    public class StorageServerTests
    {
        [Fact]
        public void SaveTokenReplacesTheTextSavedBefore()
        {
            StorageServer.SaveToken("first login text");
            StorageServer.SaveToken("second");

            Assert.Equal("second", StorageServer.ReadToken());
        }
    }
}
