using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using AICameraCommon;
using AICameraServer.Migration;
using AICameraServer.Modules;
using CameraStandIn;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.Utilities;
using ObmeLia.Persistence.Contracts;
using ObmeLia.Persistence.Models;
using ObmeLia.Persistence.Modules;
using PriviTec.Models;

namespace AICameraServer.Tests
{
    /// <summary>
    /// The AI camera plug-in as the host starts it: a stand-in Engine holding, per camera, a video unit that points at
    /// a stand-in camera (a copy of stubs/Camera/sample that reports the camera's own RTSP port, so that its metadata
    /// stream has its own folder), and the plug-in role configured with those cameras and a temporary database root.
    /// </summary>
    internal sealed class StartedPlugin : IDisposable
    {
        public static readonly DateTime EventHour = new DateTime(2025, 12, 10, 10, 0, 0, DateTimeKind.Utc);

        private readonly string m_folder = Directory.CreateTempSubdirectory("plugin-start").FullName;
        private readonly List<CameraServer> m_cameraServers = new List<CameraServer>();
        private readonly List<CameraInfo> m_cameras = new List<CameraInfo>();
        private DbManager m_reader;

        public Engine Engine { get; } = new Engine();

        public Guid RoleGuid { get; } = Guid.NewGuid();

        public string DbRoot => Path.Combine(m_folder, "db");

        public Genetec.Sdk.Plugin.Plugin Plugin { get; private set; }

        /// <summary>Adds a camera (channel 0) whose stand-in camera is an AI camera or not, and whose stream folder holds a person event (or what writeStreamFolder writes for its RTSP port).</summary>
        public Guid AddCamera(bool isAICamera, Action<int> writeStreamFolder = null)
        {
            int httpPort = CameraCgiTests.FreePort(), rtspPort = CameraCgiTests.FreePort();
            string cameraFolder = Path.Combine(m_folder, "camera" + httpPort);
            foreach (string file in Directory.GetFiles(CameraCgiTests.RepoFolder("stubs", "Camera", "sample"), "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(cameraFolder, Path.GetRelativePath(CameraCgiTests.RepoFolder("stubs", "Camera", "sample"), file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            File.WriteAllText(Path.Combine(cameraFolder, "stw-cgi", "network.cgi", "rtsp.view"), $"Port={rtspPort}\r\n");
            if (!isAICamera)
            {
                // a camera without the Open SDK runs no AI app
                string attributes = Path.Combine(cameraFolder, "stw-cgi", "attributes.cgi");
                File.WriteAllText(attributes, File.ReadAllText(attributes).Replace("name=\"OpenSDK\" type=\"bool\" value=\"True\"", "name=\"OpenSDK\" type=\"bool\" value=\"False\""));
            }
            m_cameraServers.Add(new CameraServer(httpPort, cameraFolder, TextWriter.Null));
            (writeStreamFolder ?? (port => MetadataStreamTests.WriteStreamFolder(port)))(rtspPort);

            var unit = new VideoUnit { Guid = Guid.NewGuid(), Name = "unit" + httpPort, IPAddress = "127.0.0.1", CommandPort = httpPort };
            var camera = new Camera { Guid = Guid.Parse("000000" + Guid.NewGuid().ToString("N").Substring(6)), Name = "camera" + httpPort, Unit = unit.Guid };
            Engine.AddEntity(unit);
            Engine.AddEntity(camera);
            m_cameras.Add(new CameraInfo
            {
                Guid = camera.Guid, CameraName = camera.Name, Address = unit.IPAddress, Port = httpPort, RtspPort = (uint)rtspPort,
                UserId = Convert.ToBase64String(Encoding.UTF8.GetBytes("admin")), Password = Convert.ToBase64String(Encoding.UTF8.GetBytes("pw")),
                IsAIChannel = true, UseAISearch = true, IsREIDSupported = true, REIDPersonMode = REIDPersonMode.On,
                REIDFaceMode = REIDFaceMode.NotConsented_Off, FisheyeRotateDegree = int.MinValue,
                CameraSupportFeatureCollection = new CameraSupportFeatureCollection()
            });
            return camera.Guid;
        }

        /// <summary>The vehicle management plug-in's role: once added, Start loads that plug-in beside the AI camera plug-in role instead of the AI camera plug-in.</summary>
        public Role VehicleRole { get; private set; }

        public void AddVehicleRole(PluginVehicleConfig vehicleConfig)
        {
            VehicleRole = new Role
            {
                Guid = Guid.NewGuid(), Name = "vehicle plug-in", Type = RoleType.Plugin, SubType = Globals.HVVehicleManagementPluginGuid,
                SpecificConfiguration = SerializationHelper.SerializeToString(vehicleConfig)
            };
            Engine.AddEntity(VehicleRole);
        }

        public string Folder => m_folder;

        /// <summary>The plug-in role's stored configuration.</summary>
        public PluginConfig Configuration => SerializationHelper.DeserializeFromString<PluginConfig>(Engine.GetEntity<Role>(RoleGuid).SpecificConfiguration);

        /// <summary>The configuration the start stores by default: the added cameras and the temporary database root.</summary>
        public PluginConfig NewConfiguration()
        {
            var config = PluginConfig.GetDefaultConfig();
            config.lstActivateCamera = m_cameras;
            config.dBSettings.DBPath = DbRoot;
            return config;
        }

        /// <summary>Starts the plug-in with the default stored configuration changed by <paramref name="configure"/>.</summary>
        public void Start(Action<PluginConfig> configure)
        {
            var config = NewConfiguration();
            configure?.Invoke(config);
            Start(SerializationHelper.SerializeToString(config));
        }

        /// <summary>Loads the plug-in through its descriptor as its role (with the given stored configuration), starts it and waits until its start is done.</summary>
        public void Start(string specificConfiguration = null)
        {
            Engine.AddEntity(new Role
            {
                Guid = RoleGuid, Name = "AI camera plug-in", Type = RoleType.Plugin, SubType = Globals.AICameraPluginGuid,
                SpecificConfiguration = specificConfiguration ?? SerializationHelper.SerializeToString(NewConfiguration())
            });

            Plugin = VehicleRole == null ? Engine.LoadPlugin(new AICameraPluginDescriptor(), RoleGuid) : Engine.LoadPlugin(new HVVehicleManagementPluginDescriptor(), VehicleRole.Guid);
            Plugin.Start();
            // the start sets up the broadcast, which adds the plug-in's custom event, and ends with the worker threads
            var customEvents = Engine.GetEntity<SystemConfiguration>(SdkGuids.SystemConfiguration).CustomEventService;
            var threadUpdate = Plugin.GetType().GetField("_threadUpdate", BindingFlags.NonPublic | BindingFlags.Instance);
            if (!WaitFor(() => customEvents.CustomEvents.Any(x => x.Name == Globals.PluginCustomEvent) && threadUpdate.GetValue(Plugin) != null))
            {
                throw new TimeoutException("the plug-in did not start");
            }
        }

        /// <summary>Changes the role's configuration as the Config Tool saves it (the plug-in is told through EntitiesInvalidated).</summary>
        public void Reconfigure(Action<PluginConfig> change)
        {
            var config = Configuration;
            change(config);
            config.InternalVersion = Guid.NewGuid();
            Engine.GetEntity<Role>(RoleGuid).SpecificConfiguration = SerializationHelper.SerializeToString(config);
        }

        /// <summary>A private field of the started plug-in (or of <paramref name="owner"/>).</summary>
        public T Field<T>(string name, object owner = null)
        {
            owner ??= Plugin;
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        /// <summary>The events of the camera in the hourly event database of the sample's hour, read through IDbManager.</summary>
        public List<AICameraEvent> Events(Guid camera)
        {
            if (m_reader == null)
            {
                m_reader = new DbManager(DBLocationManager.Instance, DatabaseVersion.Instance);
                m_reader.SetDBPath(DbRoot);
            }
            IDbManager db = m_reader;
            return db.GetReportEventsWithFilters(new List<Guid> { camera }, EventHour, EventHour.AddMinutes(59),
                new AIEventsGeneralSearchFilter { IsCheckedPerson = true }, CancellationToken.None).SelectMany(x => x).ToList();
        }

        /// <summary>Unloads the plug-in as the host does (it disposes itself).</summary>
        public void DisposePlugin()
        {
            Plugin?.Dispose();
            Plugin = null;
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 30)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition() && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(100);
            }
            return condition();
        }

        public void Dispose()
        {
            DisposePlugin();
            m_reader?.Dispose();
            m_cameraServers.ForEach(x => x.Dispose());
            Directory.Delete(m_folder, true);
        }
    }
}
