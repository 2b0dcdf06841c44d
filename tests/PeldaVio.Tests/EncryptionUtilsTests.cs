/*
 * Checks that texts made by EncryptionUtils read back to what went in: the login text with both
 * machine ids and the info text with a non-ASCII address. It also checks that text under the other
 * key, garbled text, too short text or null reads back as "" rather than throwing.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace PeldaVio.Tests
{
    public class EncryptionUtilsTests
    {
        [Fact]
        public void LoginTextReadsBackWithTheMachineIds()
        {
            // GetDecryptData gives back JSON that holds both ids under cpuId and diskId.
            string text = EncryptionUtils.GetLoginText("CPU-1", "DISK-1");

            JObject json = JObject.Parse(EncryptionUtils.GetDecryptData(text));
            Assert.Equal("CPU-1", json.Value<string>("cpuId"));
            Assert.Equal("DISK-1", json.Value<string>("diskId"));
        }

        [Fact]
        public void InfoTextReadsBack()
        {
            JObject root = new JObject();
            root["uri"] = "http://127.0.0.1/视频.mp4";
            root["index"] = 1;

            string text = EncryptionUtils.GetUpdataInfo(root);

            // The compact JSON of the object, Chinese file name included, must come back exactly.
            Assert.Equal(root.ToString(Newtonsoft.Json.Formatting.None), EncryptionUtils.GetDecryptInfoData(text));
        }

        [Fact]
        public void TextUnderAnotherKeyOrGarbledReadsBackEmpty()
        {
            // A fixed prefix keeps the cipher text, and so the result under the other key, the same
            // on every run.
            string prefix = "ABCDEFGHIJ";
            // Built the way UserReply in the portal server builds its reply: the ten-character
            // prefix, then the AES text under that prefix joined to the key.
            string loginText = prefix + EncryptionUtils.AESEncrypt("{\"cpuId\":\"CPU-1\"}", prefix + "<KEY1>");
            Assert.Equal("{\"cpuId\":\"CPU-1\"}", EncryptionUtils.GetDecryptData(loginText));

            // The info reader works under the other key, so a login text reads back empty.
            Assert.Equal("", EncryptionUtils.GetDecryptInfoData(loginText));
            Assert.Equal("", EncryptionUtils.GetDecryptData(prefix + "not base64!"));
            Assert.Equal("", EncryptionUtils.GetDecryptData("short"));
            Assert.Equal("", EncryptionUtils.GetDecryptInfoData(null));
        }
    }
}
