/*
 * Talks to the Pure Access side through its DAO. It reads tenant, configuration and mapping data
 * into entities, and sends users, groups and attribute names as JSON. User and group uploads are
 * split into chunks of 200, and each request carries a flag marking the first chunk (groups) or
 * the last chunk (users). All user chunks of one run share a request UUID. Stored mapping JSON is
 * unescaped before it is deserialized, and a missing AD configuration is created through
 * UpdateConfig and read back.
 */
using Melravia.PureAccess.ADPod.Common;
using Melravia.PureAccess.ADPod.Data;
using Melravia.PureAccess.ADPod.Entity.ActiveDirectory;
using Melravia.PureAccess.ADPod.Entity.PureAccess;
using Melravia.PureAccess.ADPod.Service.Translation;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Deserializers;
using RestSharp.Serializers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using JsonSerializer = RestSharp.Serialization.Json.JsonSerializer;

namespace Melravia.PureAccess.ADPod.Service.PureAccess
{
    public class PureAccessService : IPureAccessService
    {
        private readonly IPureAccessDao pureAccessDao;
        /// <summary>
        /// Number of entries per upload request; chunking in SaveAdGroups and
        /// SendUsersInitialFullSync depends on these values.
        /// </summary>
        private readonly int USER_CHUNK_SIZE = 200;
        private readonly int GROUP_CHUNK_SIZE = 200;

        public PureAccessService(IPureAccessDao pureAccessDao)
        {
            this.pureAccessDao = pureAccessDao;
        }

        public bool Authenticate()
        {
            return pureAccessDao.SetRequestTokens();
        }

        public IRestResponse UpdateConfig()
        {
            return pureAccessDao.UpdateConfig();
        }

        public IRestResponse UpdateFields()
        {
            return pureAccessDao.UpdateFields();
        }
        public IRestResponse UpdateGroups()
        {
            return pureAccessDao.UpdateGroups();
        }


        public Entity.PureAccess.Tenant GetTenant()
        {
            var tenantData = pureAccessDao.GetTenant();

            var deserializer = new RestSharp.Serialization.Json.JsonDeserializer();

            // RestSharp's deserializer reads the response body; the status code is not checked
            // before it.
            var tenant = deserializer.Deserialize<Entity.PureAccess.Tenant>(tenantData);

            return tenant;
        }

        public ADConfiguration GetADConfiguration(long tenantId)
        {
            var adConfigData = pureAccessDao.GetADConfiguration(tenantId);

            var deserializer = new RestSharp.Serialization.Json.JsonDeserializer();

            ADConfiguration adConfiguration;

            // A 404 means no configuration exists for the tenant. In that case the response of
            // UpdateConfig is read as the configuration, and an empty result throws.
            if (adConfigData.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                //If we did not find a config, create a default one
                var defaultConfigData = pureAccessDao.UpdateConfig();
                adConfiguration = deserializer.Deserialize<ADConfiguration>(defaultConfigData);
                if (adConfiguration == null) { throw new Exception("AD Configuration not found for tenant."); }
            }
            else
            {
                adConfiguration = deserializer.Deserialize<ADConfiguration>(adConfigData);
            }

            // The Converted fields are filled from the raw poll and sweep times on both paths.
            adConfiguration.ConvertedLastPollTime = adConfiguration.LastPollTime;
            adConfiguration.ConvertedLastSweepTime = adConfiguration.LastSweepTime;

            return adConfiguration;
        }

        public IRestResponse SendUsersPartialSync(IList<SynchUser> users, Entity.PureAccess.ADFieldMapping mapping, long tenantId)
        {
            // Users that the translator drops are not sent. The rest go as one JSON array in a
            // single request, without chunking.
            var userList = MappingTranslationService.TranslateUsers(users, mapping);
            var jsonSerializer = new JsonSerializer();
            var userListJson = jsonSerializer.Serialize(userList);
            var response = pureAccessDao.SendUsersPartialSync(userListJson, tenantId);

            return response;
        }



        public IRestResponse SendUsersFullSync(IList<SynchUser> users, Entity.PureAccess.ADFieldMapping mapping, long tenantId)
        {
            return null;
        }

        /// <summary>
        /// Sends group guid/name pairs in chunks of GROUP_CHUNK_SIZE, and only the first request
        /// has isFirstGroupChunk true. For example, 450 named groups give requests of 200 (true),
        /// 200 (false) and 50 (false). Exactly 200 groups give a full chunk (true) and then an
        /// empty chunk (false). No groups give a single empty request flagged true. DAO responses
        /// are discarded and null is returned in every case.
        /// </summary>
        public IRestResponse SaveAdGroups(Entity.ActiveDirectory.ADGroupsResult groups, long tenantId)
        {
            if (groups == null)
            {
                LogUtil.Debug("SaveADGroups:  ADGroupsResult is null.  Not sending groups to Pure Access.");
                return null;
            }

            var groupNamesChunk = new List<Dictionary<string, string>>();
            bool isFirstGroupChunk = true;
            int groupChunkCount = 1;

            foreach (var group in groups.Groups)
            {
                Dictionary<string, string> groupEntity = new Dictionary<string, string>();

                if (group == null)
                {
                    LogUtil.Debug("SaveADGroups: group is null...continue");
                    continue;
                }

                // The guid entry is added before the name check, but the dictionary of a nameless
                // group is dropped before it reaches the chunk.
                groupEntity.Add("guid", group.GUID.ToString());

                if (string.IsNullOrEmpty(group.Name))
                {
                    LogUtil.Debug("SaveADGroups: group.Name is null...continue");
                    continue;
                }


                groupEntity.Add("name", group.Name);
                groupNamesChunk.Add(groupEntity);

                if (groupNamesChunk.Count >= GROUP_CHUNK_SIZE)
                {
                    //chunked here, hit the service            
                    LogUtil.Debug("SaveADGroups:  Syncing group chunk " + (groupChunkCount - 1) * GROUP_CHUNK_SIZE + " to " + groupChunkCount * GROUP_CHUNK_SIZE + ". isFirstGroupChunk = " + isFirstGroupChunk.ToString());
                    this.SyncADGroupsWithPureAccess(groupNamesChunk, tenantId, isFirstGroupChunk);
                    groupChunkCount++;
                    isFirstGroupChunk = false;
                    // The same list object is reused. Clearing it is safe here because
                    // SyncADGroupsWithPureAccess has already serialized the chunk to a string.
                    groupNamesChunk.Clear(); //reset the chunk array and start the next chunk
                }
            }
            LogUtil.Debug("SaveADGroups:  Syncing group chunk " + (groupChunkCount - 1) * GROUP_CHUNK_SIZE + " to " + ((groupChunkCount - 1) * GROUP_CHUNK_SIZE + groupNamesChunk.Count) + ". isFirstGroupChunk = " + isFirstGroupChunk.ToString());
            // This trailing call always runs, even with an empty chunk. It is flagged as the first
            // chunk only when no earlier chunk was sent.
            this.SyncADGroupsWithPureAccess(groupNamesChunk, tenantId, isFirstGroupChunk);
            return null;
        }

        /// <summary>
        /// Serializes one chunk to a JSON array of guid/name objects and posts it with the
        /// first-chunk flag.
        /// </summary>
        private IRestResponse SyncADGroupsWithPureAccess(List<Dictionary<string, string>> groupNamesChunk, long tenantId, bool isFirstGroupChunk)
        {
            var jsonSerializer = new JsonSerializer();
            var groupNamesChunkString = jsonSerializer.Serialize(groupNamesChunk);

            return pureAccessDao.SaveAdGroups(groupNamesChunkString, tenantId, isFirstGroupChunk);
        }



        /// <summary>
        /// Sends the attribute names for the tenant as a JSON array of strings. SaveADGroupFields
        /// does the same without a tenant id.
        /// </summary>
        public IRestResponse SaveADFields(IList<String> attributes, long tenantId)
        {
            var jsonSerializer = new JsonSerializer();
            var attributeResult = jsonSerializer.Serialize(attributes);
            var response = pureAccessDao.SaveADFields(attributeResult, tenantId);
            return response;
        }

        public IRestResponse SaveADGroupFields(IList<String> attributes)
        {
            var jsonSerializer = new JsonSerializer();
            var attributeResult = jsonSerializer.Serialize(attributes);

            var response = pureAccessDao.SaveADGroupFields(attributeResult);

            return response;
        }

        public Entity.PureAccess.ADFieldMapping GetFieldMapping(long tenantId)
        {
            var mappingData = pureAccessDao.GetFieldMapping(tenantId);

            // The mapping arrives with arrays as quoted, escaped strings. Unquoting "[...]" and
            // undoing each backslash escape turns it back into plain JSON.
            var mapping = JsonConvert.DeserializeObject<Entity.PureAccess.ADFieldMapping>(Regex.Replace(mappingData.Content.Replace("\"[", "[").Replace("]\"", "]"), @"\\(.)", "$1"));


            return mapping;
        }

        public Entity.PureAccess.ADFieldMapping GetFieldMappingTest(long tenantId)
        {
            var mappingData = pureAccessDao.GetFieldMapping(tenantId);

            var mapping = JsonConvert.DeserializeObject<Entity.PureAccess.ADFieldMapping>(Regex.Replace(mappingData.Content.Replace("\"[", "[").Replace("]\"", "]"), @"\\(.)", "$1"));


            return mapping;
        }


        public Entity.PureAccess.ADGroupMapping GetGroupMapping(long tenantId)
        {
            var mappingData = pureAccessDao.GetGroupMapping(tenantId);

            // Uses the same unescaping as GetFieldMapping. For example, content
            // {"m":"[{\"g\":\"1\"}]"} first loses the quotes around the brackets, giving
            // {"m":[{\"g\":\"1\"}]}. The regex then keeps only the character after each backslash,
            // giving {"m":[{"g":"1"}]}. Every backslash pair is reduced this way, so \n becomes a
            // plain n.
            var mapping = JsonConvert.DeserializeObject<Entity.PureAccess.ADGroupMapping>(Regex.Replace(mappingData.Content.Replace("\"[", "[").Replace("]\"", "]"), @"\\(.)", "$1"));

            return mapping;
        }

        /// <summary>
        /// Sends users in chunks of USER_CHUNK_SIZE under one request UUID. Full chunks go with the
        /// boolean argument false, and the last call, which always runs, goes with true. For
        /// example, 450 users give calls of 200, 200 (false) and 50 (true), while 400 users give
        /// 200, 200 (false) and then an empty list (true). Counts are taken before translation, so
        /// sent lists can be shorter. Only the last response is returned.
        /// </summary>
        public IRestResponse SendUsersInitialFullSync(IList<SynchUser> users, Entity.PureAccess.ADFieldMapping mapping, long tenantId)
        {
            List<Dictionary<string, string>> userList;
            string requestUUID = Guid.NewGuid().ToString();
            IList<SynchUser> userChunk = new List<SynchUser>();

            LogUtil.Info(String.Format("Sending users to Pure Access for sync. Request UUID {0} - User Count {1}", requestUUID, users.Count));


            //Break users into chunks
            foreach (var user in users)
            {
                userChunk.Add(user);
                if (userChunk.Count >= USER_CHUNK_SIZE)
                {
                    userList = MappingTranslationService.TranslateUsers(userChunk, mapping);
                    pureAccessDao.SendUsersInitialFullSync(userList, tenantId, false, requestUUID);
                    // userChunk is reused for the next chunk, so it is cleared after translation;
                    // the translated list is cleared after the DAO call returns.
                    userChunk.Clear();
                    userList.Clear();
                }
            }
            userList = MappingTranslationService.TranslateUsers(userChunk, mapping);
            return pureAccessDao.SendUsersInitialFullSync(userList, tenantId, true, requestUUID);
        }

        public IRestResponse SendMessageToPureAccess(String message)
        {
            return pureAccessDao.SendMessageToPureAccess(message);
        }
    }
}
