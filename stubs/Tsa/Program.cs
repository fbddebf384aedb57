// Stand-in for a time-stamp authority, which can't be had here: it answers RFC 3161 requests POSTed over HTTP,
// handing the work to BouncyCastle's TSP classes with a key and a self-signed time-stamping certificate made at
// start, and refuses what a TSA refuses (unknown algorithms, imprints of the wrong length, malformed requests).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;

namespace Tsa
{
	public static class Program
	{
		/// <summary>Starts answering at prefix (such as http://127.0.0.1:8732/) on a background thread.</summary>
		public static HttpListener Start(string prefix)
		{
			// The key and the self-signed certificate are made anew at each start, so tokens
			// verify only against that run's certificate, whereas a real authority signs with a
			// lasting key under a certificate issued by a CA.
			RsaKeyPairGenerator keyGenerator = new RsaKeyPairGenerator();
			keyGenerator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
			AsymmetricCipherKeyPair keys = keyGenerator.GenerateKeyPair();

			X509Name name = new X509Name("CN=Test time-stamp authority");
			X509V3CertificateGenerator certificateGenerator = new X509V3CertificateGenerator();
			certificateGenerator.SetSerialNumber(BigInteger.One);
			certificateGenerator.SetIssuerDN(name);
			certificateGenerator.SetSubjectDN(name);
			certificateGenerator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
			certificateGenerator.SetNotAfter(DateTime.UtcNow.AddYears(1));
			certificateGenerator.SetPublicKey(keys.Public);
			certificateGenerator.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(KeyPurposeID.id_kp_timeStamping));
			X509Certificate certificate = certificateGenerator.Generate(new Asn1SignatureFactory("SHA256WithRSA", keys.Private));

			TimeStampTokenGenerator tokenGenerator = new TimeStampTokenGenerator(keys.Private, certificate, TspAlgorithms.Sha256, "1.2.3.4.1");
			tokenGenerator.SetCertificates(CollectionUtilities.CreateStore(new List<X509Certificate> { certificate }));
			TimeStampResponseGenerator responseGenerator = new TimeStampResponseGenerator(tokenGenerator, TspAlgorithms.Allowed);

			HttpListener listener = new HttpListener();
			listener.Prefixes.Add(prefix);
			listener.Start();
			// Serial numbers restart at one on each start and so repeat across runs, whereas RFC
			// 3161 asks an authority for unique ones.
			long serial = 0;
			new Thread(() =>
			{
				while (listener.IsListening)
				{
					HttpListenerContext context = listener.GetContext();
					try
					{
						if (context.Request.ContentType != "application/timestamp-query")
							throw new ArgumentException("not a time-stamp query");
						MemoryStream body = new MemoryStream();
						context.Request.InputStream.CopyTo(body);
						TimeStampRequest request = new TimeStampRequest(body.ToArray());
						byte[] reply = responseGenerator.Generate(request, BigInteger.ValueOf(Interlocked.Increment(ref serial)), DateTime.UtcNow).GetEncoded();
						context.Response.ContentType = "application/timestamp-reply";
						context.Response.OutputStream.Write(reply, 0, reply.Length);
					}
					catch (Exception)
					{
						context.Response.StatusCode = 400;
					}
					context.Response.Close();
				}
			}) { IsBackground = true }.Start();
			return listener;
		}

		public static void Main(string[] args)
		{
			Start(args[0]);
			Console.WriteLine("Time-stamp authority stand-in listens on " + args[0]);
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
