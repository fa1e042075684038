/*
 * Returns the device's identifier from the DeviceInfo plugin; the Dependency attribute lets
 * DependencyService hand out DeviceHelper for IDeviceHelper.
 */
using Plugin.DeviceInfo;
using Xamarin.Forms;

[assembly: Dependency(typeof(BelbeNia.DeviceHelper))]
namespace BelbeNia
{
    public interface IDeviceHelper
    {
        string GetDeviceId();
    }

    public class DeviceHelper : IDeviceHelper
    {
        public string GetDeviceId()
        {
            return CrossDeviceInfo.Current.Id;
        }
    }
}
