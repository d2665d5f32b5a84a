/*
 * Keeps an offline copy of order records in a local SQLite table and answers JSON requests that
 * arrive as strings. Handle parses and checks a request, opens a new OrderSqlite connection for
 * that one message, dispatches on the operation name in Run, and serializes a reply with the
 * request id, an ok flag and any result. OrderSqlite wraps the winsqlite3 C functions, and each
 * statement is prepared, bound, stepped to completion and finalized within one call. Every query
 * the bridge issues binds the validated scope string, and put writes only when a marker row
 * created by activate exists for that scope.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace FlowlineDesktop
{
    /// <summary>
    /// Persists the order-page offline snapshot in a SQLite database and serves it over a
    /// narrow WebView message channel. Mutations always resolve to the active scope, which is
    /// seeded inside the same transaction, so another user's rows can never be written or read
    /// across an authentication boundary.
    /// </summary>
    internal sealed class OfflineOrderBridge
    {
        /// <summary>
        /// The request's type must equal this tag, and the response carries it back as its type; a
        /// message with any other type gets no reply.
        /// </summary>
        public const string Channel = "flowline-offline-orders";
        /// <summary>
        /// Serves as two limits: messages longer than this many characters are dropped before
        /// parsing, and the serializer's MaxJsonLength is set to the same value.
        /// </summary>
        private const int JsonLimit = 33554432;
        /// <summary>
        /// The pattern must match the whole string: digits, one of five role words, two true/false
        /// words, then optional digits, all colon separated; "12:admin:true:false:" passes because
        /// the last field may be empty.
        /// </summary>
        private static readonly Regex Scope = new Regex(@"\A[0-9]+:(admin|frontdesk|customer|production|warehouse):(true|false):(true|false):[0-9]*\z");
        /// <summary>
        /// Ids are lowercase letters or digits, a hyphen, then digits, such as "req-7"; any other
        /// id is never answered.
        /// </summary>
        private static readonly Regex MessageId = new Regex(@"\A[a-z0-9]+-[0-9]+\z");
        private readonly string databasePath;

        public OfflineOrderBridge(string databasePath)
        {
            this.databasePath = databasePath;
        }

        /// <summary>
        /// Only an absolute https URL on this host, on port 443, with path "/" passes; http or
        /// "/orders" fails, and since only AbsolutePath is compared, a query string or fragment
        /// does not affect the result.
        /// </summary>
        public static bool IsAllowedPage(string source)
        {
            Uri uri;
            return Uri.TryCreate(source, UriKind.Absolute, out uri) && uri.Scheme == Uri.UriSchemeHttps && uri.Host == "production.example" && uri.Port == 443 && uri.AbsolutePath == "/";
        }

        public string Handle(string message)
        {
            // The length is checked before parsing, so oversized input is never deserialized and
            // gets no reply.
            if (message.Length > JsonLimit)
            {
                return null;
            }
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = JsonLimit;
            Dictionary<string, object> request;
            string requestId;
            // The reply starts as a failure, and ok becomes true only after Run returns without
            // throwing.
            Dictionary<string, object> response = new Dictionary<string, object> { { "type", Channel }, { "ok", false } };
            try
            {
                request = serializer.Deserialize<Dictionary<string, object>>(message);
                requestId = request["id"] as string;
                // Without a well-formed id and the right type a reply cannot be addressed, so null
                // means nothing is sent; a missing key throws here and also ends in null, because
                // no id has been stored yet.
                if (requestId == null || !MessageId.IsMatch(requestId) || !Channel.Equals(request["type"]))
                {
                    return null;
                }
                // Once the id is stored, any later failure produces an ok:false reply instead of
                // silence.
                response["id"] = requestId;
                string scope = request["scope"] as string;
                if (scope == null || !Scope.IsMatch(scope))
                {
                    // A non-string or malformed scope is answered with ok:false and no result, and
                    // the database is never opened.
                    return serializer.Serialize(response);
                }
                // No SQLite handle survives between messages, and opening the connection also
                // creates the table if it is absent.
                using (OrderSqlite database = new OrderSqlite(databasePath))
                {
                    response["result"] = Run(database, scope, request);
                    response["ok"] = true;
                }
            }
            catch (Exception)
            {
                // Exceptions thrown before the id is stored give no reply; after that, execution
                // falls through and the response goes out with ok still false and no result.
                if (!response.ContainsKey("id"))
                {
                    return null;
                }
            }
            return serializer.Serialize(response);
        }

        /// <summary>
        /// An unknown operation name, or a missing or non-string one, throws, and Handle reports
        /// ok:false.
        /// </summary>
        private static object Run(OrderSqlite database, string scope, Dictionary<string, object> input)
        {
            switch ((string)input["operation"])
            {
                case "activate":
                    // One immediate transaction deletes the rows of every other scope and adds a
                    // 'scope' marker row with order id 0; INSERT OR IGNORE leaves an existing
                    // marker in place, so activate can be repeated.
                    database.Transaction(() =>
                    {
                        database.Execute("DELETE FROM offline_orders WHERE scope <> ?", scope);
                        database.Execute("INSERT OR IGNORE INTO offline_orders VALUES (?, 'scope', 0, 0, '', '')", scope);
                    });
                    return null;
                case "clear":
                    // This deletes the scope's marker row as well, so later puts write nothing
                    // until activate runs again.
                    database.Execute("DELETE FROM offline_orders WHERE scope = ?", scope);
                    return null;
                case "put":
                    IList rows = (IList)input["rows"];
                    // A batch of more than 100 rows is rejected whole before anything is written.
                    if (rows.Count > 100)
                    {
                        throw new ArgumentException();
                    }
                    // All rows share one transaction, so a bad row throws and the rollback removes
                    // the rows written earlier in the batch.
                    database.Transaction(() =>
                    {
                        foreach (object item in rows)
                        {
                            Dictionary<string, object> row = (Dictionary<string, object>)item;
                            string kind = Kind(row);
                            long orderId = Number(row, "orderId", 1);
                            long savedAt = Number(row, "savedAt", 1);
                            // A row is written only if this scope's marker exists and no stored
                            // row with the same key is newer, or equally new with an empty
                            // payload. With stored savedAt 5: incoming 4 is skipped, incoming 5
                            // replaces unless the stored payload is empty, and incoming 6
                            // replaces. A skipped row is not an error.
                            database.Execute("INSERT OR REPLACE INTO offline_orders (scope, kind, orderId, savedAt, searchText, payload) SELECT ?, ?, ?, ?, ?, ? WHERE EXISTS (SELECT 1 FROM offline_orders WHERE scope = ? AND kind = 'scope') AND NOT EXISTS (SELECT 1 FROM offline_orders WHERE scope = ? AND kind = ? AND orderId = ? AND (savedAt > ? OR (savedAt = ? AND payload = '')))",
                                scope, kind, orderId, savedAt, (string)row["searchText"], (string)row["payload"],
                                scope, scope, kind, orderId, savedAt, savedAt);
                        }
                    });
                    return null;
                case "get":
                    // The primary key allows at most one match, which is returned as a dictionary;
                    // if there is none, the result is null. Rows with an empty payload are
                    // returned here too.
                    List<Dictionary<string, object>> items = database.Read("SELECT kind, orderId, savedAt, searchText, payload FROM offline_orders WHERE scope = ? AND kind = ? AND orderId = ?", scope, Kind(input), Number(input, "orderId", 1));
                    return items.Count == 0 ? null : items[0];
                case "list":
                    object queryValue;
                    // A missing query becomes the empty string, which turns off filtering in the
                    // statement below.
                    string query = input.TryGetValue("query", out queryValue) ? (string)queryValue : "";
                    // Paging is by key: orders after the 'after' id (0 starts at the beginning),
                    // in id order, with the limit capped at 100. Rows with an empty payload are
                    // left out. A non-empty query matches, by case-sensitive instr, either the
                    // row's own searchText or that of the same order's detail row in this scope.
                    // Detail payloads are blanked, so the full detail comes from get.
                    return database.Read("SELECT kind, orderId, savedAt, searchText, CASE WHEN kind = 'detail' THEN '' ELSE payload END FROM offline_orders WHERE scope = ? AND kind = ? AND orderId > ? AND payload <> '' AND (? = '' OR instr(searchText, ?) > 0 OR EXISTS (SELECT 1 FROM offline_orders detail WHERE detail.scope = ? AND detail.kind = 'detail' AND detail.orderId = offline_orders.orderId AND instr(detail.searchText, ?) > 0)) ORDER BY orderId LIMIT ?",
                        scope, Kind(input), Number(input, "after", 0), query, query, scope, query, Math.Min(100, Number(input, "limit", 1)));
            }
            throw new ArgumentException();
        }

        /// <summary>
        /// Only 'summary' and 'detail' pass; a missing key, a non-string value or any other text
        /// throws.
        /// </summary>
        private static string Kind(Dictionary<string, object> input)
        {
            string value = input["kind"] as string;
            if (value != "summary" && value != "detail")
            {
                throw new ArgumentException();
            }
            return value;
        }

        /// <summary>
        /// Only values the serializer produced as int or long are accepted, and anything else, such
        /// as a string or null, throws. The range runs from minimum to 2^53-1, the largest integer
        /// a JavaScript number holds exactly: an orderId of 0 fails against minimum 1, while an
        /// 'after' of 0 passes against minimum 0.
        /// </summary>
        private static long Number(Dictionary<string, object> row, string key, long minimum)
        {
            object value = row[key];
            if (!(value is int) && !(value is long))
            {
                throw new ArgumentException();
            }
            long number = Convert.ToInt64(value);
            if (number < minimum || number > 9007199254740991L)
            {
                throw new ArgumentException();
            }
            return number;
        }
    }

    /// <summary>
    /// The small SQLite C interface exported by winsqlite3. Rows are buffered by
    /// callbacks during the current step call, so cursors do not escape the wrapper.
    /// </summary>
    internal sealed class OrderSqlite : IDisposable
    {
        private const string Library = "winsqlite3.dll";
        /// <summary>
        /// These are the sqlite3_step results meaning a row is ready (100) and the statement has
        /// finished (101).
        /// </summary>
        private const int Row = 100;
        private const int Done = 101;
        /// <summary>
        /// Zero means the connection is closed or was never opened, which Dispose checks.
        /// </summary>
        private nint database;

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_open_v2(byte[] path, out nint database, int flags, nint vfs);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_close(nint database);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_busy_timeout(nint database, int milliseconds);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_prepare_v2(nint database, byte[] sql, int length, out nint statement, nint tail);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_bind_text(nint statement, int index, byte[] value, int length, nint destructor);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_bind_int64(nint statement, int index, long value);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_step(nint statement);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern nint sqlite3_column_text(nint statement, int column);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_column_bytes(nint statement, int column);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern long sqlite3_column_int64(nint statement, int column);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_finalize(nint statement);

        internal OrderSqlite(string path)
        {
            try
            {
                // Flags 6 combine read-write and create, so a missing database file is created. A
                // nonzero result becomes an IOException.
                Check(sqlite3_open_v2(Utf8(path), out database, 6, IntPtr.Zero));
                // A call waits up to 3000 ms on a locked database before it fails as busy.
                Check(sqlite3_busy_timeout(database, 3000));
                // The composite key (scope, kind, orderId) is what lets INSERT OR REPLACE in put
                // overwrite a row and lets get return at most one.
                Execute("CREATE TABLE IF NOT EXISTS offline_orders (scope TEXT NOT NULL, kind TEXT NOT NULL, orderId INTEGER NOT NULL, savedAt INTEGER NOT NULL, searchText TEXT NOT NULL, payload TEXT NOT NULL, PRIMARY KEY (scope, kind, orderId))");
            }
            catch
            {
                // The handle is closed here because the caller's using block never receives this
                // object when the constructor throws.
                Dispose();
                throw;
            }
        }

        internal void Transaction(Action change)
        {
            // BEGIN IMMEDIATE takes the write lock at the start, so no other writer can come
            // between the statements inside.
            Execute("BEGIN IMMEDIATE");
            try
            {
                change();
                Execute("COMMIT");
            }
            catch
            {
                // The rollback undoes every statement that change ran, and the exception is then
                // rethrown to the caller.
                Execute("ROLLBACK");
                throw;
            }
        }

        internal void Execute(string sql, params object[] arguments)
        {
            // Passing no reader means the statement must return no rows; Run throws if it yields
            // one.
            Run(sql, null, arguments);
        }

        internal List<Dictionary<string, object>> Read(string sql, params object[] arguments)
        {
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            // Columns are read by position, so every SELECT given here must list kind, orderId,
            // savedAt, searchText and payload in that order; the CASE column in list ends up under
            // payload.
            Run(sql, statement => rows.Add(new Dictionary<string, object>
            {
                { "kind", Text(statement, 0) },
                { "orderId", sqlite3_column_int64(statement, 1) },
                { "savedAt", sqlite3_column_int64(statement, 2) },
                { "searchText", Text(statement, 3) },
                { "payload", Text(statement, 4) }
            }), arguments);
            return rows;
        }

        private void Run(string sql, Action<nint> read, object[] arguments)
        {
            nint statement;
            Check(sqlite3_prepare_v2(database, Utf8(sql), -1, out statement, IntPtr.Zero));
            try
            {
                // Strings bind as text and any other argument is converted to a 64-bit integer;
                // SQLite numbers parameters from 1.
                for (int index = 0; index < arguments.Length; index++)
                {
                    string text = arguments[index] as string;
                    if (text == null)
                    {
                        Check(sqlite3_bind_int64(statement, index + 1, Convert.ToInt64(arguments[index])));
                    }
                    else
                    {
                        byte[] value = Utf8(text);
                        // Length excludes the terminator; SQLITE_TRANSIENT copies the value.
                        Check(sqlite3_bind_text(statement, index + 1, value, value.Length - 1, new IntPtr(-1)));
                    }
                }
                int result = sqlite3_step(statement);
                // With no reader, the loop stops at the first row, and the check below throws
                // because that result is not Done.
                while (result == Row && read != null)
                {
                    read(statement);
                    result = sqlite3_step(statement);
                }
                if (result != Done)
                {
                    throw new IOException("SQLite operation failed (" + result + ").");
                }
            }
            finally
            {
                // Finalize runs on every path, including bind and step failures, so no statement
                // outlives the call.
                sqlite3_finalize(statement);
            }
        }

        private static byte[] Utf8(string text)
        {
            // The trailing NUL lets SQLite read up to a terminator, as prepare does when given
            // length -1; the bind_text call subtracts it again.
            return Encoding.UTF8.GetBytes(text + "\u0000");
        }

        private static string Text(nint statement, int column)
        {
            nint value = sqlite3_column_text(statement, column);
            // column_bytes is called after column_text, so it gives the UTF-8 byte count; NULL and
            // empty text both give 0 and come back as "".
            byte[] bytes = new byte[sqlite3_column_bytes(statement, column)];
            if (bytes.Length == 0)
            {
                return "";
            }
            Marshal.Copy(value, bytes, 0, bytes.Length);
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Any result other than 0 (success) becomes an IOException that carries the numeric code.
        /// </summary>
        private static void Check(int result)
        {
            if (result != 0)
            {
                throw new IOException("SQLite operation failed (" + result + ").");
            }
        }

        public void Dispose()
        {
            // Zeroing the handle afterwards makes a second Dispose do nothing.
            if (database != IntPtr.Zero)
            {
                sqlite3_close(database);
            }
            database = IntPtr.Zero;
        }
    }
}
