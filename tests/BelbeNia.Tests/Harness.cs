using System;
using System.IO;
using BelbeNia;
using GarrozoAndroidConnection;
using GarrozoServer;
using PhoneHost;
using Xamarin.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelbeNia.Tests
{
    /// <summary>
    /// One back office on free ports and one phone data folder per test; the phone can be started
    /// (and restarted on the same data) as a user would.
    /// </summary>
    public sealed class Harness : IDisposable
    {
        public readonly BackOffice Server;
        public readonly string Dir;
        Phone phone;

        public Harness()
        {
            Dir = Path.Combine(Path.GetTempPath(), "garrozo-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            Server = BackOffice.Start(uploadDir: Path.Combine(Dir, "uploads"));
            Environment.SetEnvironmentVariable("GARROZO_CONTROL_SERVER", Server.DataSource);
        }

        /// <summary>Starts the app; with a user, the phone already holds that registration.</summary>
        public string Start(string user = null, string password = null, string key = "DEMO-KEY-0001")
        {
            phone?.Dispose();
            phone = new Phone(() =>
            {
                DataBaseInit.DBpath = Path.Combine(Dir, "GarrozoPOD.db3");
                DataBaseInit.SoapUrl = Server.ImageServiceUrl;
                DataBaseInit.pda = new GarrozoDataAccess();
                DataBaseInit.stopExecution = false;
                Company.IsCompaniesLoaded = false;
                if (user != null)
                {
                    DataBaseInit.CreateTables();
                    DataBaseInit.UpdateRegistration("", 0, "", "GarrozoDemo", key, user, password, DataBaseInit.DeviceId, "", "");
                }
            });
            return phone.Run("show");
        }

        /// <summary>Registers on the Register page as a user does, and waits for the tabbed page.</summary>
        public string Register(string key, string user, string password)
        {
            Run("type ebDBReg " + key, "type ebUN " + user, "type ebPW " + password, "tap Register");
            return Run("wait Tabs:");
        }

        public string Run(params string[] commands)
        {
            string screen = "";
            foreach (var command in commands)
            {
                screen = phone.Run(command);
            }
            return screen;
        }

        public void Dispose()
        {
            phone?.Dispose();
            Server.Dispose();
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
