using System;
using System.Runtime.Serialization;

namespace Fenlalio.Receiver.Entities.Tsaproxy
{
	/// <summary>An RFC 3161 time-stamp token, DER encoded in base64, and the time the authority generated it.</summary>
	[DataContract]
	public class RFC3161TSA
	{
		[DataMember]
		public string TimeStampToken { get; set; }

		[DataMember]
		public DateTime GenerationTime { get; set; }
	}

	public enum TsaDataTypeEnum { SHA1, SHA256 }
}
