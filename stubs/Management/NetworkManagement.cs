// Stand-in for ManagementTools.NetworkManagement, which lists the machines that run SQL Server; no
// registry serves it. It asks the SQL Server Browser (SSRP, UDP 1434) of each host in the setting
// SQL_BROWSER_HOSTS (comma separated), or by broadcast when that is unset, and reads replies for a second.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ManagementTools
{
    public class NetworkManagement
    {
        public enum ServerType
        {
            SQLServer
        }

        public class Servers : IEnumerable<string>
        {
            public Servers(ServerType serverType)
            {
            }

            public IEnumerator<string> GetEnumerator()
            {
                List<string> found = new List<string>();
                using (UdpClient browser = new UdpClient())
                {
                    string hosts = Environment.GetEnvironmentVariable("SQL_BROWSER_HOSTS");
                    browser.EnableBroadcast = hosts == null;
                    foreach (string host in (hosts ?? "255.255.255.255").Split(','))
                    {
                        browser.Send(new byte[] { 2 }, 1, host.Trim(), 1434);
                    }
                    DateTime end = DateTime.Now.AddSeconds(1);
                    while (browser.Client.Poll((int)Math.Max(0, (end - DateTime.Now).TotalMilliseconds) * 1000, SelectMode.SelectRead))
                    {
                        IPEndPoint from = null;
                        byte[] reply = browser.Receive(ref from);
                        string[] fields = Encoding.ASCII.GetString(reply, 3, reply.Length - 3).Split(';');
                        string name = "";
                        for (int i = 0; reply[0] == 5 && i + 1 < fields.Length; i++)
                        {
                            if (fields[i] == "ServerName")
                            {
                                name = fields[i + 1];
                            }
                            else if (fields[i] == "InstanceName")
                            {
                                string server = fields[i + 1] == "MSSQLSERVER" ? name : name + "\\" + fields[i + 1];
                                if (!found.Contains(server))
                                {
                                    found.Add(server);
                                }
                            }
                        }
                    }
                }
                return found.GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }
    }
}
