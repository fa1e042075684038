/*
 * Starts the app through the phone host and checks registration, refused registrations, restarting
 * with a stored user and a refused stored password. Start without a user opens the Register page.
 * Start with one writes the registration first, so a later Start on the same data acts as a
 * restart.
 */
using Xunit;

namespace BelbeNia.Tests
{
    /// <summary>
    /// Starting the app on the phone host: registration and signing in again.
    /// </summary>
    public class StartTests : System.IDisposable
    {
        readonly Harness harness = new Harness();

        public void Dispose() => harness.Dispose();

        [Fact]
        public void FirstStartRegistersAndOpensTheManifestsTab()
        {
            // With no stored registration, the app opens on the Register page.
            Assert.Contains("(Register)", harness.Start());
            harness.Run("type ebDBReg DEMO-KEY-0001", "type ebUN driver1", "type ebPW pass1", "tap Register");
            // Registration shows a success message first, then switches to the tabbed page, which
            // is waited for separately.
            Assert.Contains("[Successfully Registered]", harness.Run("wait Successfully Registered"));
            var screen = harness.Run("wait Tabs:");
            Assert.Contains("Tabs: Manifests* | Companies | Stock", screen);
            Assert.Contains("[Open Manifest] btnOpenManifest", screen);
        }

        /// <summary>
        /// A wrong password gives the invalid-credentials alert. An empty key gives the connection
        /// alert. Both leave the Register page showing.
        /// </summary>
        [Theory]
        [InlineData("DEMO-KEY-0001", "wrong", "ALERT:  | Registration Failed - Invalid User Name Or Password [OK]")]
        [InlineData("", "driver1", "ALERT:  | Could Not Connect - Please Check Your Network Connection & Try Again [OK]")]
        public void RegistrationRefusalsAreShown(string key, string password, string alert)
        {
            harness.Start();
            harness.Run("type ebDBReg " + key, "type ebUN driver1", "type ebPW " + password, "tap Register");
            var screen = harness.Run("wait ALERT");
            Assert.Contains(alert, screen);
            Assert.Contains("(Register)", screen);
        }

        [Fact]
        public void RestartSignsInAndOpensThePreferredTab()
        {
            harness.Start("driver1", "pass1");
            var settings = harness.Run("tap Setting");
            Assert.Contains("Database Version: 6.2019.10", settings);
            Assert.Contains("tvUserName: Dan Miller", settings);
            // Choosing option 1 for PreferredUse is stored, so the next start on the same data
            // opens the Companies tab.
            harness.Run("pick PreferredUse 1");
            Assert.Contains("Tabs: Manifests | Companies* | Stock", harness.Start());
        }

        [Fact]
        public void RestartWithARefusedPasswordSaysLoginFailed()
        {
            // The phone holds "changed" as the password, which the server refuses on restart. The
            // app offers only to close.
            harness.Start("driver1", "changed");
            Assert.Contains("Login Failed: Invalid User Name Or Password [Close App]", harness.Run("wait Login Failed"));
        }
    }
}
