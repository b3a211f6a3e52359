using System;

namespace RALRETRA.Connector.Net3
{
	public class InvocationClientFactory : IDisposable
	{
		internal int refs;
		private bool disposed = false;

		public InvocationClient NewInvocationClient(string config)
		{
			if (disposed)
			{
				throw new InvocationClientFactoryException("Error creating client: the factory is disposed");
			}
			return new InvocationClient(config, this);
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
			}
		}

		/// <summary>
		/// The factory holds nothing native: disposal refuses new clients, and the clients
		/// already made live on until their own disposal.
		/// </summary>
		public void Dispose()
		{
			disposed = true;
		}
	}
}
