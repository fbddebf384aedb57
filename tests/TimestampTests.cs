/*
 * Checks time stamps issued through the service. Each returned token is parsed from base64 CMS,
 * and its imprint algorithm, digest and generation time must match what was stamped.
 */
using System;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Text;

using Fenlalio.Receiver.Entities.Tsaproxy;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Tsp;
using Xunit;

[Collection("service")]
public class TimestampTests
{
	private readonly Service service;

	public TimestampTests(Service service)
	{
		this.service = service;
	}

	private static TimeStampToken Token(RFC3161TSA timestamp, string algorithm, byte[] hash)
	{
		TimeStampToken token = new TimeStampToken(new CmsSignedData(Convert.FromBase64String(timestamp.TimeStampToken)));
		Assert.Equal(algorithm, token.TimeStampInfo.MessageImprintAlgOid);
		Assert.Equal(hash, token.TimeStampInfo.GetMessageImprintDigest());
		// GenerationTime is converted to UTC before being compared with the token's time, in case
		// it comes back as local time.
		Assert.Equal(token.TimeStampInfo.GenTime, timestamp.GenerationTime.ToUniversalTime());
		return token;
	}

	[Fact]
	public void DataIsTimeStampedBySha1()
	{
		RFC3161TSA timestamp = service.Client.GenerateTimestampFromData("procedure text");
		// The data is expected to be stamped as the SHA-1 of its UTF-8 bytes, so the test computes
		// the same digest to compare.
		Token(timestamp, TspAlgorithms.Sha1, SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes("procedure text")));
		Assert.True(DateTime.UtcNow - timestamp.GenerationTime.ToUniversalTime() < TimeSpan.FromMinutes(1));
	}

	[Fact]
	public void Sha256HashIsTimeStamped()
	{
		byte[] hash = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("package"));
		Token(service.Client.GenerateTimestampFromHash(Convert.ToBase64String(hash)), TspAlgorithms.Sha256, hash);
	}

	[Fact]
	public void HashOfWrongLengthGetsAFault()
	{
		// Twenty bytes is the SHA-1 length, not the 32 bytes SHA-256 needs, so the request is
		// refused and the caller sees a FaultException.
		Assert.Throws<FaultException>(() => service.Client.GenerateTimestampFromHash(Convert.ToBase64String(new byte[20])));
	}
}
