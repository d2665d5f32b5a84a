/*
 * Calls OfflineOrderBridge.Handle directly with JSON built by Message and Row, the same two
 * builders MainFormTests uses. Each reply is parsed with JavaScriptSerializer, and its id is
 * checked against the one sent. Every test gets a new database file in its own temporary folder,
 * removed by Dispose. The assembly attribute turns off parallel runs for the whole test assembly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using FlowlineDesktop;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FlowlineTests
{
    public sealed class OfflineOrderBridgeTests : IDisposable
    {
        private const string Scope = "7:production:true:false:3";
        private readonly string folder = Path.Combine(Path.GetTempPath(), "flowline-bridge-" + Guid.NewGuid().ToString("N"));
        private readonly OfflineOrderBridge bridge;
        /// <summary>
        /// Send increments this before use, so the ids are t-1, t-2 and so on within a test.
        /// </summary>
        private int next;

        public OfflineOrderBridgeTests()
        {
            Directory.CreateDirectory(folder);
            bridge = new OfflineOrderBridge(Path.Combine(folder, "offline-orders.db"));
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        internal static string Row(string kind, int orderId, int savedAt, string searchText, string payload)
        {
            // The arguments are pasted in as they are, so they must not contain quotes or
            // backslashes. Row("summary", 5, 1, "box", "p5") gives
            // {"kind":"summary","orderId":5,"savedAt":1,"searchText":"box","payload":"p5"}.
            return "{\"kind\":\"" + kind + "\",\"orderId\":" + orderId + ",\"savedAt\":" + savedAt + ",\"searchText\":\"" + searchText + "\",\"payload\":\"" + payload + "\"}";
        }

        internal static string Message(string id, string scope, string operation, string fields = "")
        {
            return "{\"type\":\"flowline-offline-orders\",\"id\":\"" + id + "\",\"scope\":\"" + scope + "\",\"operation\":\"" + operation + "\"" + fields + "}";
        }

        private Dictionary<string, object> Send(string operation, string fields = "", string scope = Scope)
        {
            // Any null reply from Handle reaches Deserialize, so Send suits only requests that are
            // answered. Unanswered ones are checked by calling Handle directly.
            string reply = bridge.Handle(Message("t-" + (++next), scope, operation, fields));
            var response = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reply);
            Assert.Equal("t-" + next, response["id"]);
            return response;
        }

        private string[] List(string kind = "summary", string fields = ",\"after\":0,\"limit\":100")
        {
            var rows = (IEnumerable)Send("list", ",\"kind\":\"" + kind + "\"" + fields)["result"];
            // Turns each listed row into "orderId:payload", for example "2:s2", or "2:" when the
            // payload is empty.
            return rows.Cast<Dictionary<string, object>>().Select(row => row["orderId"] + ":" + row["payload"]).ToArray();
        }

        private string Get(string kind, int orderId)
        {
            var row = (Dictionary<string, object>)Send("get", ",\"kind\":\"" + kind + "\",\"orderId\":" + orderId)["result"];
            // A missing row comes back as a null result, and this returns null for it.
            return row == null ? null : (string)row["payload"];
        }

        private void Put(params string[] rows)
        {
            Assert.True((bool)Send("put", ",\"rows\":[" + string.Join(",", rows) + "]")["ok"]);
        }

        [Fact]
        public void PutListGetClearRoundTripWithPagingAndBlankedDetailInList()
        {
            Assert.True((bool)Send("activate")["ok"]);
            Put(Row("summary", 1, 10, "alpha", "s1"), Row("summary", 2, 10, "beta", "s2"), Row("summary", 3, 10, "gamma", "s3"),
                Row("detail", 2, 10, "needle", "d2"));

            Assert.Equal(new[] { "1:s1", "2:s2", "3:s3" }, List());
            // The value after excludes itself and limit caps the count. Orders 1, 2 and 3 with
            // after 1 and limit 1 give only order 2.
            Assert.Equal(new[] { "2:s2" }, List(fields: ",\"after\":1,\"limit\":1"));
            // Only the detail row of order 2 has "needle" in its search text. The summary of order
            // 2 is still listed, so a query matches across kinds by order.
            Assert.Equal(new[] { "2:s2" }, List(fields: ",\"after\":0,\"limit\":100,\"query\":\"needle\""));
            // Listing blanks the detail payload, while Get below returns it in full.
            Assert.Equal(new[] { "2:" }, List("detail"));
            Assert.Equal("d2", Get("detail", 2));

            Assert.True((bool)Send("clear")["ok"]);
            Assert.Empty(List());
            Assert.Null(Get("summary", 1));
        }

        [Fact]
        public void WritesNeedTheActiveScopeAndNeverGoBackInTime()
        {
            const string other = "8:admin:false:false:";
            // Put asserts ok, so a write with no active scope still answers ok. Get then shows it
            // stored nothing.
            Put(Row("summary", 1, 10, "", "before activate"));
            Send("activate");
            Assert.Null(Get("summary", 1));

            Put(Row("summary", 1, 20, "", "new"));
            // savedAt 10 is older than the stored 20, so this write is dropped.
            Put(Row("summary", 1, 10, "", "older"));
            Assert.Equal("new", Get("summary", 1));

            Send("activate", scope: other);
            Assert.Null(Get("summary", 1));
            Send("activate");

            Send("clear");
            Put(Row("summary", 1, 30, "", "after clear"));
            // Put still answers ok after clear, yet Get finds nothing.
            Assert.Null(Get("summary", 1));
        }

        [Fact]
        public void BadRequestsAreRefusedOrLeftUnanswered()
        {
            Send("activate");
            var rows = Enumerable.Range(1, 101).Select(orderId => Row("summary", orderId, 1, "", "p")).ToArray();
            // 101 rows in one put are refused as a whole, and List shows none of them were stored.
            Assert.False((bool)Send("put", ",\"rows\":[" + string.Join(",", rows) + "]")["ok"]);
            Assert.Empty(List());

            var badScope = Send("activate", scope: "7:root:true:false:");
            Assert.False((bool)badScope["ok"]);
            Assert.False(badScope.ContainsKey("result"));

            // An id like "Bad Id" and a message with no id both get no reply at all, unlike the
            // refusals above.
            Assert.Null(bridge.Handle(Message("Bad Id", Scope, "activate")));
            Assert.Null(bridge.Handle("{\"type\":\"flowline-offline-orders\",\"scope\":\"" + Scope + "\",\"operation\":\"activate\"}"));
        }
    }
}
