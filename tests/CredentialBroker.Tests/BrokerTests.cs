using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.ServiceModel.Web;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace AutoMate.Communications.CredentialBroker.Tests
{
    //runs the broker's host as Program opens it, and calls it over HTTP
    public class BrokerTests
    {
        private const string BaseAddress = "http://127.0.0.1:9180/";
        private const string Alice = "{5F80C734-75DC-45DA-B98F-3DBAD690DD29}";

        private static readonly WebServiceHost m_Host = Program.Open(BaseAddress);
        private static readonly HttpClient m_Client = new HttpClient { BaseAddress = new Uri(BaseAddress) };

        private static Task<HttpResponseMessage> Get(string path, string credentials = null)
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, path);
            if (credentials is not null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)));
            return m_Client.SendAsync(request);
        }

        [Fact]
        public async Task PingAnswersAndIsLogged()
        {
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CredentialBroker.log");
            File.Delete(log);
            HttpResponseMessage response = await Get("ping");
            JObject body = JObject.Parse(await response.Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("Status code: 200", (string)body["Data"]);
            Assert.Equal(0, (int)body["Result"]);
            Assert.Contains("Ping (/ping)", File.ReadAllText(log));
        }

        [Fact]
        public async Task AuthorizedOperationsNeedADataStoreUser()
        {
            string keys = "Credentials/GetAllKeysByUser?user=" + Uri.EscapeDataString(Alice);
            Assert.Equal(HttpStatusCode.Unauthorized, (await Get(keys)).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await Get(keys, "alice:wrong")).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await Get("Credentials/a:Shared/GetPassword")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await Get(keys, "alice:alice-pw")).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await Get("Credentials/GetAllKeysByUser?user=", "alice:alice-pw")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await Get("ping")).StatusCode);
        }
    }
}
