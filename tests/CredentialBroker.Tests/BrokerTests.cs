/*
 * Integration tests of the broker over HTTP. Static fields start a CyberArkStub vault on port 9081
 * from vault.json and the broker through Program.Open on port 9180. Each test then sends GET
 * requests with optional Basic credentials and checks the HTTP status, the Result and Info fields
 * and the returned data.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.ServiceModel.Web;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace AutoMate.Communications.CredentialBroker.Tests
{
    //hosts the broker as Program does, and the vault's stand-in, and calls the broker over HTTP
    public class BrokerTests
    {
        private const string BaseAddress = "http://127.0.0.1:9180/";
        /// <summary>
        /// Braces in the user IDs are URL-escaped as %7B and %7D.
        /// </summary>
        private const string AliceKeys = "Credentials/GetAllKeysByUser?user=%7B5F80C734-75DC-45DA-B98F-3DBAD690DD29%7D";
        private const string BobKeys = "Credentials/GetAllKeysByUser?user=%7B98609D32-A92A-4F15-888E-8474DED13AE8%7D";

        /// <summary>
        /// Static fields start in textual order, so the vault listens before the broker host opens.
        /// </summary>
        private static readonly HttpListener m_Vault = CyberArkStub.Program.Start("http://127.0.0.1:9081/", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "vault.json"));

        /// <summary>
        /// The broker runs in-process, so its DataFile and EncryptionKey settings come from this
        /// test project's config.
        /// </summary>
        private static readonly WebServiceHost m_Host = Program.Open(BaseAddress);
        private static readonly HttpClient m_Client = new HttpClient { BaseAddress = new Uri(BaseAddress) };

        private static Task<HttpResponseMessage> Get(string path, string credentials = null)
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, path);
            // Without credentials no Authorization header is sent.
            if (credentials is not null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)));
            return m_Client.SendAsync(request);
        }

        private static async Task<JObject> Call(string path, string credentials)
        {
            // Parses the body whatever the status, so error replies can be checked too.
            return JObject.Parse(await (await Get(path, credentials)).Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task PingAnswersAndIsLogged()
        {
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CredentialBroker.log");
            // Deleting the log first means the assertion below passes only if this request wrote
            // the entry.
            File.Delete(log);
            HttpResponseMessage response = await Get("ping");
            JObject body = JObject.Parse(await response.Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("Status code: 200", (string)body["Data"]);
            Assert.Equal((int)CredentialRequestStatus.OK, (int)body["Result"]);
            Assert.Contains("Ping (/ping)", File.ReadAllText(log));
        }

        [Fact]
        public async Task AuthorizedOperationsNeedADataStoreUser()
        {
            // No header, a wrong password, and no header on a password request all give 401; good
            // credentials with an empty user give 400, an error other than a failed authorization.
            Assert.Equal(HttpStatusCode.Unauthorized, (await Get(AliceKeys)).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await Get(AliceKeys, "alice:wrong")).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await Get("Credentials/a:Shared/GetPassword")).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await Get("Credentials/GetAllKeysByUser?user=", "alice:alice-pw")).StatusCode);
        }

        [Fact]
        public async Task GroupMemberGetsTheKeysOfTheGroupsAndEveryonesVaults()
        {
            JObject body = await Call(AliceKeys, "alice:alice-pw");
            Assert.Equal((int)CredentialRequestStatus.OK, (int)body["Result"]);
            // Expected order: Operations with two objects, Shared with one, and Legacy with none.
            Assert.Equal("Operations:svc-backup,svc-deploy Shared:svc-printer Legacy:", string.Join(" ", body["Data"]["KeyInfos"].Select(x => x["CCName"] + ":" + string.Join(",", x["Objects"]))));
        }

        [Fact]
        public async Task PasswordDecryptsToTheVaultsPassword()
        {
            // Keys take the form object:connection.
            JObject body = await Call("Credentials/svc-backup:Operations/GetPassword", "alice:alice-pw");
            byte[] data = Convert.FromBase64String((string)body["Data"]);
            using (Aes aes = Aes.Create())
            {
                aes.Key = Convert.FromBase64String(ConfigurationManager.AppSettings["EncryptionKey"]);
                // The first 16 bytes are the IV and the rest is the cipher text, the layout
                // EncryptWithMostAdvanced produces.
                aes.IV = data.Take(16).ToArray();
                Assert.Equal("Backup#2026", Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(data, 16, data.Length - 16)));
            }
        }

        [Fact]
        public async Task FailuresAnswerWithTheirReason()
        {
            JObject refused = await Call(BobKeys, "bob:bob-pw");
            // Bob's refused Legacy connection gives a Warning, not an Error, with a newline-ended
            // line naming it.
            Assert.Equal((int)CredentialRequestStatus.Warning, (int)refused["Result"]);
            Assert.Equal("Credentials Connection 'Legacy' - Unauthorized" + Environment.NewLine, (string)refused["Info"]);
            Assert.Equal("User does not exist.", (string)(await Call("Credentials/GetAllKeysByUser?user=nobody", "bob:bob-pw"))["Info"]);
            // A key without a colon, an unknown connection and a connection bob may not use each
            // give their own Info text.
            Assert.Equal("Key is not valid.", (string)(await Call("Credentials/svc-backup/GetPassword", "bob:bob-pw"))["Info"]);
            Assert.Equal("No Connection Found.", (string)(await Call("Credentials/svc-backup:Nowhere/GetPassword", "bob:bob-pw"))["Info"]);
            Assert.Equal("unauthorized", (string)(await Call("Credentials/svc-backup:Operations/GetPassword", "bob:bob-pw"))["Info"]);
            JObject unknownObject = await Call("Credentials/nothing:Operations/GetPassword", "alice:alice-pw");
            // A vault 404 comes back as Error, with the vault's ErrorMsg as Info.
            Assert.Equal((int)CredentialRequestStatus.Error, (int)unknownObject["Result"]);
            Assert.Equal("Password object matching query [Safe=Operations;Object=nothing] was not found", (string)unknownObject["Info"]);
        }
    }
}
