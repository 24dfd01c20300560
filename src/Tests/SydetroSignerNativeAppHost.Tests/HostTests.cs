/*
 * Runs the host executable under mono as a child process and checks its replies to single
 * length-prefixed JSON messages sent through Send. Helpers read the first certificate with a
 * private key from the current user's store and verify signatures over one fixed SHA-256 digest.
 * Several tests point XDG_CONFIG_HOME at other folders and expect the host to find no usable
 * certificate there.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SydetroSignerNativeAppHost.Tests
{
    public class HostTests
    {
        /// <summary>
        /// SHA-256 of the UTF-8 bytes of "document": 32 bytes that are sent base64-encoded for
        /// signing and checked again in Verifies.
        /// </summary>
        private static readonly byte[] Digest = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("document"));

        private static JObject Send(string json, string configHome = null)
        {
            var info = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SydetroSignerNativeAppHost.exe"))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            if (configHome != null)
            {
                info.EnvironmentVariables["XDG_CONFIG_HOME"] = configHome;
            }
            using (var host = Process.Start(info))
            {
                var bytes = Encoding.UTF8.GetBytes(json);
                // Frames the request with a 4-byte length in the machine's byte order, e.g. 20
                // bytes of JSON follow the bytes 14 00 00 00 on a little-endian machine.
                host.StandardInput.BaseStream.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
                host.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
                // Closing input signals end of stream; the copy below reads until the host closes
                // its output.
                host.StandardInput.Close();
                var answer = new MemoryStream();
                host.StandardOutput.BaseStream.CopyTo(answer);
                host.WaitForExit();
                // Skips the reply's 4-byte length prefix and parses the rest as one JSON object;
                // no output at all yields null.
                return answer.Length == 0 ? null : JObject.Parse(Encoding.UTF8.GetString(answer.ToArray(), 4, (int)answer.Length - 4));
            }
        }

        private static X509Certificate2 StoreCertificate()
        {
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            // Applies no validity, algorithm or usage filter, so tests comparing with the host's
            // choice need this certificate to be the one the host picks.
            return store.Certificates.Cast<X509Certificate2>().First(c => c.HasPrivateKey);
        }

        private static string SignDocumentHash(string hash)
        {
            var message = new JObject { ["actionName"] = "signDocumentHash", ["certificate"] = Convert.ToBase64String(StoreCertificate().RawData), ["hash"] = hash };
            return Send(message.ToString())["hash"].Value<string>();
        }

        private static bool Verifies(string signature)
        {
            // Uses SHA-256 with PKCS#1 padding, the same parameters as the signing side, against
            // the fixed Digest.
            return StoreCertificate().GetRSAPublicKey().VerifyHash(Digest, Convert.FromBase64String(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }

        [Fact]
        public void SelectCertificateAnswersTheCertificateOfTheStoreWithItsPrivateKey()
        {
            Assert.Equal(Convert.ToBase64String(StoreCertificate().RawData), Send("{\"actionName\":\"selectCertificate\"}")["hash"].Value<string>());
        }

        [Fact]
        public void SignDocumentHashAnswersASignatureThatVerifies()
        {
            Assert.True(Verifies(SignDocumentHash(Convert.ToBase64String(Digest))));
        }

        [Fact]
        public void SignDocumentHashWithNoneAnswersTheSimpleName()
        {
            // The literal hash "none" makes the host answer the certificate's simple name instead
            // of a signature.
            Assert.Equal(StoreCertificate().GetNameInfo(X509NameType.SimpleName, false), SignDocumentHash("none"));
        }

        [Fact]
        public void SignFileHashIndexAnswersASignatureThatVerifiesAndKeepsTheOtherFields()
        {
            // Routed by messageType rather than actionName; tabId 3 must come back unchanged in
            // the reply.
            var answer = Send("{\"messageType\":\"signFileHashIndex\",\"tabId\":3,\"hash\":\"" + Convert.ToBase64String(Digest) + "\"}");
            Assert.True(Verifies(answer["hash"].Value<string>()));
            Assert.Equal(3, answer["tabId"].Value<int>());
        }

        [Fact]
        public void MessageLoopAnswersEchoExitAndUnknownAction()
        {
            Assert.Equal("echo: ping", Send("{\"messageType\":\"ping\"}")["hash"].Value<string>());
            Assert.Equal("exit", Send("{\"messageType\":\"exit\"}")["hash"].Value<string>());
            var answer = Send("{\"actionName\":\"nothing\"}");
            // An unknown actionName still gets a reply, carrying the error text and messageType
            // signFileHostResult.
            Assert.Equal("No function with name 'nothing' was found.", answer["errorMessage"].Value<string>());
            Assert.Equal("signFileHostResult", answer["messageType"].Value<string>());
        }

        [Fact]
        public void MessageThatIsNotJsonGetsNoAnswer()
        {
            Assert.Null(Send("not json"));
        }

        [Fact]
        public void NoUsableCertificateAnswersCancelAndNone()
        {
            // A fresh empty folder used as config home, so the host sees no certificates.
            var empty = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            Assert.Equal("CANCEL", Send("{\"actionName\":\"selectCertificate\"}", empty)["hash"].Value<string>());
            Assert.Equal("CANCEL", Send("{\"messageType\":\"signFileHashIndex\",\"hash\":\"AA==\"}", empty)["hash"].Value<string>());
            Assert.Equal("none", Send("{\"actionName\":\"signDocumentHash\",\"certificate\":\"\",\"hash\":\"none\"}", empty)["hash"].Value<string>());
            // A config folder named unusable under the application data folder must hold no
            // certificate that passes selection.
            Assert.Equal("CANCEL", Send("{\"actionName\":\"selectCertificate\"}", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "unusable"))["hash"].Value<string>());
        }
    }
}
