/*
 * Serves records from the JSON data file. Every query loads and deserializes the whole file, then
 * picks users, user groups or vault connections and wraps them in a ConstructCollection.
 */
using AutoMate.Constructs.v11;
using AutoMate.Constructs.v11.Constructs.CredentialsConnections;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;

namespace AutoMate.BPAServer.DataManager.v11
{
    public interface IBPAServerDataManager
    {
        ObjectConstruct GetRecord(string id, ConstructType type);
        ConstructCollection GetAllConstructs(ConstructType type);
        ConstructCollection GetAllVaultConnectionConstructs();
    }

    //reads the data store from the JSON file that App.config's DataFile names
    public class BPAServerDataManager : IBPAServerDataManager
    {
        private class DataStore
        {
            public List<UserConstruct> Users { get; set; }
            public List<UserGroupConstruct> UserGroups { get; set; }
            public List<VaultConnectionConstruct> VaultConnections { get; set; }
        }

        /// <summary>
        /// No caching, so edits to the file show at the next call.
        /// </summary>
        private DataStore Load()
        {
            // A relative DataFile is taken from the program's folder; an absolute one is used as
            // it stands.
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["DataFile"]);
            return JsonConvert.DeserializeObject<DataStore>(File.ReadAllText(path));
        }

        public ObjectConstruct GetRecord(string id, ConstructType type)
        {
            // Exact, case-sensitive ID match; null if none.
            return GetAllConstructs(type).FirstOrDefault(x => x.ID == id);
        }

        public ConstructCollection GetAllConstructs(ConstructType type)
        {
            DataStore store = Load();
            // Any type other than User gives the user groups; a list missing from the file throws
            // in the ConstructCollection constructor.
            return type == ConstructType.User ? new ConstructCollection(store.Users) : new ConstructCollection(store.UserGroups);
        }

        public ConstructCollection GetAllVaultConnectionConstructs()
        {
            return new ConstructCollection(Load().VaultConnections);
        }
    }
}
