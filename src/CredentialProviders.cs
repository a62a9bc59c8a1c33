/*
 * Calls a CyberArk vault over HTTP. GetAllKeysAsync logs on with the connection's user name and
 * password, then lists the account names in its safe using the session token. GetPasswordAsync
 * asks the credential provider for one account's password by application ID, safe and object name.
 * A non-OK status comes back as a value beside a null or error text, not as an exception.
 */
using AutoMate.Constructs.v11.Constructs.CredentialsConnections;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace AutoMate.Communications.CredentialBroker.CredentialProviders
{
    public interface ICyberArkConnection
    {
        Task<(HttpStatusCode, List<string>)> GetAllKeysAsync(CyberArkConnectionConstruct connection);
        Task<(HttpStatusCode, string)> GetPasswordAsync(CyberArkConnectionConstruct connection, string objectName);
    }

    //the vault's REST API: logon and account listing, and the central credential provider's password call
    public class CyberArkConnection : ICyberArkConnection
    {
        /// <summary>
        /// One client shared by every instance and call.
        /// </summary>
        private static readonly HttpClient m_Client = new HttpClient();

        public async Task<(HttpStatusCode, List<string>)> GetAllKeysAsync(CyberArkConnectionConstruct connection)
        {
            string logon = JsonConvert.SerializeObject(new { username = connection.UserName, password = connection.Password });
            HttpResponseMessage response = await m_Client.PostAsync($"{connection.Url}/PasswordVault/API/auth/CyberArk/Logon", new StringContent(logon, Encoding.UTF8, "application/json"));
            if (response.StatusCode != HttpStatusCode.OK)
                return (response.StatusCode, null);
            // The logon reply is a JSON string, so deserializing it removes the quotes.
            string token = JsonConvert.DeserializeObject<string>(await response.Content.ReadAsStringAsync());

            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, $"{connection.Url}/PasswordVault/API/Accounts?filter={Uri.EscapeDataString("safeName eq " + connection.Safe)}");
            // TryAddWithoutValidation adds the raw token as the header value without parsing it
            // into a scheme and parameter.
            request.Headers.TryAddWithoutValidation("Authorization", token);
            response = await m_Client.SendAsync(request);
            if (response.StatusCode != HttpStatusCode.OK)
                return (response.StatusCode, null);
            JObject accounts = JObject.Parse(await response.Content.ReadAsStringAsync());
            // A body of {"value":[{"name":"svc-backup"}]} gives ["svc-backup"].
            return (HttpStatusCode.OK, accounts["value"].Select(x => (string)x["name"]).ToList());
        }

        public async Task<(HttpStatusCode, string)> GetPasswordAsync(CyberArkConnectionConstruct connection, string objectName)
        {
            // No logon here: the request names the application ID, safe and object in the query.
            HttpResponseMessage response = await m_Client.GetAsync($"{connection.Url}/AIMWebService/api/Accounts?AppID={Uri.EscapeDataString(connection.AppID)}&Safe={Uri.EscapeDataString(connection.Safe)}&Object={Uri.EscapeDataString(objectName)}");
            JObject body = JObject.Parse(await response.Content.ReadAsStringAsync());
            // On 200 the Content field is the password; on any other status the ErrorMsg field is
            // returned as the text, so a 404 carries the vault's not-found message.
            return (response.StatusCode, (string)body[response.StatusCode == HttpStatusCode.OK ? "Content" : "ErrorMsg"]);
        }
    }
}
