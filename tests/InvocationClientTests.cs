/*
 * Tests the Net3 client layer. It covers opening a client from a configuration file and the error
 * text for a missing one, and the settings a client reports along with the identity fields set on
 * it. It also covers event listeners surviving garbage collection, and how disposing an
 * invocation, its client and the factory, in that order, releases the client.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using RALRETRA.Connector.Net3;
using Xunit;

// The stand-in keeps the library's last error in one place; tests that read it must not overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RALRETRA.Connector.Tests
{
    internal static class Config
    {
        /// <summary>
        /// Test files are resolved against the test binaries' directory, so results don't depend on
        /// the working directory.
        /// </summary>
        public static string Path(string name)
        {
            return System.IO.Path.Combine(AppContext.BaseDirectory, name);
        }
    }

    public class InvocationClientTests
    {
        [Fact]
        public void ClientOpensFromItsConfigurationFileAndAMissingFileFailsWithTheNativeText()
        {
            using (InvocationClientFactory factory = new InvocationClientFactory())
            {
                // The client is disposed before the failing attempt, and the same factory is used
                // again afterwards.
                using (InvocationClient client = factory.NewInvocationClient(Config.Path("connector.cfg")))
                    Assert.Equal("TEST", client.AppLevel);

                string missing = Config.Path("missing.cfg");
                // A missing file surfaces as InvocationClientException, whose message carries both
                // the top native error and its cause.
                InvocationClientException e = Assert.Throws<InvocationClientException>(() => factory.NewInvocationClient(missing));
                Assert.StartsWith("Error loading config file: ", e.Message);
                Assert.Contains("Cannot initialize a client from " + missing, e.Message);
                Assert.Contains("No such file or directory", e.Message);
            }
        }

        [Fact]
        public void ClientReportsItsConfigurationAndKeepsTheIdentitySetOnIt()
        {
            using (InvocationClientFactory factory = new InvocationClientFactory())
            using (InvocationClient client = factory.NewInvocationClient(Config.Path("connector.cfg")))
            {
                // These values come from connector.cfg; InvocationTests relies on ValidateRequest
                // being false and ValidateResponse being true.
                Assert.False(client.ValidateRequest);
                Assert.True(client.ValidateResponse);
                Assert.True(client.CreateSignature);
                Assert.False(client.VerifySignature);
                Assert.False(client.BesimEnabled);
                Assert.False(client.ExternalPersistentCache);
                Assert.False(client.FileEmulationEnabled);
                Assert.True(client.EncryptionEnabled);
                Assert.Equal("TEST", client.AppLevel);
                Assert.Equal("iso-8859-1", client.DataEncoding.WebName);

                Assert.Equal("alice", client.ClientUserName);
                Assert.Equal("SYS1", client.OriginatingSysID);
                // Each setter is read back unchanged.
                client.ClientUserName = "bob";
                client.ServerUserName = "server";
                client.OriginatingAppID = "APP2";
                client.OriginatingSysID = "SYS2";
                client.OriginatingOperationID = "OP2";
                client.Compress = true;
                Assert.Equal("bob", client.ClientUserName);
                Assert.Equal("server", client.ServerUserName);
                Assert.Equal("APP2", client.OriginatingAppID);
                Assert.Equal("SYS2", client.OriginatingSysID);
                Assert.Equal("OP2", client.OriginatingOperationID);
                Assert.True(client.Compress);
            }
        }

        /// <summary>
        /// Collects, runs pending finalizers and collects again, so objects freed only after
        /// finalization are gone as well; a listener delegate kept alive by nothing but the test's
        /// call would no longer be reachable here.
        /// </summary>
        private static void CollectGarbage()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }

        [Fact]
        public void ListenersAreCalledWithTheReplyDetailsAfterAGarbageCollection()
        {
            using (InvocationClientFactory factory = new InvocationClientFactory())
            using (InvocationClient client = factory.NewInvocationClient(Config.Path("connector.cfg")))
            using (Invocation invocation = client.NewInvocation("CRM", "GetCustomer", "1"))
            {
                string heard = null;
                // The callback gets the message ID as a pointer to an ANSI string and stores it in
                // a captured local.
                client.SetEventListener((msgID, ctx) => { heard = Marshal.PtrToStringAnsi(msgID); return 0; });
                CollectGarbage();
                invocation.Send();
                Assert.Equal(invocation.MessageID, heard);

                string[] details = null;
                // Setting the enhanced listener replaces the plain one, as heard stays null after
                // the next send.
                client.SetEnhancedEventListener((queueManager, queue, correlationId, systemId, applicationId, functionId, functionVersion, ctx) =>
                {
                    details = new string[] { queueManager, queue, Marshal.PtrToStringAnsi(correlationId), systemId, applicationId, functionId, functionVersion };
                    return 0;
                });
                CollectGarbage();
                heard = null;
                invocation.Send();
                // The reply details are the queue manager and reply queue, a correlation ID equal
                // to the MessageID, then the system, application, function and version.
                Assert.Equal(new string[] { "QM1", "REPLY.Q", invocation.MessageID, "SYS1", "APP1", "GetCustomer", "1" }, details);
                Assert.Null(heard);
            }
        }

        [Fact]
        public void DisposedClientIsReleasedOnlyWhenItsLastInvocationIsDisposed()
        {
            // No using blocks here, so each disposal can be placed by hand and its effect checked.
            InvocationClientFactory factory = new InvocationClientFactory();
            InvocationClient client = factory.NewInvocationClient(Config.Path("connector.cfg"));
            Invocation invocation = client.NewInvocation("CRM", "Notice", "1");

            // Disposing the client while an invocation is still open keeps its native client, and
            // the invocation keeps working.
            client.Dispose();
            Assert.NotNull(client.client);
            invocation.InParams["id"] = 5L;
            invocation.Invoke();
            Assert.Equal(5L, invocation.OutParams["id"]);

            // Disposing the last invocation releases the client and brings the factory's reference
            // count back to zero; repeating either disposal is expected not to throw.
            invocation.Dispose();
            Assert.Null(client.client);
            Assert.Equal(0, factory.refs);
            invocation.Dispose();
            client.Dispose();

            // A disposed factory refuses new clients.
            factory.Dispose();
            Assert.Throws<InvocationClientFactoryException>(() => factory.NewInvocationClient(Config.Path("connector.cfg")));
        }
    }
}
