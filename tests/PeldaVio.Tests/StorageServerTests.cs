using System.IO;
using Xunit;

namespace PeldaVio.Tests
{
    public class StorageServerTests
    {
        [Fact]
        public void SaveTokenReplacesTheTextSavedBefore()
        {
            StorageServer.SaveToken("first login text");
            StorageServer.SaveToken("second");

            Assert.Equal("second", File.ReadAllText(StorageServer.TokenFile));
        }
    }
}
