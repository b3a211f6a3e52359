/*
 * Exercises the older Net layer directly: DapiClient and DapiMsg calls return status codes, with
 * DAPIC_OK on success, and failures are described through DapiConnector.GetErrorInfo. One test
 * sends, receives and browses echo replies of the Notice Dapi; the other checks the error chains
 * for an undefined Dapi and for a missing configuration file.
 */
using System;
using RALRETRA.Connector.Net;
using Xunit;

namespace RALRETRA.Connector.Tests
{
    public class DapiClientTests
    {
        [Fact]
        public void OlderLayerCallsPutsGetsAndBrowsesServices()
        {
            // There are two ways to open a client: InitDapiClient returns null on failure, while
            // the constructor throws, as the second test shows.
            DapiClient client = DapiConnector.InitDapiClient(Config.Path("connector.cfg"));
            DapiClient second = new DapiClient(Config.Path("connector.cfg"));
            DapiMsg msg = client.CreateDapiMsg("CRM", "Notice", "1");
            DapiMsg other = client.CreateDapiMsg("CRM", "Notice", "1");

            msg.inParams["id"] = 7L;
            Assert.Equal(DapiClient.DAPIC_OK, client.CallService(ref msg));
            Assert.Equal(7L, msg.outParams["id"]);

            msg.inParams["id"] = 8L;
            Assert.Equal(DapiClient.DAPIC_OK, client.PutServiceRequest(ref msg));
            // Browsing reads the reply without taking it, so the first no-wait get still finds it;
            // the second then finds nothing and gives DAPIC_TIMEOUT.
            Assert.Equal(DapiClient.DAPIC_OK, client.BrowseServiceResponse(ref msg, 0));
            Assert.Equal(8L, msg.outParams["id"]);
            Assert.Equal(DapiClient.DAPIC_OK, client.GetServiceResponse(ref msg, DapiClient.TIMEOUT_NOWAIT));
            Assert.Equal(DapiClient.DAPIC_TIMEOUT, client.GetServiceResponse(ref msg, DapiClient.TIMEOUT_NOWAIT));

            msg.inParams["id"] = 9L;
            Assert.Equal(DapiClient.DAPIC_OK, client.PutServiceRequest(ref msg));
            // A different message collects the reply to msg by its MessageID.
            Assert.Equal(DapiClient.DAPIC_OK, client.GetServiceResponse(ref other, msg.MessageID, DapiClient.TIMEOUT_DEFAULT));
            Assert.Equal(9L, other.outParams["id"]);

            Assert.Equal(0, msg.DestroyDapiMsg());
            Assert.Equal(0, other.DestroyDapiMsg());
            Assert.Equal(0, second.ReleaseDapiClient());
            Assert.Equal(0, client.ReleaseDapiClient());
        }

        [Fact]
        public void FailuresAreDescribedByTheNativeErrorInformation()
        {
            DapiClient client = DapiConnector.InitDapiClient(Config.Path("connector.cfg"));

            // CreateDapiMsg returns null for an undefined Dapi and leaves the reason on the
            // client, where GetErrorInfo reads it.
            Assert.Null(client.CreateDapiMsg("CRM", "Nope", "2"));
            ErrorInfo info = DapiConnector.GetErrorInfo(ref client);
            Assert.Equal("DAPIC-NODAPI", info.MsgID);
            Assert.Equal(ErrorInfo.ERROR, info.Severity);
            Assert.Equal("[DAPIC-NODAPI] ERROR: The Dapi CRM Nope 2 is not defined", DapiConnector.ToString(info));
            Assert.Equal(0, client.ReleaseDapiClient());

            string missing = Config.Path("missing.cfg");
            Assert.Null(DapiConnector.InitDapiClient(missing));
            DapiClient none = null;
            // With a null client, GetErrorInfo reads the library's own last failure; its cause
            // entry adds a Caused by line to the text.
            info = DapiConnector.GetErrorInfo(ref none);
            Assert.Equal("Cannot initialize a client from " + missing, info.Message);
            Assert.Equal("[DAPIC-CFG] ERROR: Cannot initialize a client from " + missing + Environment.NewLine
                + "Caused by: [DAPIC-CFG] ERROR: " + missing + ": No such file or directory", DapiConnector.ToString(info));

            RALRETRAConnectorException e = Assert.Throws<RALRETRAConnectorException>(() => new DapiClient(missing));
            Assert.Equal("Cannot initialize a Dapi client.", e.Message);
            Assert.Equal("Cannot initialize a client from " + missing, e.InnerException.Message);
        }
    }
}
