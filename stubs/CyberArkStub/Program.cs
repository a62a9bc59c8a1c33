// The vault server's stand-in, for tests and tries; not the vault. It serves the three calls the broker makes
// (logon, account listing, password) from a JSON data file, with tokens issued at logon.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace CyberArkStub
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Start(args[0], args[1]);
            Console.WriteLine($"Vault stand-in listening at {args[0]}");
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(string prefix, string dataFile)
        {
            JObject vault = JObject.Parse(File.ReadAllText(dataFile));
            // Tokens here never expire and are kept until the process ends, unlike the vault's
            // sessions, which time out.
            HashSet<string> tokens = new HashSet<string>();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    (int status, object body) answer = Answer(context.Request, vault, tokens);
                    byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer.body));
                    context.Response.StatusCode = answer.status;
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static (int, object) Answer(HttpListenerRequest request, JObject vault, HashSet<string> tokens)
        {
            string path = request.Url.AbsolutePath;
            if (request.HttpMethod == "POST" && path == "/PasswordVault/API/auth/CyberArk/Logon")
            {
                JObject logon = JObject.Parse(new StreamReader(request.InputStream).ReadToEnd());
                string user = (string)logon["username"] ?? "";
                string password = (string)vault["Users"][user];
                if (password is null || password != (string)logon["password"])
                    return (401, new { ErrorCode = "PASWS013E", ErrorMessage = $"Authentication failure for user [{user}]." });
                string token = Guid.NewGuid().ToString("N");
                tokens.Add(token);
                return (200, token);
            }
            if (request.HttpMethod == "GET" && path == "/PasswordVault/API/Accounts")
            {
                if (!tokens.Contains(request.Headers["Authorization"] ?? ""))
                    return (401, new { ErrorMessage = "The session token is missing or unknown." });
                string filter = request.QueryString["filter"];
                // Only the exact filter "safeName eq <safe>" selects a safe here, so no filter
                // gives no accounts, whereas the vault's Accounts call then lists every account
                // the user may see.
                var accounts = ((JObject)vault["Safes"]).Properties().Where(x => filter == "safeName eq " + x.Name)
                    .SelectMany(x => ((JObject)x.Value).Properties()).Select(x => new { name = x.Name });
                return (200, new { value = accounts });
            }
            if (request.HttpMethod == "GET" && path == "/AIMWebService/api/Accounts")
            {
                string appId = request.QueryString["AppID"], safe = request.QueryString["Safe"], objectName = request.QueryString["Object"];
                if (!vault["AppIDs"].Values<string>().Contains(appId))
                    return (403, new { ErrorCode = "APPAP227E", ErrorMsg = $"Application [{appId}] is not allowed to fetch passwords." });
                string password = (string)vault["Safes"][safe ?? ""]?[objectName ?? ""];
                if (password is null)
                    return (404, new { ErrorCode = "APPAP004E", ErrorMsg = $"Password object matching query [Safe={safe};Object={objectName}] was not found" });
                return (200, new { Content = password });
            }
            return (404, null);
        }
    }
}
