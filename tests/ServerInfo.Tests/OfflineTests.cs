/*
 * Exercises the parts of ServerInfo that need no server: encryption of operator and user
 * credentials, Base64 conversion, the version text and the null address check. Each encryption
 * test checks the encrypted XML first, then requires decryption to give back the exact original
 * string.
 */
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace ASM970.control.Lib.ASC970ServerInfo.Tests
{
    /// <summary>
    /// サーバを使わない処理のテスト
    /// </summary>
    public class OfflineTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so no state carries between the facts.
        /// </summary>
        private readonly ServerInfo _info = new ServerInfo();

        [Fact]
        public void EncryptOpeInfoChangesFourAttributesAndDecryptOpeInfoRestoresThem()
        {
            // Name is not one of the four encrypted attributes and must come through unchanged in
            // both operators.
            string xml = "<OperatorList>"
                + "<Operator OperatorID=\"ope1\" OperatorPswd=\"pw1\" ASMUser=\"user1\" ASMPswd=\"asm1\" Name=\"A\" />"
                + "<Operator OperatorID=\"ope2\" OperatorPswd=\"pw2\" ASMUser=\"user2\" ASMPswd=\"asm2\" Name=\"B\" />"
                + "</OperatorList>";
            ResultData data = new ResultData { XmlData = xml };

            _info.EncryptOpeInfo(ref data);

            XElement[] encrypted = XElement.Parse(data.XmlData).Elements("Operator").ToArray();
            string[] names = { "OperatorID", "OperatorPswd", "ASMUser", "ASMPswd" };
            for (int i = 0; i < 2; i++)
            {
                Assert.Equal(i == 0 ? "A" : "B", (string)encrypted[i].Attribute("Name"));
                foreach (string name in names)
                {
                    string value = (string)encrypted[i].Attribute(name);
                    Assert.False(string.IsNullOrEmpty(value));
                    // Each encrypted value must appear nowhere in the source XML, which contains
                    // every plain value, so an attribute left as it was, or given another
                    // attribute's plain value, fails here.
                    Assert.DoesNotContain(value, xml);
                }
            }

            _info.DecryptOpeInfo(ref data);

            // Exact string equality means decryption must also keep attribute order and the
            // self-closing form.
            Assert.Equal(xml, data.XmlData);
        }

        [Fact]
        public void EncryptUserAndPasswdChangesOnlyTargetElements()
        {
            string xml = "<Root>"
                + "<Camera Username=\"cam\" Password=\"campw\" />"
                + "<Recorder Username=\"rec\" Password=\"recpw\" />"
                + "</Root>";
            ResultData data = new ResultData { XmlData = xml };

            // Only elements named by the second argument are encrypted, so the Recorder
            // credentials must stay plain.
            _info.EncryptUserAndPasswd(ref data, "Camera");

            XElement root = XElement.Parse(data.XmlData);
            XElement camera = root.Element("Camera");
            Assert.NotEqual("cam", (string)camera.Attribute("Username"));
            Assert.NotEqual("campw", (string)camera.Attribute("Password"));
            Assert.Equal("rec", (string)root.Element("Recorder").Attribute("Username"));
            Assert.Equal("recpw", (string)root.Element("Recorder").Attribute("Password"));

            _info.DecryptUserAndPasswd(ref data, "Camera");

            Assert.Equal(xml, data.XmlData);
        }

        [Fact]
        public void Base64RoundTripsAndDesOfNonBase64GivesEmpty()
        {
            string text = "camera-01:pass";
            _info.toBase64Str(ref text);
            Assert.Equal("Y2FtZXJhLTAxOnBhc3M=", text);
            _info.fromBase64Str(ref text);
            Assert.Equal("camera-01:pass", text);

            string notBase64 = "not base64!";
            // Input that is not Base64 gives an empty string through the ref argument instead of
            // an exception.
            _info.fromDESStr(ref notBase64, System.Text.Encoding.UTF8.GetBytes("CHANGEME"));
            Assert.Equal(string.Empty, notBase64);
        }

        [Fact]
        public void GetInfoGivesVersionAndBuildDateLines()
        {
            string info = _info.getInfo;

            Assert.StartsWith("Version=", info);
            // After the Version line come six CRLF-terminated date and time lines, four digits for
            // the year and two for the others, and the last one ends the string.
            Assert.Matches(@"\r\nYYYY=\d{4}\r\nMM=\d{2}\r\nDD=\d{2}\r\nhh=\d{2}\r\nmm=\d{2}\r\nss=\d{2}\r\n$", info);
        }

        [Fact]
        public void SetIpAddressNullIsParameterError()
        {
            // A null address is rejected with -2, the same code that the parameter checks of
            // getStructureList give.
            Assert.Equal(-2, _info.SetIpAddress(null));
        }
    }
}
