/*
 * Checks Connection and GetNetShares against folders at the filesystem root. A server is the
 * folder /name, and its subfolders are its shares. Files opened under /machine name/server show up
 * as this machine's open files and sessions. Each test makes a random server name, builds the
 * folders, and deletes them in finally, so a failed assert leaves nothing behind.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace RealTimeServer.Tests
{
    public class WindowsApiTests
    {
        [Fact]
        public void ConnectionReachesExistingSharesOnly()
        {
            // Eight hex characters of a new GUID keep the server name from clashing with other
            // runs or existing folders.
            string server = "rts" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Directory.CreateDirectory("/" + server + "/docs");
            try
            {
                Connection connection = new Connection();
                ErrorDetail error = new ErrorDetail();
                string host = "";
                int status = -1;

                // An existing share gives true and status 0, and a missing one gives false and
                // status 67; host is passed by ref for the call to fill.
                Assert.True(connection.CheckOrCreateConnection("CORP", "svc", "pw", server, ref host, "docs", ref status, ref error));
                Assert.Equal(0, status);
                Assert.False(connection.CheckOrCreateConnection("CORP", "svc", "pw", server, ref host, "missing", ref status, ref error));
                Assert.Equal(67, status);
                // Closes the share reached above, given with a leading backslash.
                connection.CloseConnection(server, @"\docs");

                Assert.True(connection.bIsIPAddress("127.0.0.1", ref error));
                Assert.False(connection.bIsIPAddress(server, ref error));
                // localhost is expected to resolve to the IPv4 loopback address.
                Assert.Equal("127.0.0.1", connection.GetIPorHost("localhost", ref error));
                Assert.True(connection.CheckNetAvailability(@"\\localhost\docs", ref error));
            }
            finally
            {
                // The recursive delete removes docs and everything else under the server folder.
                Directory.Delete("/" + server, true);
            }
        }

        [Fact]
        public void NetSharesOfAServerAreItsFolders()
        {
            string server = "rts" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Directory.CreateDirectory("/" + server + "/docs");
            Directory.CreateDirectory("/" + server + "/hr");
            // A plain file next to the folders, which must not be listed as a share.
            File.WriteAllText("/" + server + "/note.txt", "not a share");
            // The open files and sessions of this machine are those under the folder of its host name.
            string host = "/" + Environment.MachineName;
            // Records whether the host folder existed, so cleanup removes the whole folder only
            // when this test made it and otherwise just the server folder inside it.
            bool bNewHost = !Directory.Exists(host);
            string held = host + "/" + server + "/held.txt";
            Directory.CreateDirectory(Path.GetDirectoryName(held));
            try
            {
                // Sorted by name so the asserts do not depend on enumeration order.
                var shares = GetNetShares.BuildNetShareEnumList(server).OrderBy(share => share.NetName).ToList();

                Assert.Equal(new[] { "docs", "hr" }, shares.Select(share => share.NetName));
                Assert.Equal("/" + server + "/hr", shares[1].Path);
                // A server with no folder yields an empty list rather than an exception.
                Assert.Empty(GetNetShares.BuildNetShareEnumList(server + "-none"));
                // The file stays open in read-write mode for every assert inside; the expected
                // permission 3 and the single open in the session rely on it.
                using (new FileStream(held, FileMode.Create, FileAccess.ReadWrite))
                {
                    GetNetShares.FILE_INFO_3 file = GetNetShares.BuildNetFileEnumList(Environment.MachineName).Single(open => open.fi3_pathname == held);
                    Assert.Equal(Environment.UserName, file.fi3_username);
                    Assert.Equal(3, file.fi3_permission);
                    // Open files and sessions are listed only under the machine's own name, so the
                    // test server has none.
                    Assert.Empty(GetNetShares.BuildNetFileEnumList(server));
                    Assert.Empty(GetNetShares.BuildNetSessionEnumList(server));
                    GetNetShares.SESSION_INFO_502 session = GetNetShares.BuildNetSessionEnumList(Environment.MachineName).Single(user => user.si502_username == Environment.UserName);
                    // The session's client name is the loopback address with a leading double
                    // backslash.
                    Assert.Equal(@"\\127.0.0.1", session.si502_cname);
                    Assert.Equal(1u, session.si502_num_opens);
                }
            }
            finally
            {
                Directory.Delete("/" + server, true);
                Directory.Delete(bNewHost ? host : Path.GetDirectoryName(held), true);
            }
        }
    }
}
