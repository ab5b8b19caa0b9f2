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
            string server = "rts" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Directory.CreateDirectory("/" + server + "/docs");
            try
            {
                Connection connection = new Connection();
                ErrorDetail error = new ErrorDetail();
                string host = "";
                int status = -1;

                Assert.True(connection.CheckOrCreateConnection("CORP", "svc", "pw", server, ref host, "docs", ref status, ref error));
                Assert.Equal(0, status);
                Assert.False(connection.CheckOrCreateConnection("CORP", "svc", "pw", server, ref host, "missing", ref status, ref error));
                Assert.Equal(67, status);
                connection.CloseConnection(server, @"\docs");

                Assert.True(connection.bIsIPAddress("127.0.0.1", ref error));
                Assert.False(connection.bIsIPAddress(server, ref error));
                Assert.Equal("127.0.0.1", connection.GetIPorHost("localhost", ref error));
                Assert.True(connection.CheckNetAvailability(@"\\localhost\docs", ref error));
            }
            finally
            {
                Directory.Delete("/" + server, true);
            }
        }

        [Fact]
        public void NetSharesOfAServerAreItsFolders()
        {
            string server = "rts" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Directory.CreateDirectory("/" + server + "/docs");
            Directory.CreateDirectory("/" + server + "/hr");
            File.WriteAllText("/" + server + "/note.txt", "not a share");
            try
            {
                var shares = GetNetShares.BuildNetShareEnumList(server).OrderBy(share => share.NetName).ToList();

                Assert.Equal(new[] { "docs", "hr" }, shares.Select(share => share.NetName));
                Assert.Equal("/" + server + "/hr", shares[1].Path);
                Assert.Empty(GetNetShares.BuildNetShareEnumList(server + "-none"));
                Assert.Empty(GetNetShares.BuildNetSessionEnumList(server));
                Assert.Empty(GetNetShares.BuildNetFileEnumList(server));
            }
            finally
            {
                Directory.Delete("/" + server, true);
            }
        }
    }
}
