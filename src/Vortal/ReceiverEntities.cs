/*
 * Receipt and package entities, which serialize through BaseEntity with their full type names as
 * root, and FileFactory, which maps configured folder settings to paths and computes the MD5
 * hashes that name uploads. An upload's internal hash is the MD5 of the client's content MD5
 * joined with the file name. The file keeps that name first in MagicBucket, then in Repository
 * after MoveFileFromBucketToRepository.
 */
using System;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Text;

using Vortal.CommonLibrary.Serialization;

namespace Vortal.Receiver.Entities
{
	public class VortalReceipt : BaseEntity
	{
		public string ReceiptCode { get; set; }
		public string PackageReference { get; set; }
		public DateTime GeneratedTime { get; set; }
	}
}

namespace Vortal.Receiver.Entities.Bid
{
	public enum VortalPackagePurposeEnum { Negotiation, Reply, RemoveReply }

	public class VortalPackageParty
	{
		public string SenderUserCode { get; set; }
		public string SenderCompanyCode { get; set; }
		public string ProcedureProfileId { get; set; }
	}

	public class VortalPackage : BaseEntity
	{
		public string PackageReference { get; set; }
		public string BundleGuid { get; set; }
		public VortalPackagePurposeEnum PackagePurpose { get; set; }
		public VortalPackageParty From { get; set; }
		public VortalPackageParty DeliverTo { get; set; }
		public DateTime SubmissionDateTime { get; set; }
		public VortalReceipt Receipt { get; set; }
	}
}

namespace Vortal.Receiver.Entities.Core
{
	public static class FileFactory
	{
		internal static string Folder(string setting, params string[] parts)
		{
			// Parts such as ("bundles", id) give <setting folder>/bundles/<id>; a rooted part
			// would replace everything before it.
			return Path.Combine(ConfigurationManager.AppSettings[setting], Path.Combine(parts));
		}

		/// <summary>A path in a folder of the receiver's, which is created if missing.</summary>
		internal static string Kept(string folder, string name)
		{
			// CreateDirectory returns the folder whether or not it already existed, so callers can
			// write to the path at once.
			return Path.Combine(Directory.CreateDirectory(Folder("Receiver", folder)).FullName, name);
		}

		/// <summary>MD5 of the content as lower-case hex, as md5sum prints it.</summary>
		public static string GetMd5HashFromFile(FileInfo file)
		{
			using (FileStream stream = file.OpenRead())
				return Hex(MD5.Create().ComputeHash(stream));
		}

		public static string GetMd5HashFromFileAndName(string md5, string fileName)
		{
			// Hashes the UTF-8 text of the md5 string followed directly by the name, with no
			// separator, so the same content under another name gets another internal hash.
			return Hex(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(md5 + fileName)));
		}

		private static string Hex(byte[] hash)
		{
			// BitConverter gives pairs such as "0A-1B"; removing the hyphens and lowering the case
			// yields 32 hex digits for MD5.
			return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
		}

		public static void MoveFileFromBucketToRepository(string internalHash)
		{
			// File.Move throws if the bucket lacks the file or the repository already holds that
			// hash.
			File.Move(Folder("MagicBucket", internalHash), Folder("Repository", internalHash));
		}

		/// <summary>Where a bundle's parts wait for FinishBundle; not created here.</summary>
		public static DirectoryInfo GetBundlePartDirectory(string bundleId)
		{
			return new DirectoryInfo(Folder("Receiver", "bundles", bundleId));
		}

		public static DirectoryInfo GetReceiptBundleDir(string bundleId)
		{
			// Unlike GetBundlePartDirectory, this creates the folder.
			return Directory.CreateDirectory(Folder("Receiver", "bundleReceipts", bundleId));
		}
	}
}
