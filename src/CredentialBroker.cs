/*
 * Serves credential requests from one shared service instance. It answers a ping, lists the key
 * names from every stored vault connection, and looks up one object's password in one named
 * connection. Each public operation passes BaseMethod a logging delegate and a work delegate.
 * BaseMethod creates the response, runs both delegates, turns unhandled exceptions into an Error
 * result and appends a timed entry to a log file. Vault connection records come from the data
 * manager, and each vault call deserialises that vault's authorization information and goes
 * through the CyberArk connection.
 */
using AutoMate.BPAServer.DataManager.v11;
using AutoMate.Communications.CredentialBroker.Authorization;
using AutoMate.Communications.CredentialBroker.CredentialProviders;
using AutoMate.Constructs.v11;
using AutoMate.Constructs.v11.Constructs.CredentialsConnections;
using AutoMate.Utilities.v11;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace AutoMate.Communications.CredentialBroker
{
    /// <summary>
    /// One instance serves every call and calls may run in parallel, so the fields below are shared
    /// across requests and WriteToLog locks around the file append.
    /// </summary>
    [System.ServiceModel.ServiceBehavior(InstanceContextMode = System.ServiceModel.InstanceContextMode.Single, ConcurrencyMode = System.ServiceModel.ConcurrencyMode.Multiple)]
    public class CredentialBroker : ICredentialBroker
    {
        #region CONSTANTS

        /// <summary>
        /// GetPasswordAsync returns this as the Info text when the caller has no rights on the
        /// matched connection.
        /// </summary>
        protected const string AUTHFAILURE = "unauthorized";
        protected const string APIDisabled = "API disabled";
        protected const string InvalidLicense = "invalid license";

        #endregion CONSTANTS

        #region FIELDS

        protected readonly IStringManager m_stringManager;

        private readonly IBPAServerDataManager m_DataManager;
        private readonly ICyberArkConnection m_Connection;

        #endregion FIELDS

        #region CONSTRUCTORS

        public CredentialBroker() : this(null, null, null)
        {
        }

        /// <summary>
        /// BaseMethod passes this as the event source when it records an unhandled exception in the
        /// event log.
        /// </summary>
        protected string m_EventLogSourceName = "Automate Execution Server 2022";

        /// <summary>
        /// Each null argument is replaced by a default implementation, so the parameterless
        /// constructor builds the broker entirely from defaults.
        /// </summary>
        public CredentialBroker(IStringManager stringManager, IBPAServerDataManager dataManager, ICyberArkConnection connection)
        {
            m_stringManager = stringManager ?? new StringService();
            m_DataManager = dataManager ?? new BPAServerDataManager();
            m_Connection = connection ?? new CyberArkConnection();
        }

        #endregion CONSTRUCTORS

        #region METHODS

        /// <summary>
        /// Always reports OK. Data carries the text "Status code: 200" and Info the current UTC
        /// time in invariant culture, while the log line uses local time.
        /// </summary>
        public Task<Response<object>> PingAsync()
        {
            return BaseMethod<object>((log) =>
            {
                log.AppendLine();
                log.AppendFormat("{0}\r\n", DateTime.Now);
                log.AppendLine("Ping (/ping)");
            },
            theResponse =>
            {
                theResponse.Data = string.Format("Status code: {0}", (int)HttpStatusCode.OK);
                theResponse.Result = CredentialRequestStatus.OK;
                theResponse.Info = string.Format(CultureInfo.InvariantCulture, "DateTime: {0}", DateTime.UtcNow);
                return Task.CompletedTask;
            });
        }

        [AuthorizeAttribute]
        public Task<Response<KeyInfo>> GetAllKeysAsync(string userId)
        {
            // This is thrown before BaseMethod is entered and the method is not async, so the
            // exception reaches the caller directly instead of becoming an Error response.
            if (string.IsNullOrEmpty(userId))
                throw new ArgumentNullException("userId");
            return BaseMethod<KeyInfo>((log) =>
            {
                log.AppendLine();
                log.AppendFormat("{0}\r\n", DateTime.Now);
                log.AppendLine("GetAllKeysByUser (/Credentials/GetAllKeysByUser?user={user})");
            },
             async theResponse =>
             {
                 List<CredentialConnectionKeyInfo> listCredentialConnectionKeyInfo = new List<CredentialConnectionKeyInfo>();
                 ConstructCollection listOfUserGroups = null;
                 List<string> allowedUserGroupIds = new List<string>();
                 CredentialRequestStatus result = CredentialRequestStatus.OK;
                 string resultInfo = String.Empty;
                 UserConstruct user;
                 ConstructCollection vaultConnections;
                 try
                 {
                     // A failed lookup or a missing user ends the call with Error before any vault
                     // is contacted.
                     user = m_DataManager.GetRecord(userId, ConstructType.User) as UserConstruct;
                     if (user == null)
                     {
                         theResponse.Result = CredentialRequestStatus.Error;
                         theResponse.Info = "User does not exist.";
                         return;
                     }

                     vaultConnections = m_DataManager.GetAllVaultConnectionConstructs();
                     if (vaultConnections is not null)
                     {
                         // An empty vault list returns OK with an empty key list. A null list
                         // skips the group scan and the vault calls, and the call later returns OK
                         // with an empty list as well.
                         if (vaultConnections.Count == 0)
                         {
                             theResponse.Data = new KeyInfo() { KeyInfos = listCredentialConnectionKeyInfo };
                             theResponse.Result = CredentialRequestStatus.OK;
                             theResponse.Info = "No credentials connections found.";
                             return;
                         }

                         listOfUserGroups = m_DataManager.GetAllConstructs(ConstructType.UserGroup);
                    }
                }
                catch (Exception Ex)
                {
                    theResponse.Result = CredentialRequestStatus.Error;
                    theResponse.Info = Ex.Message;
                    return;
                }

                if (vaultConnections is not null)
                {
                    if (listOfUserGroups is not null)
                    {
                        // Collects the ids of enabled groups that include the caller, comparing
                        // ids case-insensitively. GetAllKeysForVaultAsync uses these ids to grant
                        // access through a group.
                        for (int i = 0; i < listOfUserGroups.Count; i++)
                        {
                            UserGroupConstruct theUserGroup = listOfUserGroups[i] as UserGroupConstruct;
                            if (theUserGroup is null) continue;
                            if (!theUserGroup.Enabled) continue;
                            foreach (string theUserID in theUserGroup.UserIDs)
                            {
                                if (userId.ToLowerInvariant() == theUserID.ToLowerInvariant())
                                {
                                    allowedUserGroupIds.Add(theUserGroup.ID);
                                    break;
                                }
                            }
                        }
                    }

                    // Vaults are queried concurrently. Each task catches its own errors and
                    // reports them in the tuple, so WhenAll returns one entry per vault instead of
                    // throwing.
                    var tasks = vaultConnections.Select(x => GetAllKeysForVaultAsync(x, userId, allowedUserGroupIds)).ToList();
                    var results = await Task.WhenAll(tasks);
                    listCredentialConnectionKeyInfo.AddRange(results.Where(x => x.Item1).Select(x => x.Item3));

                    resultInfo = string.Format(CultureInfo.InvariantCulture, "DateTime: {0}", DateTime.UtcNow);
                    // Each failed vault adds a line to Info with its name and error message. If
                    // every vault failed the status is Error, and if at least one succeeded it is
                    // Warning. For three vaults where one is unreachable, the response is Warning
                    // with two key entries and one failure line.
                    List<(bool, VaultConnectionConstruct, CredentialConnectionKeyInfo, Exception)> failures = results.Where(x => !x.Item1).ToList();
                    if (failures.Any())
                    {
                        StringBuilder sb = new StringBuilder();
                        foreach (var failure in failures)
                        {
                            sb.Append($"Credentials Connection '{failure.Item2?.Name}' - {failure.Item4?.Message}");
                            sb.Append(Environment.NewLine);
                        }
                        resultInfo = sb.ToString();
                        if (results.All(x => !x.Item1))
                        {
                            result = CredentialRequestStatus.Error;
                            theResponse.Result = result;
                            theResponse.Info = resultInfo;
                        }
                        else if (listCredentialConnectionKeyInfo?.Count > 0)
                        {
                            result = CredentialRequestStatus.Warning;
                            theResponse.Result = result;
                            theResponse.Info = resultInfo;
                        }
                    }

                }

                // These assignments set the final status, so the Error or Warning chosen above
                // reaches the caller through result and resultInfo. With no failures, Info holds
                // the UTC timestamp.
                theResponse.Data = new KeyInfo() { KeyInfos = listCredentialConnectionKeyInfo };
                theResponse.Result = result;
                theResponse.Info = resultInfo;
            });
        }

        /// <summary>
        /// Returns a tuple of success flag, vault, key info and error. A construct that is not a
        /// vault, or a failed vault call, gives false. A caller without rights still gives true
        /// with an empty Objects list, so the connection is listed without its keys.
        /// </summary>
        private async Task<(bool, VaultConnectionConstruct, CredentialConnectionKeyInfo, Exception)> GetAllKeysForVaultAsync(ObjectConstruct vaultConstruct, string userId, List<string> allowedUserGroupIds)
        {
            VaultConnectionConstruct vault = vaultConstruct as VaultConnectionConstruct;
            if (vault is null)
            {
                return (false, null, null, new Exception("Construct is not a vault"));
            }

            // Access is granted by the fixed user id, by the fixed entry in AllowedUsers, by the
            // caller's own id in AllowedUsers, or by one of the caller's enabled groups listed
            // there. The checks stop at the first match.
            bool isUserAllowed = false;
            //user has no limits
            if ((string.Equals(userId, "{6AD627E8-373B-4104-81B7-9670A9D2F430}")) ||
                (vault.AllowedUsers.Contains("{CF0A8EFD-08A7-47b1-9A2A-335B743D284A}")))
            {
                isUserAllowed = true;
            }
            //check user
            else if (vault.AllowedUsers.Contains(userId))
            {
                isUserAllowed = true;
            }
            //check the groups they are in
            else if (allowedUserGroupIds.Any(x => vault.AllowedUsers.Contains(x)))
            {
                isUserAllowed = true;
            }

            if (!isUserAllowed)
            {
                return (true, vault, new CredentialConnectionKeyInfo
                {
                    CCName = vault.Name,
                    Comment = vault.Comment,
                    Type = vault.VaultType,
                    Objects = new List<string>() //blank since no access
                }, null);
            }

            try
            {
                // ORs the listed TLS versions into the process-wide setting. This keeps any
                // protocols already enabled and affects every later ServicePointManager connection
                // in the process.
                ServicePointManager.SecurityProtocol = ServicePointManager.SecurityProtocol | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

                CyberArkConnectionConstruct cyberArkConnectionConstruct = CyberArkConnectionConstruct.DeserializeObject(vault.AuthorizationInformation);
                var keys = await m_Connection.GetAllKeysAsync(cyberArkConnectionConstruct);
                // Any other status is reported as a failure whose message is the status code name,
                // for example "Unauthorized".
                if (keys.Item1 is HttpStatusCode.OK)
                {
                    return (true, vault, new CredentialConnectionKeyInfo
                    {
                        CCName = vault.Name,
                        Comment = vault.Comment,
                        Type = vault.VaultType,
                        Objects = keys.Item2
                    }, null);
                }
                else
                {
                    return (false, vault, null, new Exception(keys.Item1.ToString()));
                }
            }
            catch (Exception Ex)
            {
                return (false, vault, null, Ex);
            }
        }

        [AuthorizeAttribute]
        public Task<Response<object>> GetPasswordAsync(string key)
        {
            return BaseMethod<object>((log) =>
            {
                log.AppendLine();
                log.AppendFormat("{0}\r\n", DateTime.Now);
                log.AppendLine("GetPassword (/Credentials/{key}/GetPassword");
            },
             async theResponse =>
             {
                 // Keys have the form object:connection, and a key without a colon is rejected
                 // before any lookup.
                 if (string.IsNullOrEmpty(key) || !key.Contains(":"))
                 {
                     theResponse.Result = CredentialRequestStatus.Error;
                     theResponse.Info = "Key is not valid.";
                     return;
                 }

                 string connectionName = string.Empty;
                 string objectName = string.Empty;
                 // Only the first two parts are used: "db:Prod" gives objectName "db" and
                 // connectionName "Prod", and "a:b:c" gives "a" and "b".
                 string[] results = key.Split(new string[] { ":" }, StringSplitOptions.None);
                 objectName = results[0];
                 connectionName = results[1];

                 ConstructCollection vaultConnections;
                 try
                 {
                     vaultConnections = m_DataManager.GetAllVaultConnectionConstructs();
                 }
                 catch (System.Exception Ex)
                 {
                     theResponse.Result = CredentialRequestStatus.Error;
                     theResponse.Info = Ex.Message;
                     return;
                 }

                 // The caller is taken from the thread's current principal, not from a parameter,
                 // and is checked against the vault's allowed users.
                 string userId = System.Threading.Thread.CurrentPrincipal.Identity.Name;
                 string password = string.Empty;
                 bool successful = false;
                 string errorMessage = "No Connection Found.";
                 if (vaultConnections is not null)
                 {
                     for (int i = 0; i < vaultConnections.Count; i++)
                     {
                         var vault = (VaultConnectionConstruct)vaultConnections[i];
                         // Names are compared with ordinal, case-sensitive equality. Only the
                         // first vault with that name is tried, because every path through the
                         // match leaves the loop.
                         if (vault.Name.Equals(connectionName))
                         {
                             try
                             {
                                 //the same rights as in GetAllKeysForVaultAsync
                                 if (!string.Equals(userId, "{6AD627E8-373B-4104-81B7-9670A9D2F430}") && !vault.AllowedUsers.Contains("{CF0A8EFD-08A7-47b1-9A2A-335B743D284A}") && !vault.AllowedUsers.Contains(userId) &&
                                     !m_DataManager.GetAllConstructs(ConstructType.UserGroup).OfType<UserGroupConstruct>().Any(x => x.Enabled && vault.AllowedUsers.Contains(x.ID) && x.UserIDs.Any(y => y.ToLowerInvariant() == userId.ToLowerInvariant())))
                                 {
                                     // A denial leaves successful false, so the call ends with
                                     // Error and the unauthorized text.
                                     errorMessage = AUTHFAILURE;
                                     break;
                                 }

                                 ServicePointManager.SecurityProtocol = ServicePointManager.SecurityProtocol | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

                                 CyberArkConnectionConstruct cyberArkConnectionConstruct = CyberArkConnectionConstruct.DeserializeObject(vault.AuthorizationInformation);
                                 var passwordFromCyberArk = await m_Connection.GetPasswordAsync(cyberArkConnectionConstruct, objectName);
                                 if (passwordFromCyberArk.Item1 is HttpStatusCode.OK)
                                 {
                                     password = passwordFromCyberArk.Item2;
                                     successful = true;
                                 }
                                 else
                                 {
                                     // On a non-OK status, the text returned by the connection
                                     // becomes the error message.
                                     errorMessage = passwordFromCyberArk.Item2;
                                     successful = false;
                                 }
                             }
                             catch (System.Exception Ex)
                             {
                                 // An exception inside the vault call ends the request here with
                                 // its message and skips the generic failure handling below.
                                 theResponse.Result = CredentialRequestStatus.Error;
                                 theResponse.Info = Ex.Message;
                                 return;
                             }
                             break;
                         }
                     }
                 }

                 // When no vault had a matching name, this branch reports the default "No
                 // Connection Found." message.
                 if (!successful)
                 {
                     theResponse.Data = string.Empty;
                     theResponse.Result = CredentialRequestStatus.Error;
                     theResponse.Info = errorMessage;
                     return;
                 }

                 // The value from the vault is encrypted before it goes into Data, so the response
                 // carries the encrypted form.
                 password = StringManager.EncryptWithMostAdvanced(password);

                 theResponse.Data = password;
                 theResponse.Result = CredentialRequestStatus.OK;
                 theResponse.Info = string.Format(CultureInfo.InvariantCulture, "DateTime: {0}", DateTime.UtcNow);
             });
        }

        /// <summary>
        /// The lock serialises appends from concurrent calls on the shared instance. The file sits
        /// in the application base directory.
        /// </summary>
        protected void WriteToLog(StringBuilder entry)
        {
            lock (this)
            {
                System.IO.File.AppendAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CredentialBroker.log"), entry.ToString());
            }
        }

        /// <summary>
        /// Wraps each operation. The logging delegate writes the header into entry, then the work
        /// delegate fills the shared response. An exception from either is written to the event log
        /// and turns the result into Error, while Data and Info keep whatever was set before the
        /// throw. The finally block runs even after the early return, adding the duration and, for
        /// Error results, the result and Info, then appending the entry to the log file.
        /// </summary>
        private async Task<Response<T>> BaseMethod<T>(Action<StringBuilder> logging, Func<Response<T>, Task> doWorkAsync)
        {
            Response<T> theResponse = new Response<T>();
            StringBuilder entry = new StringBuilder();
            Stopwatch theStopwatch = new Stopwatch();
            theStopwatch.Restart();
            try
            {
                logging(entry);
                await doWorkAsync(theResponse);
            }
            catch (Exception Ex)
            {
                m_stringManager.GuardedWriteToEventLog(m_EventLogSourceName, Ex.ToString(), EventLogEntryType.Error);
                entry.AppendFormat("Call aborted.\r\n");
                theResponse.Result = CredentialRequestStatus.Error;
                return theResponse;
            }
            finally
            {
                theStopwatch.Stop();
                entry.AppendFormat("Duration: {0} ms\r\n", theStopwatch.ElapsedMilliseconds);
                if (theResponse.Result == CredentialRequestStatus.Error)
                {
                    entry.AppendFormat("Result: {0}\r\n", theResponse.Result);
                    entry.AppendFormat("Info: {0}\r\n", theResponse.Info);
                }
                WriteToLog(entry);
            }

            return theResponse;
        }

        #endregion METHODS
    }
}
