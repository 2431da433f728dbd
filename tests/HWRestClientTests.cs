/*
 * Tests the shared HWRestClient instance against two kinds of local endpoint: the VersionServer
 * started by VersionServerHost, and short-lived TestHttpServer instances. Each TestHttpServer
 * callback echoes what it received back as the JSON "str" field, so the assertions read through
 * Reply.str what the server saw. getInstance() is called in each test, and the cookie test shows
 * that cookies stored by one call are sent on later calls until the client clears them.
 */
using HWHTTPClient;
using HWHTTPClient.bean;
using RestSharp;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    public class HWRestClientTests
    {
        /// <summary>
        /// Target type for decoding. version and fileSize are filled by VersionServer's answer, and
        /// str is filled by the TestHttpServer echoes.
        /// </summary>
        public class Reply
        {
            public string version { get; set; }
            public long fileSize { get; set; }
            public string str { get; set; }
        }

        /// <summary>
        /// Builds the body by string concatenation with no escaping. That is why callers swap
        /// double quotes for single quotes first, so that {"str":"a"} becomes {'str':'a'} inside
        /// the value.
        /// </summary>
        private static byte[] Json(HttpListenerResponse response, string str)
        {
            response.ContentType = "application/json";
            return Encoding.UTF8.GetBytes("{\"str\":\"" + str + "\"}");
        }

        [Fact]
        public void GetFillsThePlaceholdersAndReadsTheJson()
        {
            // Each of the four Placeholder values fills the path slot with the same name. Product
            // 1 at 1.0.0 was seeded as 1000 random bytes, which explains the expected fileSize of
            // 1000.
            Reply reply = HWRestClient.getInstance().ExecuteGet4Json<Reply>(VersionServerHost.Server,
                "/common/softPublishVersion/{productId}/{version2Get}/{winPlatform2Get}/{userId}",
                new Placeholder { name = "productId", value = "1" },
                new Placeholder { name = "version2Get", value = "1.0.0" },
                new Placeholder { name = "winPlatform2Get", value = "64" },
                new Placeholder { name = "userId", value = "youke" });

            Assert.Equal("1.0.0", reply.version);
            Assert.Equal(1000, reply.fileSize);
        }

        [Fact]
        public async Task PostPutDeleteAndExecuteSendTheirMethodAndBody()
        {
            // The echo is the method, the path, and the body with double quotes replaced by single
            // quotes, joined by spaces.
            using (TestHttpServer server = new TestHttpServer((request, response) =>
                Json(response, request.HttpMethod + " " + request.Url.AbsolutePath + " " + new StreamReader(request.InputStream).ReadToEnd().Replace("\"", "'"))))
            {
                var client = HWRestClient.getInstance();
                Placeholder id = new Placeholder { name = "id", value = "7" };

                // The anonymous object is sent as {"str":"a"}, and the echo turns it into
                // {'str':'a'} after "POST /items/7".
                Assert.Equal("POST /items/7 {'str':'a'}", client.ExecutePost4Json<Reply>(server.Host, new { str = "a" }, "/items/{id}", id).str);
                Assert.Equal("PUT /items/7 {'str':'b'}", (await client.ExecutePut4JsonAsync<Reply>(server.Host, new { str = "b" }, "/items/{id}", id)).str);
                // DELETE sends no body, so the echo ends with the trailing space that came before
                // the empty body.
                Assert.Equal("DELETE /items/7 ", (await client.ExecuteDelete4JsonAsync<Reply>(server.Host, "/items/{id}", id)).str);
                // Execute takes a ready-made RestRequest, so no placeholders are substituted here.
                Assert.Equal("PATCH /raw ", client.Execute<Reply>(server.Host, new RestRequest("/raw", Method.PATCH)).str);
            }
        }

        [Fact]
        public void EveryTryFailingGivesDefaultAfterLinearBackOff()
        {
            // Port 0 lets the OS pick a free port. Each accepted connection is closed at once, so
            // every attempt fails without an HTTP reply.
            TcpListener closer = new TcpListener(IPAddress.Loopback, 0);
            closer.Start();
            int connections = 0;
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient accepted = closer.AcceptTcpClient();
                    Interlocked.Increment(ref connections);
                    accepted.Close();
                }
            }) { IsBackground = true }.Start();
            Stopwatch watch = Stopwatch.StartNew();

            // requestRetryTimes = 1 allows one retry after the first try, which gives the expected
            // 2 connections. The elapsed time of at least 1000 ms shows that the client waits
            // before retrying.
            Reply reply = HWRestClient.getInstance().ExecuteGet4Json<Reply>("127.0.0.1:" + ((IPEndPoint)closer.LocalEndpoint).Port, "/x",
                new NetParam { requestTimeout = 2000, responseTimeout = 2000, requestRetryTimes = 1 });

            Assert.Null(reply);
            Assert.Equal(2, connections);
            Assert.True(watch.ElapsedMilliseconds >= 1000);
        }

        [Fact]
        public void AnHttpsAddressIsNeverSentAsPlainHttp()
        {
            int calls = 0;
            using (TestHttpServer server = new TestHttpServer((request, response) => Json(response, "" + Interlocked.Increment(ref calls))))
            {
                // A TLS handshake against the plain HTTP listener cannot succeed, so the handler
                // never runs, calls stays 0 and the result is null.
                Assert.Null(HWRestClient.getInstance().ExecuteGet4Json<Reply>("https://" + server.Host, "/x", new NetParam { requestRetryTimes = 0 }));
                Assert.Equal(0, calls);
            }
        }

        [Fact]
        public void AMissingOrAnExtraPlaceholderThrows()
        {
            var client = HWRestClient.getInstance();
            Placeholder id = new Placeholder { name = "id", value = "7" };

            // An unfilled slot makes the client throw, and the message names that slot, here
            // {name}.
            Assert.Contains("{name}", Assert.Throws<Exception>(() => client.ExecuteGet4Json<Reply>(VersionServerHost.Server, "/items/{id}/{name}", id)).Message);
            // A placeholder that has no matching slot in the path also throws, and the message
            // names that placeholder.
            Assert.Contains("{id}", Assert.Throws<Exception>(() => client.ExecuteGet4Json<Reply>(VersionServerHost.Server, "/items", id)).Message);
            Assert.Throws<Exception>(() => client.ExecuteGet4Json<Reply>(VersionServerHost.Server, " "));
        }

        [Fact]
        public void CookiesAreKeptPerHostUntilCleared()
        {
            // Only /login sets the cookie. Every path echoes the request's Cookie header, or ""
            // when the header is absent.
            using (TestHttpServer server = new TestHttpServer((request, response) =>
            {
                if (request.Url.AbsolutePath == "/login")
                {
                    response.AddHeader("Set-Cookie", "sid=abc; Path=/");
                }
                return Json(response, request.Headers["Cookie"] ?? "");
            }))
            {
                var client = HWRestClient.getInstance();
                client.ExecuteGet4Json<Reply>(server.Host, "/login");
                Assert.Equal("sid=abc", client.ExecuteGet4Json<Reply>(server.Host, "/who").str);

                // Clearing is keyed by the host's root URL, after which /who arrives with no
                // Cookie header.
                client.ClearCookieContainer("http://" + server.Host + "/");

                Assert.Equal("", client.ExecuteGet4Json<Reply>(server.Host, "/who").str);
            }
        }
    }
}
