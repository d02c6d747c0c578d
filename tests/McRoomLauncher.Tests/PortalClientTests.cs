/*
 * Tests PortalClient against a LocalHttp server, covering a successful call and how errors, rate
 * limits, bodies without ok, non-JSON errors and an unreachable base turn into PortalReply fields.
 * PortalClient.Base is static, and each test points it at its own server.
 */
using System.Net;
using McRoomLauncher;
using Xunit;

namespace McRoomLauncher.Tests
{
    public class PortalClientTests
    {
        [Fact]
        public void OkReplyCarriesTheBodyAndSendsJsonAndTheToken()
        {
            string seen = "";
            using (LocalHttp http = new LocalHttp(delegate(HttpListenerContext ctx)
            {
                HttpListenerRequest q = ctx.Request;
                // Records method, path, content type, Authorization header and body in one string,
                // so a single assertion checks the whole request.
                seen = q.HttpMethod + " " + q.Url.PathAndQuery + " " + q.ContentType + " " + q.Headers["Authorization"] + " " + LocalHttp.BodyOf(q);
                LocalHttp.Reply(ctx, 200, "{\"ok\":true,\"changed\":true}");
            }))
            {
                PortalClient.Base = http.Base;
                PortalReply r = PortalClient.RoomsClose("ABCD-123456", "tk1");
                Assert.True(r.Ok);
                Assert.Equal("", r.Error);
                Assert.True(MiniJson.Bool(r.Body, "changed"));
                // RoomsClose posts the room code as JSON, with the token as a Bearer header.
                Assert.Equal("POST /api/rooms/close application/json; charset=utf-8 Bearer tk1 {\"code\":\"ABCD-123456\"}", seen);
            }
        }

        [Fact]
        public void ErrorRepliesGiveTextCodeAndWait()
        {
            using (LocalHttp http = new LocalHttp(delegate(HttpListenerContext ctx)
            {
                string p = ctx.Request.Url.AbsolutePath;
                if (p == "/api/auth/code") LocalHttp.Reply(ctx, 429, "{\"ok\":false,\"error\":\"太频繁\",\"code\":\"RATE\",\"retryAfterSec\":42}");
                else if (p == "/api/auth/me") LocalHttp.Reply(ctx, 200, "{\"user\":{\"qq\":\"1\"}}");
                else if (p == "/dl/latest.json") LocalHttp.Reply(ctx, 200, "{\"version\":\"9.9.9\"}");
                else LocalHttp.Reply(ctx, 500, "oops");
            }))
            {
                PortalClient.Base = http.Base;
                // A 429 sets Is429, and the error text, code and retryAfterSec come from the body.
                PortalReply r = PortalClient.AuthCode("12345");
                Assert.True(r.Is429);
                Assert.False(r.Ok);
                Assert.Equal("太频繁", r.Error);
                Assert.Equal("RATE", r.Code);
                Assert.Equal(42, r.RetryAfterSec);

                // 2xx without "ok": true still gets an error text.
                r = PortalClient.AuthMe("t");
                // Ok stays true for the 2xx reply, but Error still gets the fixed message for a
                // body it cannot read.
                Assert.True(r.Ok);
                Assert.Equal("门户返回了看不懂的内容", r.Error);
                // The update manifest has no "ok" and needs none.
                r = PortalClient.GetUpdateManifest();
                Assert.True(r.Ok);
                Assert.Equal("", r.Error);

                // An error body that isn't JSON falls back to the status.
                r = PortalClient.RoomsMine("t");
                Assert.Equal(500, r.Status);
                // The error text then names the status, 500.
                Assert.Equal("门户返回 HTTP 500", r.Error);

                // An empty base leaves no reachable server, so the reply is flagged NetworkFail.
                PortalClient.Base = "";
                r = PortalClient.RoomsMine("t");
                Assert.True(r.NetworkFail);
            }
        }
    }
}
