/*
 * Plain classes that receive the NHR registry lookup; property names keep the registry's own
 * spelling and casing.
 */
using System.Collections.Generic;

namespace GarlaVia.Object_Classes.NRH_DataModel
{
    /// <summary>
    /// The NHR registry's JSON answer to a network lookup: the receivers found and their roles.
    /// </summary>
    public class Modtagere
    {
        /// <summary>
        /// The lists start empty, so a reply without them gives empty lists rather than null.
        /// </summary>
        public List<Modtager> modtagere { get; set; } = new List<Modtager>();
    }

    public class Modtager
    {
        /// <summary>
        /// Identity of one receiver; each of its roles pairs a profile with a role and a network
        /// type.
        /// </summary>
        public Participant participant { get; set; }
        public List<ProfileRole> profileRoles { get; set; } = new List<ProfileRole>();
    }

    public class Participant
    {
        public string UnitName { get; set; }
        public string KeyType { get; set; }
        public string Key { get; set; }
    }

    public class ProfileRole
    {
        public Role role { get; set; }
        public Profile profile { get; set; }
        public int networkTypeId { get; set; }
        public string networkTypeName { get; set; }
    }

    public class Role
    {
        public int id { get; set; }
        public string name { get; set; }
    }

    public class Profile
    {
        public int profileId { get; set; }
        public string name { get; set; }
        public bool nemhandelAs4Enabled { get; set; }
    }
}
