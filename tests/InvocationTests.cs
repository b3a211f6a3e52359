/*
 * Covers the Invocation API against the Dapis of connector.cfg. The areas are parameter
 * definitions, typed scalar inputs and outputs, tables sent as inputset or rowset and returned as
 * DataTable, and the routing of tables under unknown names. It also covers refused columns and
 * types, null handling, raw XML requests, message properties, backend errors and warnings,
 * timeouts, and receiving or browsing replies later. xUnit makes one class instance per test, so
 * each test gets a fresh factory and client through the constructor and Dispose. The helpers build
 * small tables and flatten them to rows for comparison.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Xml;
using RALRETRA.Connector.Net;
using RALRETRA.Connector.Net3;
using Xunit;

namespace RALRETRA.Connector.Tests
{
    public class InvocationTests : IDisposable
    {
        private readonly InvocationClientFactory factory = new InvocationClientFactory();
        private readonly InvocationClient client;

        public InvocationTests()
        {
            client = factory.NewInvocationClient(Config.Path("connector.cfg"));
        }

        /// <summary>
        /// The client goes first, while its factory is still open.
        /// </summary>
        public void Dispose()
        {
            client.Dispose();
            factory.Dispose();
        }

        // A table from "name:Type ..." columns (System types) and its rows.
        private static DataTable Table(string name, string columns, params object[][] rows)
        {
            DataTable table = new DataTable(name);

            // Each space-separated spec is split at its colon and the type name gets a System
            // prefix, so qty:Int64 becomes a long column named qty; a spec with no colon makes the
            // [1] index throw.
            foreach (string column in columns.Split(' '))
                table.Columns.Add(column.Split(':')[0], Type.GetType("System." + column.Split(':')[1]));
            // Each row's values are given in column order, and DBNull.Value marks an empty cell.
            foreach (object[] row in rows)
                table.Rows.Add(row);
            return table;
        }

        private static DataTable Customers()
        {
            // The second customer has no name, so null cells are covered in both the inputset and
            // the resultset.
            return Table("customers", "cid:Int64 cname:String", new object[] { 1L, "Ann" }, new object[] { 2L, DBNull.Value });
        }

        private static DataTable Orders()
        {
            // The ink row has no quantity, which covers a DBNull long cell in a rowset.
            return Table("orders", "item:String qty:Int64 price:Double",
                new object[] { "pen", 3L, 1.5 }, new object[] { "ink", DBNull.Value, 0.25 });
        }

        private static object[][] Rows(DataTable table)
        {
            // ItemArray gives each row's values in column order, so whole tables compare as
            // arrays.
            return table.Rows.Cast<DataRow>().Select(r => r.ItemArray).ToArray();
        }

        [Fact]
        public void InvocationShowsTheDefinitionsOfItsDapiAndAnUndefinedDapiFails()
        {
            using (Invocation invocation = client.NewInvocation("CRM", "GetCustomer", "1"))
            {
                // The expected names are in declaration order, not sorted.
                Assert.Equal(new[] { "flag", "id", "score", "name", "photo", "born", "at", "seen", "stamp", "orders", "secret" },
                    invocation.InParamDefs.Select(d => d.Key));
                Assert.Equal(DapiCParamType.TIMESTAMP, invocation.InParamDefs["stamp"].Type);
                Assert.True(invocation.InParamDefs["secret"].Encrypted);
                Assert.False(invocation.InParamDefs["name"].Encrypted);
                // Extra info lists each path with its own encryption flag; a parameter with none
                // gets an empty collection, not null.
                Assert.Equal(new[] { "/customer/secret:True", "/customer/note:False" },
                    invocation.InParamDefs["secret"].ExtraInfo.Select(e => e.Path + ":" + e.Encrypted));
                Assert.Empty(invocation.InParamDefs["id"].ExtraInfo);
                Assert.Equal(DapiCParamType.STRING, invocation.OutParamDefs["nickname"].Type);
                Assert.Equal(11, invocation.OutParamDefs.Count);

                // Table-shaped parameters are described apart from scalars: one named inputset and
                // one resultset, plus rowset columns keyed by the rowset's name.
                Assert.Equal("customers", invocation.InputsetName);
                Assert.Equal(new[] { "cid", "cname" }, invocation.InputsetParamDefs.Keys);
                Assert.Equal("found", invocation.ResultsetName);
                Assert.Equal(DapiCParamType.STRING, invocation.ResultsetParamDefs["cname"].Type);
                Assert.Equal(new[] { "item", "qty", "price" }, invocation.InRowsetParamDefs["orders"].Keys);
                Assert.Equal(DapiCParamType.DOUBLE, invocation.OutRowsetParamDefs["orders"]["price"].Type);
            }

            // An undefined Dapi fails when the invocation is created, and the exception keeps the
            // native message text.
            InvocationException e = Assert.Throws<InvocationException>(() => client.NewInvocation("CRM", "Nope", "1"));
            Assert.Contains("The Dapi CRM Nope 1 is not defined", e.Message);
        }

        [Fact]
        public void InvokeSendsInputsOfEveryTypeAndReadsTheTypedOutputs()
        {
            using (Invocation invocation = client.NewInvocation("CRM", "GetCustomer", "1"))
            {
                // id is an int here yet comes back as the long 42L. name's ë round-trips under the
                // client's iso-8859-1 encoding. at is a time-only value carried on the earliest
                // DateTime date, and stamp keeps its 123 milliseconds.
                Dictionary<string, object> inputs = new Dictionary<string, object>
                {
                    { "flag", true }, { "id", 42 }, { "score", 2.5 }, { "name", "Zoë" }, { "photo", new byte[] { 0, 1, 255 } },
                    { "born", new DateTime(1990, 5, 17) }, { "at", new DateTime(1, 1, 1, 13, 45, 30) },
                    { "seen", new DateTime(2024, 2, 29, 8, 15, 59) }, { "stamp", new DateTime(2024, 2, 29, 8, 15, 59, 123) },
                    { "secret", "s3cret" }
                };
                foreach (KeyValuePair<string, object> input in inputs)
                    invocation.InParams[input.Key] = input.Value;
                invocation.Invoke();

                Dictionary<string, object> outputs = invocation.OutParams;
                Assert.Equal(true, outputs["flag"]);
                Assert.Equal(42L, outputs["id"]);
                Assert.Equal(2.5, outputs["score"]);
                Assert.Equal("Zoë", outputs["name"]);
                Assert.Equal(new byte[] { 0, 1, 255 }, outputs["photo"]);
                Assert.Equal(new DateTime(1990, 5, 17), outputs["born"]);
                Assert.Equal(new DateTime(1, 1, 1, 13, 45, 30), outputs["at"]);
                Assert.Equal(new DateTime(2024, 2, 29, 8, 15, 59), outputs["seen"]);
                Assert.Equal(new DateTime(2024, 2, 29, 8, 15, 59, 123), outputs["stamp"]);
                // GetResponseParams hands back the same dictionary instance as OutParams.
                Assert.Same(outputs, invocation.GetResponseParams());

                // A string or an unsigned long given for a LONG parameter is refused as a request
                // error, even when its value would fit.
                invocation.InParams["id"] = "42";
                Assert.Throws<InvocationRequestException>(() => invocation.Invoke());
                invocation.InParams["id"] = 42UL;
                Assert.Throws<InvocationRequestException>(() => invocation.Invoke());
            }
        }

        [Fact]
        public void TablesGoOutAsInputsetAndRowsetAndComeBackAsDataTables()
        {
            using (Invocation invocation = client.NewInvocation("CRM", "GetCustomer", "1"))
            {
                // customers matches the inputset name and orders matches a rowset name; the
                // inputset rows come back in the resultset found, and the rowset comes back
                // unchanged.
                invocation.InParams["customers"] = Customers();
                invocation.InParams["orders"] = Orders();
                invocation.Invoke();

                DataTable found = (DataTable)invocation.OutParams["found"];
                // The result table takes the resultset's name.
                Assert.Equal("found", found.TableName);
                Assert.Equal(new[] { new object[] { 1L, "Ann" }, new object[] { 2L, DBNull.Value } }, Rows(found));
                DataTable orders = (DataTable)invocation.OutParams["orders"];
                Assert.Equal(new[] { new object[] { "pen", 3L, 1.5 }, new object[] { "ink", DBNull.Value, 0.25 } }, Rows(orders));
            }
            // A new invocation starts with empty inputs.
            using (Invocation invocation = client.NewInvocation("CRM", "GetCustomer", "1"))
            {
                DataSet set = new DataSet();
                set.Tables.Add(Customers());
                // A DataSet under a name that is no parameter still gets its customers table to
                // the inputset; the orders rowset, never sent, comes back with no rows.
                invocation.InParams["anything"] = set;
                invocation.Invoke();
                Assert.Equal(2, ((DataTable)invocation.OutParams["found"]).Rows.Count);
                Assert.Empty(((DataTable)invocation.OutParams["orders"]).Rows);
            }
        }

        [Fact]
        public void TablesUnderANameThatIsNotAnInputAreRoutedByWhatTheDapiHas()
        {
            // The Orders Dapi takes the set's table named orders as its rowset, and the missing
            // qty column comes back as DBNull.
            using (Invocation invocation = client.NewInvocation("CRM", "Orders", "1"))
            {
                DataSet set = new DataSet();
                set.Tables.Add(Table("orders", "item:String", new object[] { "cap" }));
                invocation.InParams["anything"] = set;
                invocation.Invoke();
                Assert.Equal(new[] { new object[] { "cap", DBNull.Value } }, Rows((DataTable)invocation.OutParams["orders"]));

                invocation.InParams.Clear();
                // Under a name that is no input, a string, a null and a table whose name matches
                // nothing are each refused.
                invocation.InParams["anything"] = "text";
                Assert.Throws<InvocationRequestException>(() => invocation.Invoke());
                invocation.InParams["anything"] = null;
                Assert.Throws<InvocationRequestException>(() => invocation.Invoke());
                invocation.InParams["anything"] = Table("t", "item:String");
                Assert.Throws<InvocationRequestException>(() => invocation.Invoke());
            }
        }

        [Fact]
        public void AColumnThatIsNotDefinedIsRefusedBeforeAnyRowIsSent()
        {
            using (Invocation invocation = client.NewInvocation("CRM", "GetCustomer", "1"))
            {
                // A column the rowset doesn't define makes Invoke fail, and the column's name is
                // in the innermost of three wrapped exceptions.
                DataTable orders = Orders();
                orders.Columns.Add("colour", typeof(string));
                invocation.InParams["orders"] = orders;
                InvocationRequestException e = Assert.Throws<InvocationRequestException>(() => invocation.Invoke());
                Assert.Equal("Invalid column name colour", e.InnerException.InnerException.InnerException.Message);

                invocation.InParams.Remove("orders");
                // The same check applies to inputset columns.
                invocation.InParams["customers"] = Table("customers", "cid:Int64 age:Int64");
                Assert.Throws<InvocationRequestException>(() => invocation.Invoke());
            }
        }

        [Fact]
        public void ValuesNeverSetReadAsNullAndAsDBNullInTables()
        {
            using (Invocation invocation = client.NewInvocation("CRM", "GetCustomer", "1"))
            {
                // A null input comes back null, outputs never set read as null, and a rowset row
                // gets DBNull in each column it left out.
                invocation.InParams["id"] = 1L;
                invocation.InParams["name"] = null;
                invocation.InParams["orders"] = Table("orders", "item:String", new object[] { DBNull.Value });
                invocation.Invoke();

                Assert.Equal(1L, invocation.OutParams["id"]);
                Assert.Null(invocation.OutParams["name"]);
                Assert.Null(invocation.OutParams["stamp"]);
                Assert.Null(invocation.OutParams["nickname"]);
                Assert.Equal(new[] { new object[] { DBNull.Value, DBNull.Value, DBNull.Value } }, Rows((DataTable)invocation.OutParams["orders"]));
            }
        }

        [Fact]
        public void ATypeWithNoDotNetMappingIsRejectedWhenTheDefinitionsLoad()
        {
            // A Dapi whose definitions include a type with no .NET mapping fails as soon as the
            // invocation is created, with a generic message.
            InvocationException e = Assert.Throws<InvocationException>(() => client.NewInvocation("CRM", "Odd", "1"));
            Assert.Equal("Cannot create Dapi message.", e.Message);
        }

        [Fact]
        public void RawRequestsAndResponsesTravelAsStringDocumentOrBytes()
        {
            using (Invocation invocation = client.NewInvocation("CRM", "Xml", "1"))
            {
                // A string request is handled as XML, so the response is reserialized and gains a
                // space before the closing slash.
                invocation.SetRequest("<order id=\"7\"/>");
                invocation.Invoke();
                Assert.Equal("<order id=\"7\" />", invocation.GetResponseString());

                XmlDocument document = new XmlDocument();
                document.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><list><item/></list>");
                // An XmlDocument goes in and one comes back.
                invocation.SetRequest(document);
                invocation.Invoke();
                Assert.Equal("list", invocation.GetResponse().DocumentElement.Name);

                // Bytes travel untouched, including the leading spaces and the newline.
                byte[] body = Encoding.UTF8.GetBytes("  <x>1</x>\n");
                invocation.SetRequest(body);
                invocation.Invoke();
                Assert.Equal(body, invocation.GetResponseBytes());

                // Malformed XML given as a string is refused already at SetRequest.
                Assert.Throws<InvocationRequestException>(() => invocation.SetRequest("<order>"));

                // Non-XML bytes pass SetRequest on this client, whose ValidateRequest is false,
                // but its response validation makes Invoke fail with ValidationError set.
                invocation.SetRequest(Encoding.UTF8.GetBytes("plain text"));
                InvocationInvokeException invoke = Assert.Throws<InvocationInvokeException>(() => invocation.Invoke());
                Assert.True(invoke.ValidationError);
                Assert.Contains("The response of Xml is not XML", invoke.Message);

                // Receiving that reply by MessageID through another invocation runs into the same
                // check.
                invocation.Send();
                using (Invocation other = client.NewInvocation("CRM", "Xml", "1"))
                    Assert.Contains("not XML", Assert.Throws<InvocationException>(() => other.Receive(invocation.MessageID)).Message);
            }

            // A client from validating.cfg checks the bytes at SetRequest instead and marks the
            // exception as a validation error; valid XML still passes.
            using (InvocationClient validating = factory.NewInvocationClient(Config.Path("validating.cfg")))
            using (Invocation invocation = validating.NewInvocation("CRM", "Xml", "1"))
            {
                InvocationRequestException request = Assert.Throws<InvocationRequestException>(
                    () => invocation.SetRequest(Encoding.UTF8.GetBytes("plain text")));
                Assert.True(request.ValidationError);
                invocation.SetRequest("<ok/>");
            }
        }

        [Fact]
        public void MessagePropertiesComeFromTheDefinitionTheClientAndTheCaller()
        {
            using (Invocation invocation = client.NewInvocation("CRM", "GetCustomer", "1"))
            {
                // A RequestUUID set by the caller is read back as given.
                invocation.RequestUUID = "uuid-1";
                Assert.Equal("uuid-1", invocation.RequestUUID);
                string uuid = invocation.GenerateAndSetRequestUUID();
                // A generated ID has the lowercase version-4 UUID form, replaces the current one,
                // and differs on each call.
                Assert.Matches("^[0-9a-f]{8}-[0-9a-f]{4}-4[0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}$", uuid);
                Assert.Equal(uuid, invocation.RequestUUID);
                Assert.NotEqual(uuid, invocation.GenerateAndSetRequestUUID());

                invocation.CorrelID = "corr-9";
                Assert.Equal("corr-9", invocation.CorrelID);
                // The name, reply requirement, timeout, version and persistence flags are read
                // from the Dapi's definition.
                Assert.Equal("GetCustomer", invocation.Name);
                Assert.True(invocation.IsReplyRequired);
                Assert.Equal(5, invocation.TimeoutSec);
                Assert.Equal(3, invocation.MessageVersion);
                Assert.True(invocation.RequestPersistence);
                Assert.True(invocation.ResponsePersistence);

                // User names start from the client's values, and overriding them on the invocation
                // leaves the client's own value unchanged.
                Assert.Equal("alice", invocation.ClientUserName);
                Assert.Equal("backend", invocation.ServerUserName);
                invocation.ClientUserName = "carol";
                invocation.ServerUserName = "other";
                Assert.Equal("carol", invocation.ClientUserName);
                Assert.Equal("other", invocation.ServerUserName);
                Assert.Equal("alice", client.ClientUserName);
                // Compression is off by default for this invocation.
                Assert.False(invocation.Compress);
                invocation.Compress = true;
                Assert.True(invocation.Compress);

                // MessageID is empty until the first send, and each Invoke gets a new one.
                Assert.Equal("", invocation.MessageID);
                invocation.InParams["id"] = 1L;
                invocation.Invoke();
                string first = invocation.MessageID;
                Assert.NotEmpty(first);
                Assert.Equal(1L, invocation.OutParams["id"]);
                invocation.InParams["id"] = 2L;
                invocation.Invoke();
                Assert.NotEqual(first, invocation.MessageID);
                Assert.Equal(2L, invocation.OutParams["id"]);
            }
        }

        [Fact]
        public void BackendErrorsAndWarningsReachTheCaller()
        {
            using (Invocation invocation = client.NewInvocation("CRM", "Fail", "1"))
            {
                invocation.InParams["id"] = 3L;
                // A fatal backend error is thrown with its code and description, and the reply's
                // outputs are still filled in.
                InvocationBackendException e = Assert.Throws<InvocationBackendException>(() => invocation.Invoke());
                Assert.True(e.Fatal);
                Assert.Equal("E42", e.Code);
                Assert.Equal("no such customer", e.Desc);
                Assert.Equal("Fatal backend error: [E42] no such customer", e.Message);
                Assert.Equal(3L, invocation.OutParams["id"]);
            }
            using (Invocation invocation = client.NewInvocation("CRM", "Notice", "1"))
            {
                // A warning doesn't throw; it is read from the invocation after Invoke.
                Assert.False(invocation.IsWarningIssued);
                invocation.Invoke();
                Assert.True(invocation.IsWarningIssued);
                Assert.Equal("W01", invocation.WarningCode);
                Assert.Equal("partial data", invocation.WarningDesc);
            }
        }

        [Fact]
        public void AServiceThatNeverAnswersTimesOut()
        {
            using (Invocation invocation = client.NewInvocation("CRM", "Silent", "1"))
            {
                // Silent never replies, so Invoke throws a timeout naming the message; after Send,
                // both the no-wait and the timed receive return false.
                InvocationTimeoutException e = Assert.Throws<InvocationTimeoutException>(() => invocation.Invoke());
                Assert.Contains("No reply to message " + invocation.MessageID, e.Message);

                invocation.Send();
                Assert.False(invocation.ReceiveNoWait());
                Assert.False(invocation.Receive(100));
            }
        }

        [Fact]
        public void RepliesAreReceivedLaterByTheSenderOrByMessageIDAndBrowsingLeavesThem()
        {
            using (Invocation sender = client.NewInvocation("CRM", "Notice", "1"))
            using (Invocation other = client.NewInvocation("CRM", "Notice", "1"))
            {
                sender.InParams["id"] = 1L;
                // Receive with no argument and Receive with a timeout both deliver the reply to
                // the sender.
                sender.Send();
                Assert.True(sender.Receive());
                Assert.Equal(1L, sender.OutParams["id"]);

                sender.InParams["id"] = 2L;
                sender.Send();
                Assert.True(sender.Receive(1000));
                Assert.Equal(2L, sender.OutParams["id"]);

                sender.Send();
                // Another invocation takes the reply by MessageID; after that, neither the sender
                // nor a lookup by that ID finds it again.
                Assert.True(other.Receive(sender.MessageID));
                Assert.Equal(2L, other.OutParams["id"]);
                Assert.False(sender.ReceiveNoWait());
                Assert.False(other.ReceiveNoWait(sender.MessageID));

                sender.InParams["id"] = 3L;
                sender.Send();
                // Browse leaves the reply in place, so it can be browsed twice and then received
                // once.
                Assert.True(sender.Browse());
                Assert.Equal(3L, sender.OutParams["id"]);
                Assert.True(sender.Browse());
                Assert.True(sender.ReceiveNoWait());
                Assert.False(sender.ReceiveNoWait());
            }
        }
    }
}
