using System;
using System.Linq;
using System.Text;
using System.Configuration;
using Microsoft.Win32;
using System.Net.NetworkInformation;
using System.Threading;

namespace T2_SVR
{
    /// <summary>
    /// T2ServerManager manages TCP/ IP connectivity with a Microsoft SQL Server instance. This manager does not implement change notifications that can originate from 
    /// changes in network status or network access. Programmers must determine when to invoke Ping Processes and when to re-invoke IP Address Search Processes. 
    /// </summary>
    public class T2ServerManager
    { 
        #region private fields
        private string _dbConnectionName;

        private string _dBconnectionString;
        private string _lmPassword;
        private Exception _lmPingException;
        private string _lmT2ServerIPV4Addr;
        private string _lmT2ServerName;
        private string ctIPRefreshName;
        private string ctIPRegName;
        private string ldIPRefresh;
        #endregion



        /// <summary>
        /// The order matters. InitReg must create the registry path before RegIPV4Address reads
        /// from it, because LoadIPRegData opens that key. Search builds the connection string once
        /// it has parsed the server name and before it pings, so a connection string exists even
        /// when no ping succeeds.
        /// </summary>
        public T2ServerManager(string ConnectionStringName)
        {
            ctIPRefreshName = "T2DSIPRefresh";
            ctIPRegName = "T2DSIPAddress";
            DateTime tempDate = DateTime.Now;

            // the registered address expires one day from now
            tempDate = tempDate.AddDays(1);
            // The expiry is stored as a short date string in the current culture and read back
            // with Convert.ToDateTime, so both steps depend on the same culture settings. It
            // compares as midnight of the next day.
            ldIPRefresh = tempDate.ToShortDateString();

            _dbConnectionName = ConnectionStringName;
            InitReg();

            _lmT2ServerName = "DBSERVER01.CORP.EXAMPLE"; //ServerName
            _lmT2ServerIPV4Addr = this.RegIPV4Address;
            // The password field starts with a ';' so it can be inserted directly after the USER
            // ID value.
            _lmPassword = ";PASSWORD=<password>";
            Search();
        }
        #region private methods
        private void BuildConnectionString()
        {
            string connectionString;
            string providerName = ConfigurationManager.ConnectionStrings[_dbConnectionName].ProviderName;

            connectionString = ConfigurationManager.ConnectionStrings[_dbConnectionName].ConnectionString;




            if (providerName.Contains("EntityClient"))
            {
                // For EntityClient strings, only the text from "DATA SOURCE=" up to ";APP=" is
                // kept. When ";APP=" does not follow the data source, the text runs up to the quote
                // that closes the provider connection string, or to the end.
                var pos = connectionString.ToUpper().IndexOf("DATA SOURCE=");
                var appPos = connectionString.ToUpper().IndexOf(";APP=");
                var end = connectionString.IndexOf('"', pos);
                var len = (end < 0 ? connectionString.Length : end) - pos;
                if (appPos > pos)
                {
                    len = appPos - pos;
                }
                connectionString = connectionString.Substring(pos, len);
            }

            // The whole string and the server name are upper-cased before the replace, so the name
            // matches whatever its case. The resulting connection string stays upper case
            // throughout.
            var newConnectionString = connectionString.ToUpper().Replace(_lmT2ServerName.ToUpper(), _lmT2ServerIPV4Addr);

            var userIdPos = newConnectionString.ToUpper().IndexOf("USER ID=");
            var pos1 = userIdPos < 0 ? -1 : newConnectionString.ToUpper().IndexOf(";", userIdPos);

            bool defaultIndex=false;
            // With no user id, or no ';' after it, the password is appended at the end instead.
            if (pos1 < 1)
            {
                defaultIndex = true;
                pos1 = 1;
            }

            if (defaultIndex)
            {
                _dBconnectionString = newConnectionString + _lmPassword;
            }
            else
            {
                _dBconnectionString = newConnectionString.Insert(pos1, _lmPassword);
            }

            return;
        }
        private void InitReg()
        {
            InitRegistry("Software", "T2Designs");
            InitRegistry(@"Software\T2Designs", "T2DSNetConfig");
            InitRegistry(@"Software\T2Designs\T2DSNetConfig", _dbConnectionName);
        }
        private void InitRegistry(string ParentKey, string ChildKey)
        {
            string concatKey = null;

            concatKey = ParentKey + @"\" + ChildKey;
            // The child key is created only when the parent key exists. InitReg therefore creates
            // the path one level at a time, from the top down.
            RegistryKey _regKey = Registry.CurrentUser.OpenSubKey(ParentKey, true);
            if (_regKey != null && Registry.CurrentUser.OpenSubKey(concatKey, true) == null)
            {
                _regKey.CreateSubKey(ChildKey);
            }

            return;
        }
        private string LoadIPRegData(string ParentKey, string RegKey)
        {
            string ipRegData = "";

            RegistryKey ipRegKey = Registry.CurrentUser.OpenSubKey(ParentKey, true);
            if (ipRegKey.GetValueNames().Contains(RegKey))
            {
                var rslt = ipRegKey.GetValue(RegKey).ToString();
                if (rslt.Trim().Length > 0)
                {
                    ipRegData = rslt;
                }
            }

            return ipRegData;
        }
        public void ProcessReply(PingReply reply)
        {
            // A cancelled or failed ping may have no reply. Only a successful reply changes any
            // state.
            if (reply != null && reply.Status == IPStatus.Success)
            {
                // This must be set before BuildConnectionString, which substitutes this address
                // for the server name.
                _lmT2ServerIPV4Addr = reply.Address.ToString();
                Save2Reg(@"Software\T2Designs\T2DSNetConfig\" + _dbConnectionName, ctIPRegName, reply.Address.ToString());
                Save2Reg(@"Software\T2Designs\T2DSNetConfig\" + _dbConnectionName, ctIPRefreshName, this.ldIPRefresh);
                BuildConnectionString();
            }
        }
        /// <summary>
        /// The finally block writes the value in every case, so after this call the registry always
        /// holds RegValue.
        /// </summary>
        private void Save2Reg(string ParentKey, string RegKey, string RegValue)
        {
            // This assumes the key already exists, as created by InitReg.
            RegistryKey ipRegKey = Registry.CurrentUser.OpenSubKey(ParentKey, true);
            bool keyfound = ipRegKey.GetValueNames().Contains(RegKey);
            try
            {
                if (keyfound)
                {
                    if (ipRegKey.GetValue(RegKey).ToString() != RegValue)
                    {
                        ipRegKey.SetValue(RegKey, RegValue);
                    }
                }
                else
                {
                    ipRegKey.SetValue(RegKey, RegValue);
                }
            }
            finally
            {
                ipRegKey.SetValue(RegKey, RegValue);
            }
            return;
        }
        /// <summary>
        /// Parses the server name from the Data Source of the connection string and builds the
        /// connection string with it. When the address registered for the connection string has
        /// expired, a ping process then determines the server's address. If the registered
        /// refresh date cannot be read, the search is conducted as well.
        /// </summary>
        private void Search()
        {
            // parse the server name from the Data Source value
            var defCS = ConfigurationManager.ConnectionStrings[_dbConnectionName].ConnectionString;
            // The 12 is the length of "DATA SOURCE=", so pos1 points at the first
            // character of the value.
            var pos1 = defCS.ToUpper().IndexOf("DATA SOURCE=") + 12;
            if (pos1 >= 12)
            {
                var pos2 = defCS.IndexOf(@"\", pos1);
                // The name is taken only when a backslash (a named instance) follows it.
                // For example, "Data Source=SRV\INST;..." yields "SRV". Otherwise the
                // server name set in the constructor is kept.
                if (pos2 > pos1)
                {
                    var len = pos2 - pos1;
                    _lmT2ServerName = defCS.Substring(pos1, len);
                }
            }
            BuildConnectionString();
            try
            {
                if (DateTime.Now > this.RegIPV4AddressRefresh)
                {
                    PingSyncMain(_lmT2ServerName);
                }
            }
            catch (FormatException)
            {
                // An unreadable refresh date still leads to a ping.
                PingSyncMain(_lmT2ServerName);
            }
            return;
        }
        #endregion

        #region public methods and properties
        /// <summary>
        /// shared name of database connection name on the computer running this method.
        /// </summary>
        public string dBConnectionName
        {
            get { return _dbConnectionName; }
        }

        /// <summary>
        /// This gives you the database connection string with Name/ value pairs, the server
        /// name replaced by its IP Address and the password inserted. Built by the
        /// BuildConnectionString() method.
        /// </summary>
        public string dBConnectionString
        {
            get { return _dBconnectionString; }
        }

        /// <summary>
        /// shared IP Address of the Database Server
        /// </summary>
        public string IPV4Address
        {
            get { return _lmT2ServerIPV4Addr; }
        }

        public void ClearPingException()
        {
            _lmPingException = null;
        }

        public Exception PingException
        {
            get { return _lmPingException; }
        }

        public void PingAsyncMain(string ServerName)
        {
            if (0 == ServerName.Length)
            {
                throw new ArgumentException("Ping needs a host or IP Address.");
            }

            // This event is passed as the user token, and the callback signals it on every path.
            AutoResetEvent waiter = new AutoResetEvent(false);

            Ping pingSender = new Ping();

            // When the PingCompleted event is raised, 
            // the PingCompletedCallback method is called.
            pingSender.PingCompleted += new PingCompletedEventHandler(PingCompletedCallback);

            // Create a buffer of 32 bytes of data to be transmitted. 
            string data = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
            byte[] buffer = Encoding.ASCII.GetBytes(data);

            // Wait 12 seconds for a reply. 
            int timeout = 12000;

            // Set options for transmission: 
            // The data can go through 64 gateways or routers 
            // before it is destroyed, and the data packet 
            // cannot be fragmented. 
            PingOptions options = new PingOptions(64, true);

            // Send the ping asynchronously. 
            // Use the waiter as the user token. 
            // When the callback completes, it can wake up this thread.
            pingSender.SendAsync(ServerName, timeout, buffer, options, waiter);
        }

        private void PingCompletedCallback(object sender, PingCompletedEventArgs e)
        {
            // If the operation was canceled, signal the waiter. 
            if (e.Cancelled)
            {
                ((AutoResetEvent)e.UserState).Set();
            }

            // If an error occurred, signal the waiter. 
            if (e.Error != null)
            {
                ((AutoResetEvent)e.UserState).Set();
            }

            PingReply reply = e.Reply;
            // The callback runs on a thread other than the caller's, and it updates the same
            // fields and registry values as PingSyncMain.
            ProcessReply(reply);
            ((AutoResetEvent)e.UserState).Set();
        }
        
        public void PingSyncMain(string ServerName)
        {
            try
            {
                Ping pingSender = new Ping();

                // Use the default Ttl value which is 128, 
                // but change the fragmentation behavior. 
                PingOptions options = new PingOptions();
                options.DontFragment = true;

                // Create a buffer of 32 bytes of data to be transmitted. 
                string data = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
                byte[] buffer = Encoding.ASCII.GetBytes(data);
                // The timeout is 120 milliseconds. A non-success reply leaves the address, the
                // registry and the connection string unchanged.
                int timeout = 120;

                PingReply reply = pingSender.Send(ServerName, timeout, buffer, options);

                if (reply.Status == IPStatus.Success)
                {
                    // The address, the registry and the connection string are updated in that
                    // order, so BuildConnectionString sees the new address.
                    _lmT2ServerIPV4Addr = reply.Address.ToString();
                    Save2Reg(@"Software\T2Designs\T2DSNetConfig\" + _dbConnectionName, ctIPRegName, reply.Address.ToString());

                    Save2Reg(@"Software\T2Designs\T2DSNetConfig\" + _dbConnectionName, ctIPRefreshName, this.ldIPRefresh);
                    BuildConnectionString();
                }
            }
            catch (Exception EX)
            {
                // Ping failures are stored here instead of being thrown. Callers check
                // PingException and reset it with ClearPingException.
                _lmPingException = EX;
            }
            return;
        }


        /// <summary>
        /// Shared Password to the database. This may be modified 
        /// using the set password method before calling Build
        /// ConnectionString()
        /// </summary>
        public string SetPassword
        {
            // The connection string is rebuilt at once, with the address it already has.
            set { _lmPassword = ";Password=" + value; BuildConnectionString(); }
        }
        /// <summary>
        /// This retrieves the registered IPV4 Address of the Server and instance of
        /// database defined by the connection string.
        /// </summary>
        public string RegIPV4Address
        {
            get
            {
                string readServer = "127.0.0.1";

                var resultStr = LoadIPRegData(@"Software\T2Designs\T2DSNetConfig\" + _dbConnectionName, this.ctIPRegName);
                if (resultStr.Length > 0)
                {
                    readServer = resultStr;
                }
                return readServer;
            }
        }

        /// <summary>
        /// This retrieves the day on which the registered IPV4 Address of the Server and
        /// instance of database defined by the connection string expires.
        /// </summary>
        public DateTime RegIPV4AddressRefresh
        {
            get
            {
                // Yesterday is the fallback, so that an empty refresh date counts as expired.
                DateTime deDefault = System.DateTime.Today.AddDays(-1);

                var resultStr = LoadIPRegData(@"Software\T2Designs\T2DSNetConfig\" + _dbConnectionName, ctIPRefreshName);
                if (resultStr.Length > 0)
                {
                    deDefault = Convert.ToDateTime(resultStr);
                }
                return deDefault;
            }
        }

        public string ServerName
        {
            get { return _lmT2ServerName; }
        } 
        #endregion
    }
}
