// The example host: it plays Security Center's part for the plug-ins and no more. It reads a configuration
// file (video units, cameras, plug-in roles with their specific configuration), fills the stand-in Engine,
// loads each plug-in through its descriptor (OnPluginLoaded), starts it (OnPluginStart), then reads commands
// from its standard input until "quit" (or the end of the input), which disposes the plug-ins. A federated site
// (FederatedSites) gets an Engine of its own, filled and loaded the same way, and is federated into the first.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using AICameraCommon;
using AICameraCommon.Filters;
using AICameraCommon.Search;
using Genetec.Sdk;
using Genetec.Sdk.Actions.CustomAction;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.Utilities;
using Genetec.Sdk.Events;
using Genetec.Sdk.Plugin;
using Genetec.Sdk.Queries;
using Newtonsoft.Json;
using NLog;
using NLog.Targets;
using ObmeLia.Persistence.Modules;

namespace PluginHost
{
    public class HostConfiguration
    {
        /// <summary>The site's system id (its licence's); the machine's name when empty.</summary>
        public string SystemId { get; set; }

        /// <summary>For a federated site: the federate root it appears under in the first site.</summary>
        public Guid FederateRoot { get; set; }

        public List<HostConfiguration> FederatedSites { get; set; } = new List<HostConfiguration>();

        public List<VideoUnitConfiguration> VideoUnits { get; set; } = new List<VideoUnitConfiguration>();

        public List<CameraConfiguration> Cameras { get; set; } = new List<CameraConfiguration>();

        public List<PluginRoleConfiguration> Plugins { get; set; } = new List<PluginRoleConfiguration>();
    }

    public class VideoUnitConfiguration
    {
        public Guid Guid { get; set; }

        public string Name { get; set; }

        public string IPAddress { get; set; }

        public int CommandPort { get; set; }
    }

    public class CameraConfiguration
    {
        public Guid Guid { get; set; }

        public string Name { get; set; }

        public Guid Unit { get; set; }
    }

    public class PluginRoleConfiguration
    {
        /// <summary>The full name of the plug-in's descriptor class.</summary>
        public string Descriptor { get; set; }

        public Guid RoleGuid { get; set; }

        /// <summary>The role's specific configuration (the plug-in's configuration XML), relative to the configuration file.</summary>
        public string SpecificConfigurationFile { get; set; }
    }

    /// <summary>A page of a search session as the client reads it: the answer's rows and the completion its protocol column carried.</summary>
    public class SearchPage : ISearchPage, ISearchPageCompletion
    {
        public DataTable Table { get; set; }

        public SearchPageMetadata Metadata { get; set; }

        public int Count => Table.Rows.Count;

        public int LastRowId => Count == 0 ? 0 : (int)Table.Rows[Count - 1]["Id"];

        public DateTime LastEventTime => Count == 0 ? default : (DateTime)Table.Rows[Count - 1]["EventTime"];

        public bool IsCameraComplete => Metadata.IsCameraComplete;

        public bool IsSessionComplete => Metadata.IsSessionComplete;

        /// <summary>The search session keeps its cursor on the server: the client asks again until the camera is complete.</summary>
        public bool ServerOwnsCursor => true;
    }

    public static class Program
    {
        private const string Commands = "commands: query <report guid> <filter file> [<from (UTC)> <time span>] | report <report guid> <filter file> <from (UTC)> <time span> | search <filter file> <from (UTC)> <time span> | action <custom action type guid> <payload file> | configure <role guid> <configuration file> | request <role guid> <request file> | events | quit";

        public static int Main(string[] args)
        {
            string configurationFile = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine("examples", "PluginHost", "sample", "host.json"));
            var configuration = JsonConvert.DeserializeObject<HostConfiguration>(File.ReadAllText(configurationFile));

            var engine = new Engine(configuration.SystemId);
            var raisedEvents = new List<(DateTime Time, Event Event)>();
            engine.ActionManager.EventRaised += (sender, e) =>
            {
                lock (raisedEvents)
                {
                    raisedEvents.Add((DateTime.Now, e));
                }
            };

            var plugins = LoadSite(engine, configuration, configurationFile);
            foreach (var site in configuration.FederatedSites)
            {
                var siteEngine = new Engine(site.SystemId);
                plugins.AddRange(LoadSite(siteEngine, site, configurationFile));
                engine.Federate(siteEngine, site.FederateRoot, site.SystemId);
                Console.WriteLine($"[host] federated site {site.SystemId} under {site.FederateRoot}");
            }

            // the plug-ins' own log (LogConfiguration) goes to its file; the host shows their Info lines too
            LogManager.Configuration.AddRule(LogLevel.Info, LogLevel.Fatal, new ConsoleTarget("host") { Layout = "${time} ${logger:shortName=true}: ${message}" }, "AICameraServer.*");
            LogManager.ReconfigExistingLoggers();

            foreach (var plugin in plugins)
            {
                plugin.Start();
                Console.WriteLine($"[host] started {plugin.GetType().Name}: {plugin.State?.Message}");
            }

            Console.WriteLine(Commands);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                {
                    continue;
                }

                try
                {
                    if (parts[0] == "quit")
                    {
                        break;
                    }
                    else if (parts[0] == "query" && (parts.Length == 3 || parts.Length == 5))
                    {
                        SendQuery(engine, configuration, Guid.Parse(parts[1]), File.ReadAllText(parts[2]), parts.Skip(3).ToArray());
                    }
                    else if (parts[0] == "report" && parts.Length == 5)
                    {
                        SendQuery(engine, new HostConfiguration(), Guid.Parse(parts[1]), File.ReadAllText(parts[2]), parts.Skip(3).ToArray());
                    }
                    else if (parts[0] == "search" && parts.Length == 4)
                    {
                        Search(engine, File.ReadAllText(parts[1]), DateTime.Parse(parts[2], null, System.Globalization.DateTimeStyles.AdjustToUniversal), TimeSpan.Parse(parts[3]));
                    }
                    else if (parts[0] == "action" && parts.Length == 3)
                    {
                        engine.ActionManager.SendAction(new CustomAction { CustomActionType = Guid.Parse(parts[1]), Payload = File.ReadAllText(parts[2]) });
                        Console.WriteLine("[host] action sent");
                    }
                    else if ((parts[0] == "configure" || parts[0] == "request") && parts.Length == 3)
                    {
                        ToRole(plugins, parts[0], Guid.Parse(parts[1]), File.ReadAllText(parts[2]));
                    }
                    else if (parts[0] == "events")
                    {
                        PrintEvents(engine, raisedEvents);
                    }
                    else
                    {
                        Console.WriteLine(Commands);
                    }
                }
                catch (Exception ex) when (ex is FormatException || ex is IOException || ex is InvalidDataException || ex is XmlException || ex is InvalidOperationException)
                {
                    Console.WriteLine($"[host] {ex.Message}");
                }
            }

            foreach (var plugin in plugins)
            {
                plugin.Dispose();
            }
            Console.WriteLine("[host] plug-ins disposed");
            LogManager.Shutdown();
            return 0;
        }

        /// <summary>Fills the site's Engine with its video units, cameras and plug-in roles and loads each plug-in as its role.</summary>
        private static List<Plugin> LoadSite(Engine engine, HostConfiguration configuration, string configurationFile)
        {
            foreach (var unit in configuration.VideoUnits)
            {
                engine.AddEntity(new VideoUnit { Guid = unit.Guid, Name = unit.Name, IPAddress = unit.IPAddress, CommandPort = unit.CommandPort });
            }
            foreach (var camera in configuration.Cameras)
            {
                engine.AddEntity(new Camera { Guid = camera.Guid, Name = camera.Name, Unit = camera.Unit });
            }

            var plugins = new List<Plugin>();
            foreach (var role in configuration.Plugins)
            {
                var descriptor = (PluginDescriptor)Activator.CreateInstance(typeof(AICameraServer.AICameraPluginDescriptor).Assembly.GetType(role.Descriptor, true));
                engine.AddEntity(new Role
                {
                    Guid = role.RoleGuid, Name = descriptor.Name, Type = RoleType.Plugin, SubType = descriptor.PluginGuid,
                    SpecificConfiguration = File.ReadAllText(Path.Combine(Path.GetDirectoryName(configurationFile), role.SpecificConfigurationFile))
                });

                var plugin = engine.LoadPlugin(descriptor, role.RoleGuid);
                Console.WriteLine($"[host] loaded {descriptor.Name} as role {role.RoleGuid}: {plugin.State?.Message}");
                plugins.Add(plugin);
            }
            return plugins;
        }

        /// <summary>Sends a custom report query over the configuration's cameras (report: over none, as a report page of Security Desk
        /// does, whose filter names the cameras), and prints the rows that come back.</summary>
        private static void SendQuery(Engine engine, HostConfiguration configuration, Guid reportGuid, string filter, string[] timeRange)
        {
            var query = (CustomQuery)engine.ReportManager.CreateReportQuery(ReportType.Custom);
            query.CustomReportId = reportGuid;
            query.FilterData = filter;
            if (timeRange.Length == 2)
            {
                query.TimeRange.DateTime = DateTime.Parse(timeRange[0], null, System.Globalization.DateTimeStyles.AdjustToUniversal);
                query.TimeRange.TimeSpan = TimeSpan.Parse(timeRange[1]);
            }
            query.MaximumResultCount = 1000;
            foreach (var camera in configuration.Cameras)
            {
                query.QueryEntities.Add(camera.Guid);
            }

            var result = query.Query();
            Console.WriteLine($"[host] query {reportGuid}: success={result.Success}, error={result.Error}, timedOut={result.TimedOut}, rows={result.Data.Rows.Count}");
            if (result.Data.Rows.Count > 0)
            {
                Console.WriteLine(string.Join(" | ", result.Data.Columns.Cast<DataColumn>().Select(x => x.ColumnName)));
            }
            foreach (DataRow row in result.Data.Rows)
            {
                Console.WriteLine(string.Join(" | ", row.ItemArray.Select(x => x as string ?? Text(x))));
            }
        }

        /// <summary>
        /// configure: sets the role's configuration to the text, as Config Tool saves it (the plug-ins are told through EntitiesInvalidated).
        /// request: hands a client's request (the text: the request object as SerializationHelper serializes it, its root element names
        /// its type) to the plug-in of the role and prints the response's public properties.
        /// </summary>
        private static void ToRole(List<Plugin> plugins, string command, Guid roleGuid, string text)
        {
            var plugin = plugins.FirstOrDefault(x => x.PluginGuid == roleGuid);
            if (plugin == null)
            {
                Console.WriteLine($"[host] no plug-in has the role {roleGuid}");
            }
            else if (command == "configure")
            {
                plugin.Engine.GetEntity<Role>(roleGuid).SpecificConfiguration = text;
                Console.WriteLine($"[host] role {roleGuid} configured");
            }
            else
            {
                string typeName = XDocument.Parse(text).Root.Name.LocalName;
                var requestType = typeof(Globals).Assembly.GetTypes().FirstOrDefault(x => x.Name == typeName)
                    ?? throw new InvalidOperationException($"no request type {typeName}");
                object response = plugin.HandleRequest(new XmlSerializer(requestType).Deserialize(new StringReader(text)));
                Console.WriteLine(response == null ? $"[host] {plugin.GetType().Name} has no handler for {typeName}" :
                    $"[host] {response.GetType().Name}: " + string.Join(", ", response.GetType().GetProperties().Select(x => $"{x.Name}={Text(x.GetValue(response))}")));
            }
        }

        /// <summary>
        /// Walks a search session (AICameraSearchGUID) as the client does: site by site, camera after camera of the filter's plan, page after
        /// page until the camera is complete, until the site's session is complete; prints each page's flags and its rows not delivered before.
        /// </summary>
        private static void Search(Engine engine, string filterData, DateTime from, TimeSpan timeSpan)
        {
            var filter = SerializationHelper.DeserializeFromString<AICameraReportFilter>(filterData);
            filter.SearchSessionId = Guid.NewGuid();
            filter.SearchSessionHourBucket = DbManager.GetHourlyBucketLabel(from);
            var tracker = new SearchPageDeliveryTracker();
            SearchPage last = null;
            int pages = 0, events = 0;
            var camerasByFederateRoot = filter.CameraGuidsByFederateRoot;
            // a session reads the cameras of one site (a site's plug-in reads its plan from its first camera), so the plan is walked
            // site by site, in its order: its local cameras, and those of each federate root that the file names
            foreach (var site in filter.SearchSessionCameraPlan.GroupBy(x => camerasByFederateRoot?.FirstOrDefault(y => y.Key != x && y.Value.Contains(x)).Key ?? Guid.Empty))
            foreach (var camera in site)
            {
                filter.SearchSessionCameraPlan = site.ToList();
                filter.SearchSessionCameraGuid = camera;
                // the camera under the federate root that the file names for it (a local camera under itself)
                filter.CameraGuidsByFederateRoot = new SerializableDictionary<Guid, List<Guid>> { { site.Key == Guid.Empty ? camera : site.Key, new List<Guid> { camera } } };
                // the plug-in answers at most 1000 rows a page
                events += SearchPaginationDriver.PaginateAsync(from, from + timeSpan, 1000, int.MaxValue, (start, end, toRowId, max) =>
                {
                    var query = (CustomQuery)engine.ReportManager.CreateReportQuery(ReportType.Custom);
                    query.CustomReportId = Globals.AICameraSearchGUID;
                    query.FilterData = SerializationHelper.SerializeToString(filter);
                    query.TimeRange.DateTime = start;
                    query.TimeRange.TimeSpan = end - start;
                    query.MaximumResultCount = max;
                    var table = query.Query().Data;
                    var page = new SearchPage { Table = table, Metadata = SearchPageProtocol.ParseAndRemove(table) };
                    tracker.RemoveAlreadyDeliveredRows(table);
                    return Task.FromResult<ISearchPage>(page);
                }, page =>
                {
                    last = (SearchPage)page;
                    var flags = last.Metadata;
                    Console.WriteLine($"[host] search page {++pages}, camera {camera}: rows={page.Count}, cameraComplete={flags.IsCameraComplete}, sessionComplete={flags.IsSessionComplete}, " +
                        $"cameraFailure={flags.IsCameraFailure}, sessionFailure={flags.IsSessionFailure}, reason={flags.CompletionReason}");
                    if (page.Count > 0)
                    {
                        Console.WriteLine(string.Join(" | ", last.Table.Columns.Cast<DataColumn>().Select(x => x.ColumnName)));
                    }
                    foreach (DataRow row in last.Table.Rows)
                    {
                        Console.WriteLine(string.Join(" | ", row.ItemArray.Select(Text)));
                    }
                }, CancellationToken.None).GetAwaiter().GetResult();
                if (last.IsSessionComplete)
                {
                    break;
                }
            }
            Console.WriteLine($"[host] search ended: {events} event(s) in {pages} page(s)");
        }

        private static void PrintEvents(Engine engine, List<(DateTime Time, Event Event)> raisedEvents)
        {
            var customEvents = engine.GetEntity<SystemConfiguration>(SdkGuids.SystemConfiguration).CustomEventService.CustomEvents;
            lock (raisedEvents)
            {
                Console.WriteLine($"[host] {raisedEvents.Count} event(s) raised");
                foreach (var (time, e) in raisedEvents)
                {
                    var customEvent = e as CustomEventInstance;
                    string name = customEvents.FirstOrDefault(x => x.Id.ToString() == customEvent?.Id?.ToString())?.Name;
                    Console.WriteLine($"{time:HH:mm:ss} {e.GetType().Name} {customEvent?.Id} \"{name}\" on {e.SourceGuid}: {Text(customEvent?.Message)}");
                }
            }
        }

        private static string Text(object value)
        {
            string text = value is byte[] bytes ? $"<{bytes.Length} bytes>" : Convert.ToString(value);
            return text != null && text.Length > 500 ? text.Substring(0, 500) + "..." : text;
        }
    }
}
