/*
 * Vault connection records: a stored connection with its vault type, allowed users and
 * authorization string, and the CyberArk settings that CyberArkConnection's calls read.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace AutoMate.Constructs.v11.Constructs.CredentialsConnections
{
    public class VaultConnectionConstruct : ObjectConstruct
    {
        public string Comment { get; set; }
        public string VaultType { get; set; }
        public List<string> AllowedUsers { get; set; }
        public string AuthorizationInformation { get; set; }
    }

    public class CyberArkConnectionConstruct
    {
        public string Url { get; set; }
        public string AppID { get; set; }
        public string Safe { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }

        /// <summary>
        /// Properties missing from the JSON stay null.
        /// </summary>
        public static CyberArkConnectionConstruct DeserializeObject(string json)
        {
            return JsonConvert.DeserializeObject<CyberArkConnectionConstruct>(json);
        }
    }
}
