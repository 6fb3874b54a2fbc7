/*
 * Looks up a receiver in a network registry over HTTP and reports whether one of the caller's
 * requested profiles is available on any network. LookupNHRAPI builds a query from the key type
 * and key, deserializes the JSON reply, and filters each recipient's profile roles by role id. It
 * then collects profile names and ids for each network type and picks the first requested profile
 * it finds. Failures are logged and returned as an APIErrorResponse with code 500 instead of being
 * thrown.
 */
using Newtonsoft.Json;
using System;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Text;
using System.Xml;
using GarlaVia.Object_Classes;
using GarlaVia.Object_Classes.NRH_DataModel;

namespace GarlaVia.Handler_Classes
{
    public class NHR_API_Handler : BasicHttpClient
    {
        /// <summary>
        /// The base constructor rejects blank credentials, so fixed non-blank values are passed;
        /// they are sent as the Basic header on each lookup.
        /// </summary>
        public NHR_API_Handler(string baseUrl) 
            : base("123", "123", baseUrl)
        {
        }

        public IAPIResponse LookupNHRAPI(NHRLookupRequest request)
        {
            StringBuilder postedTextResponse = new StringBuilder("");

            try
            {
                // Key type and key are joined with a colon and not URL-encoded; for example,
                // KeyType "CVR" and Key "12345678" give receiverId=CVR:12345678.
                var resource = $"search/networkLookup?receiverId="+ request.KeyType+":"+request.Key;

                var response = Get(resource);

                Modtagere modtagere = Newtonsoft.Json.JsonConvert.DeserializeObject<Modtagere>(response);


                List<string> nhrProfileListRasp = new List<string>() { };
                List<string> nhrProfileListEdlv = new List<string>() { };
                List<string> nhrProfileListPepl = new List<string>() { };

                

                // A null deserialization result skips the collection step, so every profile misses
                // and the result is NOT FOUND.
                if (modtagere != null)
                {
                   
                    foreach (Modtager modtager in modtagere.modtagere)
                    {
                        foreach (ProfileRole profileRole in modtager.profileRoles)
                        {
                            // When IsApplicationResponse is true, only role id 2 qualifies; when
                            // it is false or null, role ids 1, 3, 5 and 6 qualify.
                            if (
                                (request.IsApplicationResponse.HasValue && request.IsApplicationResponse.Value ) ? profileRole.role.id.Equals(2):(   profileRole.role.id.Equals(1) || profileRole.role.id.Equals(3) || profileRole.role.id.Equals(5) || profileRole.role.id.Equals(6))
                                )
                            {

                                postedTextResponse.Append("<Instance><UnitName>" + modtager.participant.UnitName + "</UnitName><KeyTypeKey>" + modtager.participant.KeyType + "-" + modtager.participant.Key +
                                        "</KeyTypeKey><ProfileRoleRoleId>" + profileRole.role.id.ToString() +
                                        "</ProfileRoleRoleId><ProfileRoleRoleName>" + profileRole.role.name +
                                        "</ProfileRoleRoleName><ProfileRoleProfileName>" + profileRole.profile.name +
                                        "</ProfileRoleProfileName><ProfileRoleProfileNemhandelAs4Enabled>" + profileRole.profile.nemhandelAs4Enabled.ToString() +
                                        "</ProfileRoleProfileNemhandelAs4Enabled><ProfileRoleNetworkTypeName>" + profileRole.networkTypeName +
                                        "</ProfileRoleNetworkTypeName></Instance>");

                                // Network type 4 feeds the EDELIVERY list, 3 the PEPPOL list and 1
                                // the RASP list; roles on other network types are not collected.
                                // Both the profile name and its id are stored, so a requested
                                // profile can match either one.
                                if (profileRole.networkTypeId.Equals(4))
                                {
                                    nhrProfileListEdlv.Add(profileRole.profile.name);
                                    nhrProfileListEdlv.Add(profileRole.profile.profileId.ToString());
                                }
                                else if (profileRole.networkTypeId.Equals(3))
                                {
                                    nhrProfileListPepl.Add(profileRole.profile.name);
                                    nhrProfileListPepl.Add(profileRole.profile.profileId.ToString());
                                }
                                else if (profileRole.networkTypeId.Equals(1))
                                {
                                    nhrProfileListRasp.Add(profileRole.profile.name);
                                    nhrProfileListRasp.Add(profileRole.profile.profileId.ToString());
                                }
                            }
                        }
                    }
                    
                }

                // Requested profiles are tried in their given order and the first hit wins; for
                // any one profile, EDELIVERY is checked before PEPPOL, then RASP. Example:
                // NavProfiles A then B, with A only in RASP and B in EDELIVERY, yields A on RASP.
                var match = request.NavProfiles
                                    .Select(navProfile => new
                                    {
                                        Profile = navProfile,
                                        Network = nhrProfileListEdlv.Contains(navProfile) ? "EDELIVERY":
                                                  nhrProfileListPepl.Contains(navProfile) ? "PEPPOL":
                                                  nhrProfileListRasp.Contains(navProfile) ? "RASP" : null
                                    })
                                    .FirstOrDefault(x => x.Network != null);

                string foundStatus = "NOT FOUND";
               
                string profileFound =  string.Empty;
                string network = string.Empty;

                if (match != null)
                {
                    foundStatus = "FOUND";
                    profileFound = match.Profile;
                    network = match.Network;
                }

                // Time is local time; ProfileFound and Network stay empty strings when nothing
                // matched.
                return new NHRResponse
                {
                    Status = foundStatus,
                    Time = DateTime.Now,
                    ToEANNumber = request.Key,
                    ToKeyType = request.KeyType,
                    ProfileFound = profileFound,
                    Network = network
                };


            }
            catch (Exception ex)
            {
                // This covers HTTP failures thrown by Get, JSON errors and null collections alike;
                // the exception message is included in the 500 response.
                Logger.Error("Error in NHR_API_Handler.LookupNHRAPI: " + ex.Message,null,"LookupNHRAPI");
                return new APIErrorResponse(500, "Internal Server Error " + ex.Message);

            }
        }
    }
}
