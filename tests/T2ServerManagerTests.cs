/*
 * Checks T2ServerManager against named connections: how it rewrites the configured connection
 * string, how it reads and writes the address it registers under the current user's registry, and
 * how synchronous and asynchronous pings and a set password change the address and connection
 * string. Each test first deletes its registry key, so results come only from configuration and
 * pinging. The async test polls the registered address because the update arrives after
 * PingAsyncMain returns.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace T2_SVR.Tests
{
    /// <summary>
    /// Each test uses a connection name of its own from App.config and clears its registry key first.
    /// </summary>
    public class T2ServerManagerTests
    {
        /// <summary>
        /// Registry path under HKEY_CURRENT_USER whose subkeys, one per connection name, hold the
        /// T2DSIPAddress and T2DSIPRefresh values.
        /// </summary>
        private const string RegPath = @"Software\T2Designs\T2DSNetConfig\";

        private static T2ServerManager Start(string name)
        {
            // Passing false makes the delete do nothing when the key does not exist, so a first
            // run does not throw.
            Registry.CurrentUser.DeleteSubKeyTree(RegPath + name, false);
            return new T2ServerManager(name);
        }

        [Fact]
        public void ConnectionString_ServerReplacedByAddressAndPasswordInserted()
        {
            var manager = Start("T2TestConnection");

            Assert.Equal(@"DATA SOURCE=127.0.0.1\SQLEXPRESS;INITIAL CATALOG=T2;USER ID=T2USER;PASSWORD=<password>;CONNECT TIMEOUT=5", manager.dBConnectionString);
        }

        [Fact]
        public void ConnectionString_PasswordAppendedWhenNothingFollowsUserIdOrNoUserId()
        {
            var manager = Start("T2TestUserIdLast");

            Assert.Equal(@"DATA SOURCE=127.0.0.1\SQLEXPRESS;INITIAL CATALOG=T2;USER ID=T2USER;PASSWORD=<password>", manager.dBConnectionString);

            var integrated = Start("T2TestIntegrated");

            // With integrated security and no USER ID, PASSWORD is still expected at the end of
            // the string.
            Assert.Equal(@"DATA SOURCE=127.0.0.1\SQLEXPRESS;INITIAL CATALOG=T2;INTEGRATED SECURITY=TRUE;PASSWORD=<password>", integrated.dBConnectionString);
        }

        [Fact]
        public void ConnectionString_EntityClientCutToProviderPartWithOrWithoutApp()
        {
            var manager = Start("T2TestEntity");

            Assert.Equal(@"DATA SOURCE=127.0.0.1\SQLEXPRESS;INITIAL CATALOG=T2;USER ID=T2USER;PASSWORD=<password>;MULTIPLEACTIVERESULTSETS=TRUE", manager.dBConnectionString);

            var withoutApp = Start("T2TestEntityNoApp");

            // Both entity connection names must yield the same provider connection string.
            Assert.Equal(manager.dBConnectionString, withoutApp.dBConnectionString);
        }

        [Fact]
        public void Registration_SearchRegistersPingedAddressForADay()
        {
            var manager = Start("T2TestRegistration");

            Assert.Equal("LOCALHOST", manager.ServerName);
            Assert.Equal("127.0.0.1", manager.RegIPV4Address);
            // A successful search stores a refresh date of tomorrow, while a failed ping stores
            // yesterday, so that entry is already expired.
            Assert.Equal(DateTime.Today.AddDays(1), manager.RegIPV4AddressRefresh);

            var unregistered = Start("T2TestUnregistered");

            Assert.NotNull(unregistered.PingException);
            Assert.Equal("127.0.0.1", unregistered.RegIPV4Address);
            Assert.Equal(DateTime.Today.AddDays(-1), unregistered.RegIPV4AddressRefresh);

            Registry.CurrentUser.DeleteSubKeyTree(RegPath + "T2TestFresh", false);
            using (var key = Registry.CurrentUser.CreateSubKey(RegPath + "T2TestFresh"))
            {
                key.SetValue("T2DSIPAddress", "127.0.0.5");
                key.SetValue("T2DSIPRefresh", DateTime.Today.AddDays(1).ToShortDateString());
            }
            var fresh = new T2ServerManager("T2TestFresh");

            Assert.Equal("LOCALHOST", fresh.ServerName);
            Assert.Equal("127.0.0.5", fresh.RegIPV4Address);
            Assert.StartsWith(@"DATA SOURCE=127.0.0.5\SQLEXPRESS;", fresh.dBConnectionString);
        }

        [Fact]
        public void PingSyncMain_UpdatesAddressRegistrationAndConnectionString()
        {
            var manager = Start("T2TestPingSync");

            manager.PingSyncMain("127.0.0.7");

            Assert.Equal("127.0.0.7", manager.IPV4Address);
            Assert.Equal("127.0.0.7", manager.RegIPV4Address);
            Assert.StartsWith(@"DATA SOURCE=127.0.0.7\SQLEXPRESS;", manager.dBConnectionString);
        }

        [Fact]
        public void PingSyncMain_FailureKeptUntilCleared()
        {
            var manager = Start("T2TestPingFail");

            // A name under the reserved .invalid top-level domain never resolves, so the ping
            // fails and the earlier address and connection string are expected to stay.
            manager.PingSyncMain("nohost.invalid");

            Assert.NotNull(manager.PingException);
            Assert.Equal("127.0.0.1", manager.IPV4Address);
            Assert.StartsWith(@"DATA SOURCE=127.0.0.1\SQLEXPRESS;", manager.dBConnectionString);
            // The exception stays on the manager until this call clears it.
            manager.ClearPingException();
            Assert.Null(manager.PingException);
        }

        [Fact]
        public void PingAsyncMain_UpdatesThroughCallbackAndRefusesEmptyHost()
        {
            var manager = Start("T2TestPingAsync");

            // An empty host is expected to throw at once instead of starting a ping.
            Assert.Throws<ArgumentException>(() => manager.PingAsyncMain(""));
            manager.PingAsyncMain("127.0.0.7");
            var clock = Stopwatch.StartNew();
            // Polls every 50 ms for up to 15 seconds, since the address changes only after the
            // ping completes.
            while (manager.RegIPV4Address != "127.0.0.7" && clock.Elapsed < TimeSpan.FromSeconds(15))
            {
                Thread.Sleep(50);
            }

            Assert.Equal("127.0.0.7", manager.RegIPV4Address);
            Assert.StartsWith(@"DATA SOURCE=127.0.0.7\SQLEXPRESS;", manager.dBConnectionString);
        }

        [Fact]
        public void SetPassword_PutIntoConnectionString()
        {
            var manager = Start("T2TestPassword");

            manager.SetPassword = "s3cret";

            // The set value is expected as mixed-case Password=, unlike the upper-case PASSWORD
            // entry the other tests expect.
            Assert.Equal(@"DATA SOURCE=127.0.0.1\SQLEXPRESS;INITIAL CATALOG=T2;USER ID=T2USER;Password=s3cret;CONNECT TIMEOUT=5", manager.dBConnectionString);
        }
    }
}
