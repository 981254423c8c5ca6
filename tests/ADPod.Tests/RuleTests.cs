/*
 * Checks the rules the sync jobs depend on: password encoding, saving and reloading the local
 * config, turning directory users into Server records, splitting uploads into chunks of 200, and
 * finding a group by GUID text. Tests that need the config file or the Server open a StandIns
 * first; the encoding test needs neither.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Melravia.PureAccess.ADPod.Core.ActiveDirectory;
using Melravia.PureAccess.ADPod.Core.PureAccess;
using Melravia.PureAccess.ADPod.Data;
using Melravia.PureAccess.ADPod.Entity.ActiveDirectory;
using Melravia.PureAccess.ADPod.Service.Translation;
using Util.Security;
using Xunit;

namespace ADPod.Tests
{
    /// <summary>
    /// The rules that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void Passwords_encode_and_decode_and_an_undecodable_value_stays_as_it_is()
        {
            var security = new Security(new RijndaelManaged());

            string encoded = security.Encode("pa-secret!");

            Assert.NotEqual("pa-secret!", encoded);
            Assert.Equal("pa-secret!", security.Decode(encoded));
            // Decode returns input it cannot decode unchanged, so a password still held as plain
            // text reads correctly.
            Assert.Equal("pa-secret!", security.Decode("pa-secret!"));
        }

        [Fact]
        public void ADPod_config_saves_and_reloads_with_passwords_encoded()
        {
            // The StandIns is never used by name here. It writes the config file at ConfigPath
            // that LocalConfigDao loads and saves.
            using (new StandIns())
            {
                var saved = new LocalConfigDao(new Security(new RijndaelManaged()));
                saved.LocalConfig.NextFullSync = new DateTime(2027, 1, 2, 3, 4, 5);
                saved.LocalConfig.SearchSubGroupsForUsers = true;
                saved.LocalConfig.PartialSyncRoot = "CN=Users,DC=localhost";
                saved.SaveLocalConfig();

                // A second DAO reads the saved file back, so the asserts below see only what
                // SaveLocalConfig wrote.
                var reloaded = new LocalConfigDao(new Security(new RijndaelManaged())).LocalConfig;

                Assert.Equal(new DateTime(2027, 1, 2, 3, 4, 5), reloaded.NextFullSync);
                Assert.True(reloaded.SearchSubGroupsForUsers);
                Assert.Equal("CN=Users,DC=localhost", reloaded.PartialSyncRoot);
                Assert.Equal("pa-secret!", reloaded.PAPassword);
                Assert.Equal("ad-secret!", reloaded.ADPassword);
                // The parameterless constructor also yields the decoded password.
                Assert.Equal("pa-secret!", new LocalConfigDao().LocalConfig.PAPassword);
                // No plain password text remains in the file, because both passwords are written
                // encoded.
                Assert.DoesNotContain("secret!", File.ReadAllText(StandIns.ConfigPath));
            }
        }

        [Fact]
        public void User_mapping_needs_first_and_last_name_and_object_guid_and_reads_disabled_from_the_account_control()
        {
            using (var standIns = new StandIns())
            {
                // Deletes one entry's objectGUID line together with its newline, leaving that user
                // with no GUID to map.
                StandIns.EditDirectory("objectGUID:: AAAU4gAAAECAAAAAAAAABQ==\n", "");
                // Drops a userAccountControl line from another entry and keeps its objectGUID
                // line, so mapping must cope with a missing account-control value.
                StandIns.EditDirectory("userAccountControl: 512\nobjectGUID:: ABAgygAAAECAAAAAAAAAAw==", "objectGUID:: ABAgygAAAECAAAAAAAAAAw==");
                var users = standIns.Create<IActiveDirectoryFacade>().ExecuteLDAPQuery("(|(sn=Evans)(sn=Chen)(sn=Baker)(sn=Diaz))")
                    .Select(u => new SynchUser { BaseUser = u, Groups = new Dictionary<string, string> { { "12", "Engineers" } } }).ToList();

                // Four users match, but only two come out. The rest are expected to be dropped for
                // lacking a required first name, last name or objectGUID.
                var mapped = MappingTranslationService.TranslateUsers(users, standIns.Create<IPureAccessFacade>().GetFieldMapping());

                Assert.Equal(new[] { "Bob", "Carol" }, mapped.Select(u => u["firstName"]));
                Assert.Equal(new[] { "1", "0" }, mapped.Select(u => u["disabled"]));
                // Each group key becomes a field: key "12" gives paGroupId12 with value "12",
                // which is the key rather than the group name.
                Assert.All(mapped, u => Assert.Equal("12", u["paGroupId12"]));
                // A field the user has no value for is left out rather than sent empty.
                Assert.False(mapped[0].ContainsKey("phone"));
            }
        }

        [Fact]
        public void Users_and_groups_go_to_Pure_Access_in_chunks_of_200()
        {
            using (var standIns = new StandIns())
            {
                var pureAccess = standIns.Create<IPureAccessFacade>();
                var alice = standIns.Create<IActiveDirectoryFacade>().ExecuteLDAPQuery("(sn=Archer)").Single();
                var groups = Enumerable.Range(0, 401).Select(i => new ADGroup { Name = "Group " + i, GUID = Guid.NewGuid() }).ToList();
                var output = new StringWriter();
                TextWriter console = Console.Out;
                // The Server writes its progress to Console.Out, and capturing it lets the test
                // read the chunking. The finally restores the console even if a send throws.
                Console.SetOut(output);
                try
                {
                    // Repeating the same SynchUser 401 times still gives 401 records, which split
                    // into requests of 200, 200 and 1.
                    pureAccess.SendUsersInitialFullSync(Enumerable.Repeat(new SynchUser { BaseUser = alice }, 401).ToList(), pureAccess.GetFieldMapping());
                    pureAccess.SaveAdGroups(new ADGroupsResult { Success = true, Groups = groups });
                }
                finally
                {
                    Console.SetOut(console);
                }

                // Keeps the text after the first " kept " on each line. Every user chunk must
                // carry the request id, taken from the last word of the first line. Group lines
                // count cumulatively: 200, 400, 401.
                var kept = output.ToString().Split('\n').Where(l => l.Contains(" kept ")).Select(l => l.Split(new[] { " kept " }, 2, StringSplitOptions.None)[1].Trim()).ToList();
                string request = kept[0].Split(' ').Last();
                Assert.Equal(new[]
                {
                    "200 users, request " + request, "200 users, request " + request, "401 users, request " + request + ", full sync complete",
                    "200 groups", "400 groups", "401 groups"
                }, kept);
                Assert.Equal(401, standIns.Server.Users.Count);
                Assert.Equal("Group 400", (string)standIns.Server.Groups.Last()["name"]);
            }
        }

        [Fact]
        public void Group_is_found_by_the_text_of_its_object_guid_and_by_no_other()
        {
            using (var standIns = new StandIns())
            {
                var activeDirectory = standIns.Create<IActiveDirectoryDao>();

                // Upper-case text still finds the group, so the match ignores case.
                Assert.Equal("Engineers", activeDirectory.GetGroup(StandIns.EngineersGuid.ToUpper()).Properties["name"][0]);
                Assert.Null(activeDirectory.GetGroup("a11ce000-0000-4000-8000-000000000001"));
                // A GUID that differs from EngineersGuid only in its last digit finds nothing, so
                // the whole text must match.
                Assert.Null(activeDirectory.GetGroup("e4600000-1111-4222-8333-777788889998"));
            }
        }
    }
}
