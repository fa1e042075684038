// Stand-ins for Xam.Plugin.Connectivity, Xam.Plugin.DeviceInfo, Xam.Plugins.Messaging and Xamarin.Essentials' Launcher,
// used where the real device libraries can't run. Only the members the app calls; what the phone would do is written to PhoneLog.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Plugin.Connectivity.Abstractions;

namespace DevicePlugins
{
    /// <summary>What the phone dialled, mailed or opened, one line each ("dial …", "mail …", "open …"); lock Lines to read it.</summary>
    public static class PhoneLog
    {
        public static readonly List<string> Lines = new List<string>();

        public static void Write(string line)
        {
            lock (Lines) Lines.Add(line);
            Console.Out.WriteLine(line);
        }
    }
}

namespace Plugin.Connectivity.Abstractions
{
    public interface IConnectivity
    {
        bool IsConnected { get; }
    }
}

namespace Plugin.Connectivity
{
    public static class CrossConnectivity
    {
        /// <summary>Settable, so a test can put in its own.</summary>
        public static IConnectivity Current { get; set; } = new NetworkConnectivity();

        class NetworkConnectivity : IConnectivity
        {
            /// <summary>True when a network interface other than loopback is up.</summary>
            public bool IsConnected => NetworkInterface.GetAllNetworkInterfaces()
                .Any(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
        }
    }
}

namespace Plugin.DeviceInfo
{
    public static class CrossDeviceInfo
    {
        public static DeviceInfoImplementation Current { get; } = new DeviceInfoImplementation();
    }

    public class DeviceInfoImplementation
    {
        /// <summary>This machine's id: /etc/machine-id when readable, else the machine name.</summary>
        public string Id { get; } = ReadMachineId() ?? Environment.MachineName;

        static string ReadMachineId()
        {
            try { var id = File.ReadAllText("/etc/machine-id").Trim(); return id.Length > 0 ? id : null; }
            catch (Exception) { return null; }
        }
    }
}

namespace Plugin.Messaging
{
    public static class CrossMessaging
    {
        public static MessagingImplementation Current { get; } = new MessagingImplementation();
    }

    public class MessagingImplementation
    {
        public PhoneCallTask PhoneDialer { get; } = new PhoneCallTask();
        public EmailTask EmailMessenger { get; } = new EmailTask();
    }

    public class PhoneCallTask
    {
        public bool CanMakePhoneCall => true;
        public void MakePhoneCall(string number) => DevicePlugins.PhoneLog.Write("dial " + number);
    }

    public class EmailTask
    {
        public bool CanSendEmail => true;
        public void SendEmail(string to) => DevicePlugins.PhoneLog.Write("mail " + to);
    }
}

namespace Xamarin.Essentials
{
    public static class Launcher
    {
        public static Task OpenAsync(string uri)
        {
            DevicePlugins.PhoneLog.Write("open " + uri);
            return Task.CompletedTask;
        }
    }
}
