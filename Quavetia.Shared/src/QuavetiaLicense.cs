using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace Quavetia.Shared
{
    /// <summary>
    /// This class represents a Quavetia license file with all needed methods
    /// to read it and check license restrictions.
    /// </summary>
    public class QuavetiaLicense
    {
        /// <summary>
        /// {0} takes the assembly's major version, so each major version has its own file, e.g.
        /// version 3.x reads "Quavetia3.lic" under common app data.
        /// </summary>
        private const string Location = "/Quavetia{0}.lic";
        private const string ErrorCaption = "Quavetia License";
        private const string MsgPurchase = "Please visit http://www.modeling-tools.example to order a new license.";
        private const string MsgDuplicate = "Your current Quavetia license is already being used by another user and will be disabled.";
        /// <summary>
        /// Matched anywhere inside a command-line argument; everything after it is taken as the
        /// path.
        /// </summary>
        private const string CmdLineParam = "QuavetiaLicense=";

        /// <summary>
        /// Project feature that controls ability to use any projects in Quavetia
        /// </summary>
        public const string Project = "project";
        /// <summary>
        /// Project feature that controls ability to use/edit files in Quavetia
        /// </summary>
        public const string Editor = "editor";
        /// <summary>
        /// Project feature that controls ability to use the omodelc.exe tool to validate individual .om files
        /// </summary>
        public const string Language = "language";
        /// <summary>
        /// Project feature that controls ability to use the omodelg.exe tool to generate code using .om files 
        /// </summary>
        public const string Generator = "generator";
        /// <summary>
        /// Project feature that controls ability to use external XSLT stylesheets in Quavetia
        /// </summary>
        public const string ExternalXsl = "external xsl";

        /// <summary>
        /// Namespace feature that controls ability to use any namespace in Quavetia
        /// </summary>
        public const string NsBase = "http://www.quavetia.net/";
        /// <summary>
        /// Namespace feature that controls ability to use omodel metadata  objects in Quavetia
        /// </summary>
        public const string NsOmodel = "http://www.quavetia.net/omodel";
        /// <summary>
        /// Namespace feature that controls ability to use format metadata (limits, default values, etc.) in Quavetia
        /// </summary>
        public const string NsFormat = "http://www.quavetia.net/format";
        /// <summary>
        /// Namespace feature that controls ability to use SQL language elements like Variables and Expressions in Quavetia
        /// </summary>
        public const string NsSql = "http://www.quavetia.net/sql";
        /// <summary>
        /// Namespace feature that controls ability to use database schema elements in Quavetia
        /// </summary>
        public const string NsDbSchema = "http://www.quavetia.net/dbschema";
        /// <summary>
        /// Namespace feature that controls ability to use Entity Data Modeling (EDM) language elements in Quavetia
        /// </summary>
        public const string NsEdm = "http://www.quavetia.net/edm";
        /// <summary>
        /// Namespace feature that controls ability to use Common Language Runtime (CLR) language elements in Quavetia
        /// </summary>
        public const string NsClr = "http://www.quavetia.net/clr";
        /// <summary>
        /// Namespace feature that controls ability to use Microsoft Windows Communication Foundation (WCF) language elements in Quavetia
        /// </summary>
        public const string NsWcf = "http://www.quavetia.net/wcf";
        /// <summary>
        /// Namespace feature that controls ability to use Microsoft Windows Presentation Foundation (WPF) language elements in Quavetia
        /// </summary>
        public const string NsWpf = "http://www.quavetia.net/wpf";
        /// <summary>
        /// Namespace feature that controls ability to use Quavetia Framework language elements
        /// </summary>
        public const string NsFramework = "http://www.quavetia.net/framework";

        /// <summary>
        /// Created once by GetCurrentLicense and reused for the rest of the process.
        /// </summary>
        private static QuavetiaLicense currentLicense = null;
        private IWin32Window winOwner = null;
        private XmlDocument doc = new XmlDocument();
        private byte[] signature = null;
        /// <summary>
        /// Set at the end of Read, even after a failed load; from then on GetOrCreateElement
        /// refuses every change.
        /// </summary>
        private bool wasRead = false;

        /// <summary>
        /// Prefix of the UDP broadcast; matching peers answer over TCP on the same port.
        /// </summary>
        private const string LicenseCheck = "XOMLIC";
        /// <summary>
        /// One port serves the UDP listener, the broadcast target, the TCP listener and the TCP
        /// connect.
        /// </summary>
        private int port = 51038;
        /// <summary>
        /// Once true it never resets, and IsFeatureEnabled returns false for every feature.
        /// </summary>
        private bool duplicate = false;
        private TcpListener listener = null;
        private UdpClient udp = null;

        /// <summary>
        /// Gets the current Quavetia license.
        /// </summary>
        /// <param name="wndHandle">Optional Windows handle to use as a parent for license message boxes on errors.</param>
        /// <returns>Quavetia license.</returns>
        public static QuavetiaLicense GetCurrentLicense(IntPtr wndHandle)
        {
            // Only the first call's handle is used; later handles are ignored once the license is
            // cached.
            if (currentLicense == null)
                currentLicense = new QuavetiaLicense(true, wndHandle);
            return currentLicense;
        }

        /// <summary>
        /// Creates a new (blank) license.
        /// </summary>
        public QuavetiaLicense() : this(false, IntPtr.Zero)
        {
        }

        private QuavetiaLicense(bool read, IntPtr wndHandle)
        {
            if (wndHandle != IntPtr.Zero)
                winOwner = new Window(wndHandle);
            // The listeners need the signature filled in by Read, so Read must come first.
            if (read)
            {
                Read();
                ListenToCheckLicense();
                ListenToReportLicense();
            }
            else // enable basic features by default
            {
                // A blank license enables these; NsBase and ExternalXsl stay disabled.
                SetFeatureEnabled(QuavetiaLicense.Project, true);
                SetFeatureEnabled(QuavetiaLicense.Editor, true);

                SetFeatureEnabled(QuavetiaLicense.Language, true);
                SetFeatureEnabled(QuavetiaLicense.Generator, true);

                SetFeatureEnabled(NsOmodel, true);
                SetFeatureEnabled(NsFormat, true);
                SetFeatureEnabled(NsDbSchema, true);
                SetFeatureEnabled(NsSql, true);
                SetFeatureEnabled(NsEdm, true);
                SetFeatureEnabled(NsClr, true);
                SetFeatureEnabled(NsWcf, true);
                SetFeatureEnabled(NsWpf, true);
                SetFeatureEnabled(NsFramework, true);
            }
        }

        /// <summary>
        /// Gets the license file name to use. 
        /// If the commmand line arguments have a Quavetia license parameter, then the file from that parameter is used.
        /// Otherwise the name is used from the app data location.
        /// </summary>
        /// <returns>the location of the license file</returns>
        public string GetLicenseLocation()
        {
            // The first argument containing the parameter wins.
            foreach (string cla in Environment.GetCommandLineArgs())
                if (cla.Contains(CmdLineParam))
                {
                    string location = cla.Substring(cla.IndexOf(CmdLineParam) + CmdLineParam.Length);
                    return location;
                }

            Version ver = GetType().Assembly.GetName().Version;
            return string.Format(Application.CommonAppDataPath + Location, ver.Major);
        }

        private void Read()
        {
            Decryptor dec = new Decryptor();
            string name = GetLicenseLocation();
            bool valid = false;
            try
            {
                if (!System.IO.File.Exists(name))
                    throw new Exception("No Quavetia license file can be found.");

                using (System.IO.FileStream fs = System.IO.File.OpenRead(name))
                    doc.Load(dec.Decrypt(fs, ref signature));

                // Expiry is checked before version, so an expired file reports expiry even if its
                // version is also wrong.
                if (ExpirationDate < DateTime.Now)
                    throw new Exception("Quavetia license has expired.");
                CheckVersion();
                valid = true;
            }
            catch (Exception ex)
            {
                // Without an owner window the error goes to the caller instead of prompting, and
                // wasRead stays false.
                if (winOwner == null)
                    throw ex;

                // Cleared so a partly loaded or rejected license leaves no features behind.
                doc.RemoveAll();
                string msg = "The following error occurred when loading Quavetia license:\n" + ex.Message + "\nPlease supply a valid license file.";
                if (MessageBox.Show(winOwner, msg, ErrorCaption, MessageBoxButtons.OKCancel, MessageBoxIcon.Error) == DialogResult.OK)
                {
                    FileDialog fd = new OpenFileDialog();
                    fd.Filter = "License files (*.lic)|*.lic|All files (*.*)|*.*";
                    if (fd.ShowDialog(winOwner) == DialogResult.OK)
                    {
                        try
                        {
                            using (System.IO.FileStream fs = System.IO.File.OpenRead(fd.FileName))
                                doc.Load(dec.Decrypt(fs, ref signature));

                            if (ExpirationDate < DateTime.Now)
                                throw new Exception("Quavetia license is expired.");
                            CheckVersion();
                            // Copied over the default location only after expiry and version
                            // checks pass, so the next start finds it without prompting.
                            System.IO.File.Copy(fd.FileName, name, true);
                            valid = true;
                        }
                        catch (Exception ex2)
                        {
                            doc.RemoveAll();
                            msg = "Supplied Quavetia license file is invalid:\n" + ex2.Message + "\n" + MsgPurchase;
                            MessageBox.Show(winOwner, msg, ErrorCaption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                    else
                    {
                        MessageBox.Show(winOwner, MsgPurchase, ErrorCaption, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
                else
                {
                    MessageBox.Show(winOwner, MsgPurchase, ErrorCaption, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }

            // check license expiration date
            DateTime date = ExpirationDate;
            // DateTime.MaxValue means no ExpirationDate header. A date at or before now already
            // failed, so days here is at least 1; the warning shows for 1 to 9.
            if (valid && date < DateTime.MaxValue)
            {
                int days = (date - DateTime.Today).Days;
                if (days < 10)
                {
                    string msg = string.Format("Your Quavetia license will expire in {0} day{1}.\n{2}", days, (days == 1 ? "" : "s"), MsgPurchase);
                    MessageBox.Show(winOwner, msg, ErrorCaption, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }

            // Locks the document against changes, including an empty one left by a failed load.
            wasRead = true;
        }

        private void CheckVersion()
        {
            Version curVersion = GetType().Assembly.GetName().Version;
            Version licenseVersion = new Version(Version);

            // Major versions must match and the running version must not be newer: a 2.5 license
            // accepts 2.0 to 2.5 and rejects 2.6 or 3.0. A missing Version header makes the
            // Version constructor throw, which Read reports like any other load error.
            if (curVersion.Major != licenseVersion.Major || curVersion > licenseVersion)
                throw new Exception("License version is incompatible with the current Quavetia version.");
        }

        /// <summary>
        /// Sends a network request to all computers on the network to check the version of Quavetia licenses in use.
        /// This method will help to determine a duplicate usage of a single license file.
        /// </summary>
        private void CheckNetworkLicenses()
        {
            // The signature is only set by decrypting a license file; without one nothing is
            // broadcast.
            if (signature == null)
                // don't check in demo mode
                return;

            // A local sender, separate from the udp field used for listening.
            UdpClient udp = new UdpClient();
            udp.EnableBroadcast = true;
            string msg = LicenseCheck;
            // The message is the prefix followed by every local address, e.g.
            // "XOMLIC|addrA|addrB", so receivers can recognise their own machine.
            IPAddress[] local = Dns.GetHostAddresses(Dns.GetHostName());
            foreach (IPAddress addr in local)
                msg += "|" + addr;
            byte[] message = Encoding.ASCII.GetBytes(msg);
            udp.Send(message, message.Length, new IPEndPoint(IPAddress.Broadcast, port));
        }

        private void ListenToCheckLicense()
        {
            if (signature == null)
                // don't check in demo mode
                return;

            try
            {
                // listen to TCP requests to check for duplicate license (i.e. check network licenses)
                listener = new TcpListener(IPAddress.Any, port);
                listener.Start();
                // Each accept callback starts the next accept, keeping the listener alive.
                listener.BeginAcceptTcpClient(CheckLicense, null);
            }
            catch
            {
                // move on if fails
            }
        }

        private void CheckLicense(IAsyncResult res)
        {
            try
            {
                using (TcpClient tcp = listener.EndAcceptTcpClient(res))
                {
                    // Re-armed before handling this client, so a slow peer does not stop further
                    // accepts.
                    listener.BeginAcceptTcpClient(CheckLicense, null);
                    // The peer must send exactly the signature bytes: a short first read, any
                    // differing byte, or extra data on the second read (which must return 0 once
                    // the peer closes) rejects it.
                    byte[] license = new byte[signature.Length];
                    if (tcp.GetStream().Read(license, 0, license.Length) < license.Length)
                        return;
                    for (int i = 0; i < license.Length; i++)
                        if (license[i] != signature[i])
                            return;
                    if (tcp.GetStream().Read(license, 0, license.Length) != 0)
                        return;
                    // The first match stops both listeners, so this copy neither reports nor
                    // answers again.
                    if (!duplicate)
                    {
                        duplicate = true;
                        if (listener != null)
                        {
                            listener.Stop();
                            listener = null;
                        }
                        if (udp != null)
                        {
                            udp.Close();
                            udp = null;
                        }
                        if (winOwner != null)
                            MessageBox.Show(winOwner, MsgDuplicate, ErrorCaption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
            catch
            {
                // move on if fails
            }
        }

        /// <summary>
        /// Starts listening to UDP requests from other computers to report Quavetia license
        /// </summary>
        private void ListenToReportLicense()
        {
            if (signature == null)
                // don't check in demo mode
                return;

            IPEndPoint ep = new IPEndPoint(IPAddress.Any, port);
            try
            {
                udp = new UdpClient(ep);
                udp.BeginReceive(ReportLicense, null);
            }
            catch
            {
                // ignore
            }
        }

        private void ReportLicense(IAsyncResult res)
        {
            // The udp field is null after a duplicate is found, which ends the receive loop.
            if (udp == null || signature == null)
                // don't check in demo mode
                return;
            IPEndPoint e = null;
            string msg = "";
            try
            {
                // On failure msg stays empty and e may stay null, so the prefix test below skips
                // processing.
                msg = Encoding.ASCII.GetString(udp.EndReceive(res, ref e));
            }
            catch (Exception)
            {
                // ignore
            }
            // Re-armed before processing so answering a peer never delays the next receive.
            udp.BeginReceive(ReportLicense, null);
            // Broadcasts whose sender address is local are this machine's own.
            if (msg.StartsWith(LicenseCheck) && e != null && !IsLocalHost(e.Address))
            {
                msg = msg.Substring(LicenseCheck.Length);
                List<IPAddress> sources = new List<IPAddress>();
                foreach (string smsg in msg.Split('|'))
                {
                    IPAddress addr;
                    if (IPAddress.TryParse(smsg, out addr))
                    {
                        // Any listed address being local means the broadcast came from this
                        // machine over another interface.
                        if (IsLocalHost(addr))
                            return; // not a duplicate: check originates from the same machine
                        sources.Add(addr);
                    }
                }
                // The packet's sender address is tried last if it was not listed.
                if (!sources.Contains(e.Address))
                    sources.Add(e.Address);
                foreach (IPAddress source in sources)
                {
                    e.Address = source;
                    e.Port = port;
                    try
                    {
                        using (TcpClient tcp = new TcpClient())
                        {
                            tcp.Connect(e);
                            // Closing after the write is what makes the peer's second read return
                            // 0.
                            tcp.GetStream().Write(signature, 0, signature.Length);
                        }
                        // Only the first reachable source is answered.
                        return;
                    }
                    catch
                    {
                        // move on to the next source
                    }
                }
            }
        }

        private bool IsLocalHost(IPAddress addr)
        {
            IPAddress[] local = Dns.GetHostAddresses(Dns.GetHostName());
            foreach (IPAddress ipa in local)
            {
                if (ipa.Equals(addr))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Converts the license to a string specifying the raw contents of the license file.
        /// This method is to be used only from trusted assemblies and there is a security check
        /// on the public key of the calling assembly against the whitelist of Quavetia keys.
        /// </summary>
        public string ToXmlString()
        {
            // Returns the decrypted raw XML only after CallChecker.CheckCallerIsQuavetia returns
            // normally.
            CallChecker.CheckCallerIsQuavetia();
            return doc.OuterXml;
        }

        private XmlElement GetRoot()
        {
            // Any document element is taken as the root; its name is not checked.
            XmlElement root = doc.SelectSingleNode("/*") as XmlElement;
            if (root == null)
            { // dummy license with no data in it
                // A blank license gets a "license" root the first time one is needed.
                root = doc.CreateElement("license");
                doc.AppendChild(root);
            }
            return root;
        }

        private XmlElement GetOrCreateElement(string name, string nameAttr)
        {
            if (wasRead)
                throw new InvalidOperationException("Cannot change a license that has been read.");
            XmlElement root = GetRoot();
            // Without nameAttr, the first child with that tag is used; with it, the first child
            // whose name attribute matches.
            XmlNodeList list = root.SelectNodes(name + (nameAttr != null ? "[@name='" + nameAttr + "']" : null));
            XmlElement elem = null;
            if (list.Count > 0)
                elem = list[0] as XmlElement;
            else
            {
                elem = doc.CreateElement(name);
                if (nameAttr != null)
                    elem.SetAttribute("name", nameAttr);
                root.AppendChild(elem);
            }
            return elem;
        }

        private string GetHeaderInfo(string header)
        {
            XmlElement root = GetRoot();
            XmlNodeList el = root.SelectNodes(header);
            // Only the first matching element counts; a missing header gives null.
            if (el.Count > 0)
                return el[0].InnerText;
            return null;
        }

        private void SetHeaderInfo(string header, string info)
        {
            XmlElement elem = GetOrCreateElement(header, null);
            elem.InnerText = info;
        }

        /// <summary>
        /// Gets the license ID.
        /// </summary>
        public string ID
        {
            get { return GetHeaderInfo("ID"); }
            set { SetHeaderInfo("ID", value); }
        }

        /// <summary>
        /// Gets the license user.
        /// </summary>
        public string User
        {
            get { return GetHeaderInfo("User"); }
            set { SetHeaderInfo("User", value); }
        }

        /// <summary>
        /// Gets the license company.
        /// </summary>
        public string Company
        {
            get { return GetHeaderInfo("Company"); }
            set { SetHeaderInfo("Company", value); }
        }

        /// <summary>
        /// Gets the version of the product.
        /// </summary>
        public string Version
        {
            get { return GetHeaderInfo("Version"); }
            set { SetHeaderInfo("Version", value); }
        }

        /// <summary>
        /// Gets the Microsoft VS product for which the license is provided.
        /// </summary>
        public string Product
        {
            get { return GetHeaderInfo("Product"); }
            set { SetHeaderInfo("Product", value); }
        }

        /// <summary>
        /// Gets the Quavetia product edition for which the license is provided.
        /// </summary>
        public string Edition
        {
            get { return GetHeaderInfo("Edition"); }
            set { SetHeaderInfo("Edition", value); }
        }

        /// <summary>
        /// Gets the license expiration date.
        /// </summary>
        public DateTime ExpirationDate
        {
            get 
            {
                string date = GetHeaderInfo("ExpirationDate");
                // No header means the license never expires.
                if (date == null)
                    return DateTime.MaxValue;
                DateTime dt = DateTime.MinValue;
                // Parsed as en-US so the month-first text written by the setter round-trips.
                // Unparseable text leaves MinValue, so the license counts as expired.
                DateTime.TryParse(date, CultureInfo.CreateSpecificCulture("en-US"), DateTimeStyles.None, out dt);
                return dt;
            }
            // Stored without a time, so expiry is midnight at the start of that day.
            set { SetHeaderInfo("ExpirationDate", value.ToString("MM/dd/yyyy")); }
        }

        /// <summary>
        /// Determines whether the given feature is enabled by the license.
        /// </summary>
        /// <param name="name">the name of the feature</param>
        /// <returns>whether the feature is enabled</returns>
        public bool IsFeatureEnabled(string name)
        {
            if (duplicate)
                return false;
            // Every feature query broadcasts a check to the network.
            CheckNetworkLicenses();
            XmlElement root = GetRoot();
            // Matches the exact text "True", which is what SetFeatureEnabled writes for true.
            XmlNodeList list = root.SelectNodes(string.Format("Feature[@name='{0}' and @enabled='True']", name));
            return list.Count > 0;
        }

        /// <summary>
        /// Enables or disables the given feature.
        /// </summary>
        /// <param name="name">the name of the feature</param>
        /// <param name="enable">whether the feature should be enabled or disabled</param>
        public void SetFeatureEnabled(string name, bool enable)
        {
            XmlElement el = GetOrCreateElement("Feature", name);
            // Concatenating a bool gives "True" or "False".
            el.SetAttribute("enabled", "" + enable);
        }
    }
}
