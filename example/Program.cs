/*
 * Walks the connector's main path end to end: a factory makes a client from a configuration file,
 * the client makes an invocation of one Dapi, inputs are set by parameter name, Invoke sends the
 * request and waits for the reply, and the outputs are read back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using RALRETRA.Connector.Net3;

// Calls the CRM GetCustomer Dapi defined in the configuration file named by the first argument.
class Program
{
    static void Main(string[] args)
    {
        // The stacked using blocks dispose in reverse order: the invocation first, then the
        // client, then the factory. Without an argument, the client reads dapic.cfg.
        using (InvocationClientFactory factory = new InvocationClientFactory())
        using (InvocationClient client = factory.NewInvocationClient(args.Length > 0 ? args[0] : "dapic.cfg"))
        {
            Console.WriteLine("AppLevel: " + client.AppLevel + ", DataEncoding: " + client.DataEncoding.WebName
                + ", ClientUserName: " + client.ClientUserName + ", ValidateRequest: " + client.ValidateRequest);

            using (Invocation invocation = client.NewInvocation("CRM", "GetCustomer", "1"))
            {
                DataTable orders = new DataTable("orders");
                orders.Columns.Add("item", typeof(string));
                orders.Columns.Add("qty", typeof(long));
                orders.Rows.Add("pen", 3L);
                orders.Rows.Add("ink", 1L);

                invocation.InParams["id"] = 42L;
                invocation.InParams["name"] = "Ada";
                invocation.InParams["born"] = new DateTime(1815, 12, 10);
                invocation.InParams["orders"] = orders;
                invocation.Invoke();

                foreach (KeyValuePair<string, object> p in invocation.OutParams)
                {
                    // Table outputs come back as DataTable and are printed row by row; any other
                    // value, null included, is printed through string concatenation.
                    DataTable table = p.Value as DataTable;

                    if (table == null)
                        Console.WriteLine(p.Key + " = " + p.Value);
                    else
                        foreach (DataRow row in table.Rows)
                            Console.WriteLine(p.Key + " row: " + String.Join(", ", row.ItemArray));
                }
            }
        }
    }
}
