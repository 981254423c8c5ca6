/*
 * Runs the service's jobs end to end against StandIns: MainService started on a worker thread and
 * stopped, the checks that end Start early, one poll of the Server, and the initial full sync.
 * RunFullSync gives the full-sync tests one shared setup, letting each test alter the loaded
 * mappings before RunInitial.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Melravia.PureAccess.ADPod.Core;
using Melravia.PureAccess.ADPod.Core.PureAccess;
using Melravia.PureAccess.ADPod.Data;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ADPod.Tests
{
    /// <summary>
    /// The service's jobs: start and stop, the poll, and the full sync.
    /// </summary>
    public class ServiceTests
    {
        [Fact]
        public void Service_starts_runs_the_initial_full_sync_on_its_first_poll_and_stops()
        {
            using (var standIns = new StandIns())
            {
                var service = new MainService();
                // Start runs on its own thread so the test can wait for the first users and then
                // call Stop. The Join below checks that Start returns after Stop.
                var worker = new Thread(service.Start);
                worker.Start();
                var clock = Stopwatch.StartNew();
                // Waits up to 60 seconds, in 200 ms steps, for the first poll's full sync to reach
                // the Server.
                while (standIns.Server.Users.Count == 0 && clock.Elapsed < TimeSpan.FromSeconds(60))
                {
                    Thread.Sleep(200);
                }
                service.Stop();

                Assert.Contains("Active Directory Connection: VALID", StandIns.Logged);
                Assert.Equal(3, standIns.Server.Users.Count);
                // The full sync sends three users, and the Server's update flag is left false.
                Assert.False((bool)standIns.Server.Configuration["update"]);
                Assert.True(worker.Join(TimeSpan.FromSeconds(40)));
            }
        }

        [Theory]
        [InlineData("pureAccess", "", "Local Configuration: INVALID")]
        [InlineData("activeDirectory", "not-the-password", "Active Directory Connection: INVALID")]
        public void Service_stops_at_start_on_a_checked_mistake(string element, string password, string message)
        {
            // Before the config is saved, either blanks the Server password or sets a wrong
            // directory password.
            using (var standIns = new StandIns((pureAccess, activeDirectory) =>
                (element == "pureAccess" ? pureAccess : activeDirectory).SetAttributeValue("password", password)))
            {
                var worker = new Thread(new MainService().Start);
                worker.Start();

                // Start must return by itself, and the Server must never receive a configuration,
                // which shows that no poll ran.
                Assert.True(worker.Join(TimeSpan.FromSeconds(20)));
                Assert.Contains(message, StandIns.Logged);
                Assert.Null(standIns.Server.Configuration);
            }
        }

        [Fact]
        public void Poll_logs_the_mappings_copies_the_intervals_and_sends_user_fields_and_groups()
        {
            using (var standIns = new StandIns())
            {
                // After one poll, the returned configuration carries an interval of 24. The poll
                // interval of 5 has been written to the local config, because a fresh DAO reads it
                // back.
                var result = standIns.Create<IPureAccessPollManager>().Run();

                Assert.Equal(24, result.Configuration.SynchInterval);
                Assert.Equal(5, standIns.Create<ILocalConfigDao>().LocalConfig.PollInterval);
                // Each field mapping and group mapping is logged as a PA/AD pair.
                Assert.Contains("PA Field: lastName -- ADField: sn", StandIns.Logged);
                Assert.Contains("PA Group: Engineers -- AD Group: " + StandIns.EngineersGuid, StandIns.Logged);
                // Inherited from top, person and organizationalPerson, and from the auxiliary class.
                var fields = standIns.Server.Fields.Select(f => (string)f).ToList();
                Assert.Superset(new[] { "userAccountControl", "givenName", "sn", "objectGUID", "sAMAccountName" }.ToHashSet(), fields.ToHashSet());
                // The field list is sent without duplicates, even where classes share attributes.
                Assert.Equal(fields.Count, fields.Distinct().Count());
                // Groups arrive in directory order, each with its GUID as text.
                Assert.Equal(new[] { "Staff", "Engineers", "Contractors" }, standIns.Server.Groups.Select(g => (string)g["name"]));
                Assert.Equal(StandIns.StaffGuid, (string)standIns.Server.Groups[0]["guid"]);
            }
        }

        [Fact]
        public void Poll_with_principal_context_sends_the_groups_found_as_principals()
        {
            using (var standIns = new StandIns((pureAccess, activeDirectory) => activeDirectory.SetAttributeValue("usePrincipalContext", "true")))
            {
                standIns.Create<IPureAccessPollManager>().Run();

                // The principal-context path sends the first group under a different name than the
                // default path does, while the GUIDs still match.
                Assert.Equal(new[] { "All Staff", "Engineers", "Contractors" }, standIns.Server.Groups.Select(g => (string)g["name"]));
                Assert.Equal(StandIns.EngineersGuid, (string)standIns.Server.Groups[1]["guid"]);
            }
        }

        [Theory]
        [InlineData(false, "12")]
        [InlineData(true, "11,12")]
        public void Full_sync_sends_the_mapped_groups_users_and_saves_the_next_run(bool searchSubGroups, string carolGroups)
        {
            using (var standIns = new StandIns((pureAccess, activeDirectory) => activeDirectory.SetAttributeValue("searchSubGroupsForUsers", searchSubGroups)))
            {
                var fullSync = RunFullSync(standIns, sync => { });

                var users = standIns.Server.Users.Cast<JObject>().ToList();
                var alice = users.Single(u => (string)u["firstName"] == "Alice");
                Assert.Equal("Archer", (string)alice["lastName"]);
                Assert.Equal("alice.archer@localhost", (string)alice["email"]);
                Assert.Equal("0", (string)alice["disabled"]);
                // The object GUID goes out as hyphen-separated hex bytes, and each of the user's
                // groups adds a paGroupId field.
                Assert.Equal("00-E0-1C-A1-00-00-00-40-80-00-00-00-00-00-00-01", (string)alice["adGUID"]);
                Assert.Equal("11", (string)alice["paGroupId11"]);
                // A disabled account is still sent, with disabled set to "1".
                Assert.Equal("1", (string)users.Single(u => (string)u["firstName"] == "Bob")["disabled"]);
                Assert.DoesNotContain(users, u => (string)u["lastName"] == "Diaz");
                var carol = users.Where(u => (string)u["firstName"] == "Carol").ToList();
                // With searchSubGroupsForUsers on, the same user also gets group 11, giving
                // "11,12"; with it off, only "12".
                Assert.All(carol, c => Assert.Equal(carolGroups, string.Join(",", c.Properties().Where(p => p.Name.StartsWith("paGroupId")).Select(p => (string)p.Value))));
                // RunInterval is 24 hours, so a successful run moves NextRunTime about a day
                // ahead.
                Assert.True(fullSync.NextRunTime > DateTime.Now.AddHours(23));
                var saved = XDocument.Load(StandIns.ConfigPath).Descendants("activeDirectory").Single();
                // The saved time may be up to a second earlier than NextRunTime.
                Assert.InRange(DateTime.Parse((string)saved.Attribute("nextFullSync"), CultureInfo.InvariantCulture),
                    fullSync.NextRunTime.AddSeconds(-1), fullSync.NextRunTime);
                Assert.NotEqual("ad-secret!", (string)saved.Attribute("password"));
            }
        }

        [Theory]
        [InlineData(true, "Last Name Mapped: False")]
        [InlineData(false, "Required for the Initial Full Sync are Missing")]
        public void Full_sync_is_skipped_when_last_name_or_the_group_list_is_missing(bool lastNameMissing, string message)
        {
            using (var standIns = new StandIns())
            {
                var fullSync = RunFullSync(standIns, sync =>
                {
                    if (lastNameMissing)
                        sync.UserFieldMappings.adFieldMapping.RemoveAll(m => m.PAField == "lastName");
                    else
                        sync.GroupMapping.AdGroupMapping = null;
                });

                Assert.Contains(message, StandIns.Logged);
                Assert.Empty(standIns.Server.Users);
                // A skipped run leaves NextRunTime in the past, where RunFullSync put it.
                Assert.True(fullSync.NextRunTime < DateTime.Now);
            }
        }

        private static IFullSyncManager RunFullSync(StandIns standIns, Action<IFullSyncManager> changeMapping)
        {
            var pureAccess = standIns.Create<IPureAccessFacade>();
            var fullSync = standIns.Create<IFullSyncManager>();
            fullSync.RunInterval = 24;
            // Starts one second in the past. The success test expects it to move about a day
            // ahead; the skip test expects it to stay unchanged.
            fullSync.NextRunTime = DateTime.Now.AddSeconds(-1);
            fullSync.UserFieldMappings = pureAccess.GetFieldMapping();
            fullSync.GroupMapping = pureAccess.GetGroupMapping();
            // Runs after the mappings load and before RunInitial, so a test can strip a mapping
            // the sync needs.
            changeMapping(fullSync);
            fullSync.RunInitial();
            return fullSync;
        }
    }
}
