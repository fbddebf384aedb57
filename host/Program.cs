// Example host: in production a web server hosts the service; this program does that part and no more.
using System;
using System.Configuration;
using System.IO;
using System.ServiceModel;
using System.Threading;

namespace SvcPckDeliveryFileTrans.Host
{
	public static class Program
	{
		/// <summary>Creates the configured folders and opens the service on the configured address.</summary>
		public static ServiceHost Open()
		{
			foreach (string folder in new[] { "MagicBucket", "Repository", "Receiver", "ArchiveFolder" })
				Directory.CreateDirectory(ConfigurationManager.AppSettings[folder]);
			int messageSize = Convert.ToInt32(ConfigurationManager.AppSettings["ChunkSize"]) * 2 + 65536;
			BasicHttpBinding binding = new BasicHttpBinding { MaxReceivedMessageSize = messageSize };
			binding.ReaderQuotas.MaxArrayLength = messageSize;
			ServiceHost host = new ServiceHost(typeof(SvcPckDeliveryFileTrans));
			host.AddServiceEndpoint(typeof(ISvcPckDeliveryFileTrans), binding, ConfigurationManager.AppSettings["ServiceAddress"]);
			host.Open();
			return host;
		}

		public static void Main()
		{
			using (Open())
			{
				Console.WriteLine("SvcPckDeliveryFileTrans listens on " + ConfigurationManager.AppSettings["ServiceAddress"]);
				Thread.Sleep(Timeout.Infinite);
			}
		}
	}
}
