/*
 * Data-store record types: every record has an ID and a Name, users add a password, user groups
 * add an enabled flag and member user IDs, and ConstructCollection holds records of any kind as
 * their shared base type.
 */
using System.Collections.Generic;

namespace AutoMate.Constructs.v11
{
    public enum ConstructType
    {
        User,
        UserGroup
    }

    public class ObjectConstruct
    {
        public string ID { get; set; }
        public string Name { get; set; }
    }

    public class UserConstruct : ObjectConstruct
    {
        public string Password { get; set; }
    }

    public class UserGroupConstruct : ObjectConstruct
    {
        public bool Enabled { get; set; }
        public List<string> UserIDs { get; set; }
    }

    public class ConstructCollection : List<ObjectConstruct>
    {
        /// <summary>
        /// Copies the given sequence; a null sequence throws ArgumentNullException, as List's
        /// constructor does.
        /// </summary>
        public ConstructCollection(IEnumerable<ObjectConstruct> constructs) : base(constructs)
        {
        }
    }
}
