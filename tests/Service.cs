using System;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Text;
using System.Xml;

using SvcPckDeliveryFileTrans;
using Vortal.CommonLibrary.Serialization;
using Xunit;

[CollectionDefinition("service")]
public class ServiceCollection : ICollectionFixture<Service>
{
}

/// <summary>The TSA stand-in and the service, opened as the host opens it, with a WCF client on it.</summary>
public class Service : IDisposable
{
	public static readonly int ChunkSize = Convert.ToInt32(ConfigurationManager.AppSettings["ChunkSize"]);
	private readonly ServiceHost host;
	public readonly ISvcPckDeliveryFileTrans Client;

	public Service()
	{
		Tsa.Program.Start(ConfigurationManager.AppSettings[ConfigurationManager.AppSettings["Provider"]]);
		host = SvcPckDeliveryFileTrans.Host.Program.Open();
		Client = new ChannelFactory<ISvcPckDeliveryFileTrans>(new BasicHttpBinding(), ConfigurationManager.AppSettings["ServiceAddress"]).CreateChannel();
	}

	public static string Path(string setting, params string[] parts)
	{
		return System.IO.Path.Combine(ConfigurationManager.AppSettings[setting], System.IO.Path.Combine(parts));
	}

	public static string Md5(byte[] content)
	{
		return BitConverter.ToString(MD5.Create().ComputeHash(content)).Replace("-", "").ToLowerInvariant();
	}

	public static string Log()
	{
		using (StreamReader reader = new StreamReader(new FileStream("data/service.log", FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
			return reader.ReadToEnd();
	}

	public static string Xml(BaseEntity entity)
	{
		StringBuilder xml = new StringBuilder();
		using (XmlWriter writer = XmlWriter.Create(xml))
			entity.SerializeToXml(writer);
		return xml.ToString();
	}

	/// <summary>Uploads the content in chunks under a new file name and confirms it; returns its internal hash.</summary>
	public string Upload(string content)
	{
		byte[] bytes = Encoding.UTF8.GetBytes(content);
		string name = Guid.NewGuid() + ".xml";
		string hash = Client.PrepareToUploadFile(Md5(bytes), name).InternalHash;
		for (int index = 0; index * ChunkSize < bytes.Length; index++)
		{
			int size = Math.Min(ChunkSize, bytes.Length - index * ChunkSize);
			byte[] chunk = new byte[size];
			Array.Copy(bytes, index * ChunkSize, chunk, 0, size);
			Assert.True(Client.UploadFileChunk(hash, index, chunk, size).Success);
		}
		Assert.True(Client.ConfirmUpload(hash, name).Confirmed);
		return hash;
	}

	public void Dispose()
	{
		host.Close();
	}
}
