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
		// Yields lowercase hex with the dashes of BitConverter removed.
		return BitConverter.ToString(MD5.Create().ComputeHash(content)).Replace("-", "").ToLowerInvariant();
	}

	public static string Log()
	{
		// ReadWrite sharing lets the log be read while another writer still holds it open.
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

	/// <summary>The chunk of the content at that index, ChunkSize bytes or what is left.</summary>
	public static byte[] Chunk(byte[] content, int index)
	{
		// The last chunk is shorter: with ChunkSize 4 and 10 bytes, index 2 gives Min(4, 2) = 2
		// bytes.
		byte[] chunk = new byte[Math.Min(ChunkSize, content.Length - index * ChunkSize)];
		Array.Copy(content, index * ChunkSize, chunk, 0, chunk.Length);
		return chunk;
	}

	/// <summary>Uploads the content in chunks under a new file name and confirms it; returns its internal hash.</summary>
	public string Upload(string content)
	{
		byte[] bytes = Encoding.UTF8.GetBytes(content);
		string name = Guid.NewGuid() + ".xml";
		string hash = Client.PrepareToUploadFile(Md5(bytes), name).InternalHash;
		// Empty content sends no chunk at all before the confirmation.
		for (int index = 0; index * ChunkSize < bytes.Length; index++)
		{
			byte[] chunk = Chunk(bytes, index);
			Assert.True(Client.UploadFileChunk(hash, index, chunk, chunk.Length).Success);
		}
		Assert.True(Client.ConfirmUpload(hash, name).Confirmed);
		return hash;
	}

	public void Dispose()
	{
		host.Close();
	}
}
