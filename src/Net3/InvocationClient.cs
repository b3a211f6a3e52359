/*
 * Wraps a DapiClient built from a config string in a disposable object whose native release can be
 * deferred while other objects still hold references to it. The constructor creates the client and
 * takes one reference on the factory. AddRef and ReleaseRef keep a count under lock(this). Dispose
 * or the finalizer marks the object disposed, but the client is released and the factory reference
 * dropped only when the count is not above zero, either right away or from the ReleaseRef that
 * brings the count to zero. Most members forward to the client and rethrow connector exceptions as
 * InvocationClientException.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace RALRETRA.Connector.Net3
{
	public class InvocationClient : IDisposable
	{
		/// <summary>
		/// Set to null once released; DisposeImpl treats null as already released, so later Dispose
		/// calls do nothing more.
		/// </summary>
		internal RALRETRA.Connector.Net.DapiClient client; //native
		private InvocationClientFactory factory; //managed
		/// <summary>
		/// Number of outstanding dependents; while it is above zero, DisposeImpl only records the
		/// request and returns.
		/// </summary>
		internal int refs;
		/// <summary>
		/// Remembers a deferred Dispose so that ReleaseRef can finish the release when the count
		/// reaches zero.
		/// </summary>
		private bool disposed = false;

		/// <summary>
		/// Cdecl delegate signatures so the native side can call these handlers with the matching
		/// calling convention.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate int EventListener([In] IntPtr msgID,[In] IntPtr ctx);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate int EnhancedEventListener([In] string queueManagerName, [In] string queueName,
			[In] IntPtr correlationId, [In] string systemId, [In] string applicationId, [In] string functionId, 
			[In] string functionVersion, [In] IntPtr ctx);


		//construction
		internal InvocationClient(string config, InvocationClientFactory factory)
		{
			try
			{
				// When this returns null, the error text comes from ErrorInfoString, which queries
				// error info through the still-null client field.
				client = RALRETRA.Connector.Net.DapiConnector.InitDapiClient(config);
				if (client == null)
				{
					throw new InvocationClientException("Error loading config file: " + ErrorInfoString());
				}
				this.factory = factory;
				refs = 0;
				// Balanced by factory.ReleaseRef in DisposeImpl's finally block, which runs once
				// the client is released.
				this.factory.AddRef();
			}
			catch (RALRETRA.Connector.Net.RALRETRAConnectorException e)
			{
				throw new InvocationClientException(e.Message);
			}
		}

		internal void AddRef()
		{
			lock (this)
			{
				refs++;
			}
		}
		internal void ReleaseRef()
		{
			lock (this)
			{
				refs--;
				// Example: Dispose runs while refs is 2 and returns early; ReleaseRef then moves
				// refs from 2 to 1 and from 1 to 0, and that second call performs the release.
				if (refs == 0 && disposed)
				{
					DisposeImpl();
				}
			}
		}

		/// <summary>
		/// Runs only when Dispose was never called; it takes no lock, and a failed release is
		/// swallowed here.
		/// </summary>
		~InvocationClient()
		{
			try
			{
				DisposeImpl();
			}
			catch (InvocationClientException)
			{
				//cannot really do much without logging, even that wouldnt be safe
			}
		}

		public void Dispose()
		{
			// The finalizer is skipped from here on, even if DisposeImpl below defers the release
			// or throws.
			GC.SuppressFinalize(this);
			lock (this)
			{
				DisposeImpl();
			}
		}

		private void DisposeImpl()
		{
			// Set before the early return so that a deferred release is remembered for ReleaseRef.
			disposed = true;
			int rc;
			if (refs > 0 || client == null)
			{
				//wait while there are refs
				return;
			}

			try
			{
				rc = client.ReleaseDapiClient();
				if (rc != 0)
				{
					throw new InvocationClientException("Error releasing client");
				}
			}
			catch (RALRETRA.Connector.Net.RALRETRAConnectorException e)
			{
				throw new InvocationClientException(e.Message);
			}
			finally
			{
				// Runs even when the native release fails, so the factory reference is always
				// dropped and a repeated call returns early.
				client = null;
				factory.ReleaseRef();
			}
		}

		//properties
		public bool ValidateRequest
		{
			get
			{
				try
				{
					return client.ValidateRequest;
				}
				catch (RALRETRA.Connector.Net.RALRETRAConnectorException e)
				{
					throw new InvocationClientException(e.Message);
				}
			}
		}

		public bool ValidateResponse
		{
			get
			{
				try
				{
					return client.ValidateResponse;
				}
				catch (RALRETRA.Connector.Net.RALRETRAConnectorException e)
				{
					throw new InvocationClientException(e.Message);
				}
			}
		}

		public bool CreateSignature
		{
			get
			{
				try
				{
					return client.CreateSignature;
				}
				catch (RALRETRA.Connector.Net.RALRETRAConnectorException e)
				{
					throw new InvocationClientException(e.Message);
				}
			}
		}

		public bool VerifySignature
		{
			get
			{
				try
				{
					return client.VerifySignature;
				}
				catch (RALRETRA.Connector.Net.RALRETRAConnectorException e)
				{
					throw new InvocationClientException(e.Message);
				}
			}
		}

		public bool BesimEnabled
		{
			get
			{
				try
				{
					return client.BesimEnabled;
				}
				catch (RALRETRA.Connector.Net.RALRETRAConnectorException e)
				{
					throw new InvocationClientException(e.Message);
				}
			}
		}

		public bool ExternalPersistentCache
		{
			get
			{
				try
				{
					return client.ExternalPersistentCache;
				}
				catch (RALRETRA.Connector.Net.RALRETRAConnectorException e)
				{
					throw new InvocationClientException(e.Message);
				}
			}
		}

		public bool FileEmulationEnabled
		{
			get
			{
				try
				{
					return client.FileEmulationEnabled;
				}
				catch (RALRETRA.Connector.Net.RALRETRAConnectorException e)
				{
					throw new InvocationClientException(e.Message);
				}
			}
		}

		public string AppLevel
		{
			get
			{
				try
				{
					return client.AppLevel;
				}
				catch (RALRETRA.Connector.Net.RALRETRAConnectorException e)
				{
					throw new InvocationClientException(e.Message);
				}
			}
		}

		public Encoding DataEncoding
		{
			get
			{
				try
				{
					return client.DataEncoding;
				}
				catch (RALRETRA.Connector.Net.RALRETRAConnectorException e)
				{
					throw new InvocationClientException(e.Message);
				}
			}
		}

		public bool EncryptionEnabled
		{
			get { 
				try
				{
					return client.EncryptionEnabled;
				}
				catch (RALRETRA.Connector.Net.RALRETRAConnectorException e)
				{
					throw new InvocationClientException(e.Message);
				}
			}
		}

		public string ClientUserName
		{
			get
			{
				// Unlike the getters above, these pass-throughs do not translate connector
				// exceptions.
				return client.ClientUserName;
			}
			set
			{
				client.ClientUserName = value;
			}
		}
		
		public string ServerUserName
		{
			get
			{
				return client.ServerUserName;
			}
			set
			{
				client.ServerUserName = value;
			}
		}

		public string OriginatingAppID
		{
			get
			{
				return client.OriginatingAppID;
			}
			set
			{
				client.OriginatingAppID = value;
			}
		}

		public string OriginatingSysID
		{
			get
			{
				return client.OriginatingSysID;
			}
			set
			{
				client.OriginatingSysID = value;
			}
		}

		public string OriginatingOperationID
		{
			get
			{
				return client.OriginatingOperationID;
			}
			set
			{
				client.OriginatingOperationID = value;
			}
		}

		public bool Compress
		{
			get
			{
				return client.Compress;
			}
			set
			{
				client.Compress = value;
			}
		}
		
		//methods

		public Invocation NewInvocation(string system, string name, string version)
		{
			return new Invocation(this, system, name, version);
		}

		internal string ErrorInfoString()
		{
			// Passes the client field by reference to read the connector's last error details.
			RALRETRA.Connector.Net.ErrorInfo info = RALRETRA.Connector.Net.DapiConnector.GetErrorInfo(ref client);
			return RALRETRA.Connector.Net.DapiConnector.ToString(info);
		}

		public void SetEventListener(EventListener listener)
		{
			try
			{
				// The managed listener is wrapped in a new connector delegate, and a nonzero
				// return code is treated as failure.
				int rc = client.SetEventListener(new RALRETRA.Connector.Net.DapiClient.EventListener(listener.Invoke));
				if (rc != 0)
				{
					throw new InvocationClientException("Error setting event listener");
				}
			}
			catch (RALRETRA.Connector.Net.RALRETRAConnectorException e)
			{
				// Keeps the connector's message and its inner exception rather than the connector
				// exception itself.
				throw new InvocationClientException(e.Message, e.InnerException);
			}
			catch (Exception e)
			{
				throw new InvocationClientException("Error setting event listener", e);
			}
		}

		public void SetEnhancedEventListener(EnhancedEventListener listener)
		{
			try
			{
				// Same flow as SetEventListener, but it carries the queue, correlation and
				// function details to the handler.
				int rc = client.SetEnhancedEventListener(new RALRETRA.Connector.Net.DapiClient.EnhancedEventListener(listener.Invoke));
				if (rc != 0)
				{
					throw new InvocationClientException("Error setting event listener");
				}
			}
			catch (RALRETRA.Connector.Net.RALRETRAConnectorException e)
			{
				throw new InvocationClientException(e.Message, e.InnerException);
			}
			catch (Exception e)
			{
				throw new InvocationClientException("Error setting enhanced event listener", e);
			}
		}
	}
}
