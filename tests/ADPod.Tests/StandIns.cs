/*
 * Prepares what each test runs against: a fresh copy of the shipped directory LDIF, and the
 * shipped config rewritten so its url points at an in-process Server on a free loopback port. It
 * starts that Server from seed.json and builds a Creator. Log events go to one static memory
 * appender, cleared per instance, which Logged renders as text.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using log4net.Appender;
using log4net.Config;
using Melravia.PureAccess.ADPod.Core;
using PureAccessServer;

namespace ADPod.Tests
{
    /// <summary>
    /// Lays the shipped ADPod.config and directory.ldif beside the tests, the config pointing at a
    /// Pure Access stand-in started in-process on a free loopback port.
    /// </summary>
    public sealed class StandIns : IDisposable
    {
        public const string StaffGuid = "57aff000-1111-4222-8333-444455556666";
        public const string EngineersGuid = "e4600000-1111-4222-8333-777788889999";
        public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly MemoryAppender LogEvents = new MemoryAppender();

        static StandIns()
        {
            // A static constructor runs once per AppDomain, so log4net is configured only one time
            // for all tests.
            BasicConfigurator.Configure(LogEvents);
        }

        public StandIns(Action<XElement, XElement> configure = null)
        {
            // Overwrites the working copy so edits made by an earlier test don't carry over.
            File.Copy(Path.Combine(Folder, "shipped", "directory.ldif"), Path.Combine(Folder, "directory.ldif"), true);
            XDocument config = XDocument.Load(Path.Combine(Folder, "shipped", "ADPod.config"));
            // Port 0 lets the OS pick a free port. The listener is stopped so the Server can bind
            // that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            XElement pureAccess = config.Descendants("pureAccess").Single();
            pureAccess.SetAttributeValue("url", "http://127.0.0.1:" + port);
            // Called after the url is set and before saving, so a test's changes land in the saved
            // file.
            configure?.Invoke(pureAccess, config.Descendants("activeDirectory").Single());
            config.Save(ConfigPath);
            Server = new Server(Path.Combine(Folder, "seed.json"), port);
            Server.Start();
            Creator = new Creator();
            // Cleared last, so Logged shows only what happens after setup.
            LogEvents.Clear();
        }

        public static string ConfigPath => Path.Combine(Folder, "ADPod.config");

        public static string Logged => string.Join("\n", LogEvents.GetEvents().Select(e => e.RenderedMessage));

        public Server Server { get; }

        public Creator Creator { get; }

        public T Create<T>() => Creator.Create<T>();

        public static void EditDirectory(string oldText, string newText)
        {
            string path = Path.Combine(Folder, "directory.ldif");
            // Replaces every occurrence; if oldText isn't found, the file stays as it was.
            File.WriteAllText(path, File.ReadAllText(path).Replace(oldText, newText));
        }

        public void Dispose()
        {
            // Only the Server is stopped; the next constructor overwrites the files.
            Server.Dispose();
        }
    }
}
