/*
 * Validation and storage for what the receiver accepts. Each validator returns a fresh list of
 * messages, and the overloads taking contractNoticeUID add the notice check to that same list. The
 * Submit methods keep entities under the Receiver folder through FileFactory.Kept, naming each
 * file by a new receipt code. A bundle's parts are instead kept in the bundle's folder, with one
 * manifest line each, and GenerateReceiptForFinishBundle and EnqueueBundle record a finished
 * bundle. TSAHelper posts an RFC 3161 request to a configured authority, checks the reply against
 * the request and keeps the raw reply as a .tsr file.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Xml;

using Fenlalio.Receiver.Entities.Tsaproxy;

using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;

using Vortal.CommonLibrary.Entities.Vortalreceiver;
using Vortal.CommonLibrary.Helpers;
using Vortal.CommonLibrary.Serialization;
using Vortal.Receiver.Entities.Bid;
using Vortal.Receiver.Entities.Core;

namespace Vortal.Receiver.Entities.Helpers
{
	/// <summary>Validates what the receiver is handed, and keeps it in the receiver's folder. Each validator returns its messages, empty when valid.</summary>
	public static class EntitiesHelper
	{
		/// <summary>
		/// Only the reference is checked here; a null envelope throws instead of producing a
		/// message.
		/// </summary>
		public static List<string> ValidateVortalReceiverBasicInfo(VortalReceiverEnvelope envelope)
		{
			List<string> errors = new List<string>();
			if (String.IsNullOrEmpty(envelope.ProcedureReference))
				errors.Add("ProcedureReference is required.");
			return errors;
		}

		public static List<string> ValidateVortalReceiverBasicInfo(VortalReceiverEnvelope envelope, string contractNoticeUID)
		{
			return ValidateContractNotice(ValidateVortalReceiverBasicInfo(envelope), envelope, contractNoticeUID);
		}

		public static List<string> ValidateVortalReceiverProposalInfo(VortalReceiverEnvelope envelope)
		{
			List<string> errors = new List<string>();
			// Converting to UTC makes Local and Utc deadlines comparable, and ToUniversalTime
			// treats an Unspecified kind as local. A deadline equal to now already counts as
			// passed.
			if (envelope.ProposalDeadline.ToUniversalTime() <= DateTime.UtcNow)
				errors.Add("ProposalDeadline has passed.");
			return errors;
		}

		public static List<string> ValidateVortalReceiverDocuments(VortalReceiverEnvelope envelope)
		{
			return ValidateDocuments(envelope.Documents);
		}

		public static List<string> ValidateVortalReceiverRoles(VortalReceiverEnvelope envelope)
		{
			List<string> errors = new List<string>();
			// Null and empty give the same message. Blanks are checked only when at least one role
			// exists, so the two messages never appear together. A code of only whitespace, such
			// as " ", counts as blank.
			if (envelope.Roles == null || envelope.Roles.Count == 0)
				errors.Add("At least one role is required.");
			else if (envelope.Roles.Exists(String.IsNullOrWhiteSpace))
				errors.Add("A role is blank.");
			return errors;
		}

		public static List<string> ValidateVortalReceiverRoles(VortalReceiverEnvelope envelope, string contractNoticeUID)
		{
			return ValidateContractNotice(ValidateVortalReceiverRoles(envelope), envelope, contractNoticeUID);
		}

		private static List<string> ValidateContractNotice(List<string> errors, VortalReceiverEnvelope envelope, string contractNoticeUID)
		{
			// This is an ordinal string comparison, so case and whitespace matter, and null on
			// both sides counts as a match.
			if (envelope.ContractNoticeUID != contractNoticeUID)
				errors.Add("ContractNoticeUID does not match " + contractNoticeUID + ".");
			return errors;
		}

		private static List<string> ValidateDocuments(List<string> documents)
		{
			List<string> errors = new List<string>();
			// A null list is treated as empty, so having no documents is valid. Each name is
			// looked up in the Repository folder, where confirmed uploads land, and each missing
			// document gives one message.
			foreach (string document in documents ?? new List<string>())
				if (!File.Exists(FileFactory.Folder("Repository", document)))
					errors.Add("Document " + document + " is not in the repository.");
			return errors;
		}

		public static ReceiverReceipt SubmitProcedure(VortalReceiverEnvelope envelope)
		{
			// The receipt code is a GUID without hyphens (32 hex digits), and it also names the
			// kept copy, so a receipt leads straight to procedures/<code>.xml.
			ReceiverReceipt receipt = new ReceiverReceipt { ReceiptCode = Guid.NewGuid().ToString("N"), ProcedureReference = envelope.ProcedureReference, GeneratedTime = DateTime.UtcNow };
			File.WriteAllText(FileFactory.Kept("procedures", receipt.ReceiptCode + ".xml"), DeserializeObjects.SerializeObject(envelope));
			return receipt;
		}

		public static List<string> ValidateDocumentReceiverBasicInfo(DocumentReceiver document)
		{
			List<string> errors = new List<string>();
			if (String.IsNullOrEmpty(document.ProcedureReference))
				errors.Add("ProcedureReference is required.");
			if (String.IsNullOrEmpty(document.DocumentReference))
				errors.Add("DocumentReference is required.");
			return errors;
		}

		public static List<string> ValidateDocumentReceiver(DocumentReceiver document)
		{
			return ValidateDocuments(document.Documents);
		}

		/// <summary>Keeps the repository file that docXML names among the submitted documents.</summary>
		public static void SubmitDocumentReceiver(string docXML)
		{
			// docXML is used as the file name in both folders. Overwriting is allowed, so
			// submitting the same document twice keeps one copy, and a missing repository file
			// throws FileNotFoundException.
			File.Copy(FileFactory.Folder("Repository", docXML), FileFactory.Kept("documents", docXML), true);
		}

		public static VortalReceipt SubmitVortalPackage(VortalPackage package)
		{
			// NewReceipt runs first because it sets the receipt and the submission time on the
			// package, so the kept XML carries its own receipt.
			VortalReceipt receipt = NewReceipt(package);
			Write(package, FileFactory.Kept("packages", receipt.ReceiptCode + ".xml"));
			return receipt;
		}

		/// <summary>Keeps the package in its bundle's folder, with a line in bundle.manifest, until FinishBundle.</summary>
		public static VortalReceipt SubmitBundlePart(VortalPackage package)
		{
			VortalReceipt receipt = NewReceipt(package);
			// GetBundlePartDirectory only names the folder, so it is created here before anything
			// is written into it.
			DirectoryInfo bundleDir = FileFactory.GetBundlePartDirectory(package.BundleGuid);
			bundleDir.Create();
			Write(package, Path.Combine(bundleDir.FullName, receipt.ReceiptCode + ".xml"));
			// Each line is reference:receiptCode, such as A:<code>, appended in submission order,
			// so the manifest lists the parts as they arrived.
			File.AppendAllText(Path.Combine(bundleDir.FullName, "bundle.manifest"), package.PackageReference + ":" + receipt.ReceiptCode + Environment.NewLine);
			return receipt;
		}

		/// <summary>
		/// Stores the receipt on the package and copies its time to SubmissionDateTime, so both
		/// hold the same UTC instant.
		/// </summary>
		private static VortalReceipt NewReceipt(VortalPackage package)
		{
			package.Receipt = new VortalReceipt { ReceiptCode = Guid.NewGuid().ToString("N"), PackageReference = package.PackageReference, GeneratedTime = DateTime.UtcNow };
			package.SubmissionDateTime = package.Receipt.GeneratedTime;
			return package.Receipt;
		}

		private static void Write(BaseEntity entity, string path)
		{
			// XmlWriter.Create overwrites an existing file, and disposing the writer flushes it.
			using (XmlWriter writer = XmlWriter.Create(path))
				entity.SerializeToXml(writer);
		}

		public static void GenerateReceiptForFinishBundle(VortalPackage package, string proposal)
		{
			package.Receipt.GeneratedTime = package.SubmissionDateTime;
			Write(package.Receipt, Path.Combine(FileFactory.GetReceiptBundleDir(package.BundleGuid).FullName, proposal + ".xml"));
		}

		/// <summary>Adds the bundle to the queue of finished bundles.</summary>
		public static void EnqueueBundle(string bundleId)
		{
			// An empty folder name puts the queue directly in the Receiver folder. Ids are
			// appended one per line, so finishing the same bundle twice queues it twice.
			File.AppendAllText(FileFactory.Kept("", "bundle.queue"), bundleId + Environment.NewLine);
		}
	}

	public static class TSAHelper
	{
		/// <summary>Asks the provider, whose URL is the setting named providerName, for an RFC 3161 time stamp of the hash.</summary>
		public static RFC3161TSA GenerateRFC3161TimeStamp(string base64Hash, TsaDataTypeEnum dataType, string providerName, out string artifactsPath)
		{
			TimeStampRequestGenerator generator = new TimeStampRequestGenerator();
			// Asks the authority to include its certificate in the token.
			generator.SetCertReq(true);
			// Only SHA1 selects SHA-1; any other value means SHA-256. The nonce is a random 64-bit
			// number, which Validate later requires the reply to echo.
			TimeStampRequest request = generator.Generate(dataType == TsaDataTypeEnum.SHA1 ? TspAlgorithms.Sha1 : TspAlgorithms.Sha256,
				Convert.FromBase64String(base64Hash), new BigInteger(64, new SecureRandom()));

			byte[] reply;
			using (WebClient client = new WebClient())
			{
				client.Headers[HttpRequestHeader.ContentType] = "application/timestamp-query";
				// The provider setting holds the URL. HTTP failures, such as a 400 from the
				// authority, surface as WebException.
				reply = client.UploadData(ConfigurationManager.AppSettings[providerName], request.GetEncoded());
			}
			TimeStampResponse response = new TimeStampResponse(reply);
			// Validate throws TspValidationException when a granted token does not match the
			// request. When the authority refuses, the token is null and the next check reports
			// the status.
			response.Validate(request);
			if (response.TimeStampToken == null)
				throw new TspException("The time-stamp authority refused the request: " + response.GetStatusString());

			// The raw reply, not only the token, is kept under timestamps with a fresh name, and
			// its path goes back to the caller through the out parameter.
			artifactsPath = FileFactory.Kept("timestamps", Guid.NewGuid().ToString("N") + ".tsr");
			File.WriteAllBytes(artifactsPath, reply);
			return new RFC3161TSA
			{
				TimeStampToken = Convert.ToBase64String(response.TimeStampToken.GetEncoded()),
				GenerationTime = response.TimeStampToken.TimeStampInfo.GenTime
			};
		}
	}
}
