/*
 * Receives files from WCF clients in chunks, checks and stores them, and submits procedure,
 * package and document XML read back from the stored files. An upload starts with
 * PrepareToUploadFile, which derives an internal hash from the client MD5 and the file name and
 * reports the next chunk to send. UploadFileChunk appends chunks to a file of that name in the
 * bucket folder, and ConfirmUpload re-hashes the finished file and moves it to the repository
 * folder. The submit methods then take that internal hash as their argument, read the file through
 * GetFile and pass the parsed entities to EntitiesHelper. FinishBundle closes a bundle by checking
 * its manifest against the proposal list the client sends, and most public methods also run a
 * BusinessTransaction.
 */
using Microsoft.Practices.EnterpriseLibrary.ExceptionHandling;
using Microsoft.Practices.EnterpriseLibrary.Logging;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

using System.Xml;
using System.ServiceModel;
using System.ServiceModel.Channels;

using Vortal.CommonLibrary.Common;
using Vortal.CommonLibrary.Helpers;
using Vortal.CommonLibrary.Entities;
using Vortal.CommonLibrary.Entities.Vortalreceiver;
using Vortal.CommonLibrary.Serialization;
using Vortal.CommonLibrary.BusinessTransactions;

using Vortal.Receiver.Entities;
using Vortal.Receiver.Entities.Bid;
using Fenlalio.Receiver.Entities.Tsaproxy;
using Vortal.Receiver.Entities.Helpers;
using Vortal.Receiver.Entities.Core;

using System.Security.Cryptography;
using System.Configuration;
using System.Runtime.Remoting.Contexts;

using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Remoting.Messaging;

namespace SvcPckDeliveryFileTrans
{
	/// <summary>
	/// One instance serves the caller whose address it captures, while the folder and size settings
	/// below are static and shared by every instance.
	/// </summary>
	public class SvcPckDeliveryFileTrans : ISvcPckDeliveryFileTrans
	{
		/// <summary>
		/// Client address, used only as a log prefix.
		/// </summary>
		private readonly string ipv4;
		/// <summary>
		/// The static settings below are read once, when the type is first used; a missing folder
		/// key makes DirectoryInfo throw during type initialization, so the service cannot start
		/// without both folder settings.
		/// </summary>
		private static DirectoryInfo magicBucket = new DirectoryInfo(ConfigurationManager.AppSettings["MagicBucket"]);
		private static DirectoryInfo repositoryPath = new DirectoryInfo(ConfigurationManager.AppSettings["Repository"]);
		/// <summary>
		/// Every chunk except the last is expected to be exactly this many bytes, because chunk
		/// indexes are derived from the bucket file length divided by this value.
		/// </summary>
		private static readonly int ChunkSize = Convert.ToInt32(ConfigurationManager.AppSettings["ChunkSize"]);
		/// <summary>
		/// Receipts longer than this many characters are stored in the archive instead of being
		/// returned inline by SubmitFenlalioPackage.
		/// </summary>
		private static readonly int MaxContentDataSize = Convert.ToInt32(ConfigurationManager.AppSettings["MaxContentDataSize"]);
		private static string logCategory = "General";

		/// <summary>
		/// Reads the remote endpoint from OperationContext.Current, so the instance must be created
		/// inside a WCF operation call.
		/// </summary>
		public SvcPckDeliveryFileTrans()
		{
			object remoteEndpoint;
			OperationContext.Current.IncomingMessageProperties.TryGetValue(RemoteEndpointMessageProperty.Name, out remoteEndpoint);
            ipv4 = ((RemoteEndpointMessageProperty)remoteEndpoint).Address;
		}

		/// <summary>
		/// The returned NextChunkIndex tells the client where to resume: -1 means the repository
		/// already holds the file, 0 means a new empty bucket file was created, and any other value
		/// is the count of chunks already in the bucket.
		/// </summary>
		public PrepareToUploadFileResponse PrepareToUploadFile(string md5FileHash, string fileName)
		{
			Logger.Write("\n[" + DateTime.UtcNow.ToShortTimeString() + "] : " + ipv4 + " : " + fileName + ":" + md5FileHash + " : PrepareToUploadFile", logCategory);

			// The internal hash combines the client MD5 with the file name, so one content
			// uploaded under two names gives two separate files.
			string internalHash = FileFactory.GetMd5HashFromFileAndName(md5FileHash, fileName);
			PrepareToUploadFileResponse response = null;

			try
			{
				// The repository is checked first because a confirmed file makes any bucket copy
				// redundant.
				FileInfo file = new FileInfo(repositoryPath.FullName + "\\" + internalHash);
				if (!file.Exists)
				{
					file = new FileInfo(magicBucket.FullName + "\\" + internalHash);
					if (file.Exists)
					{
						// Resume example: with ChunkSize 1000 and a bucket file of 2500 bytes, 2.5
						// rounds up to 3, so the client is told to send chunk 3 next.
						response = new PrepareToUploadFileResponse
						{
							NextChunkIndex = Convert.ToInt32(Math.Ceiling(file.Length / Convert.ToDouble(ChunkSize))),
							InternalHash = internalHash
						};
					}
					else
					{
						// An empty file is created so that the first UploadFileChunk call finds
						// it; that method reports FileNotFound for a name with no bucket file.
						file.Create().Close();
						response = new PrepareToUploadFileResponse
						{
							NextChunkIndex = 0,
							InternalHash = internalHash
						};
					}
				}
				else
				{
					// The file is already stored, so a leftover partial upload of it in the bucket
					// is removed.
					file = new FileInfo(magicBucket.FullName + "\\" + internalHash);
					if (file.Exists) file.Delete();

					response = new PrepareToUploadFileResponse
					{
						NextChunkIndex = -1,
						InternalHash = internalHash
					};
				}
				Logger.Write(" : OK", logCategory);
			}
			catch (Exception e)
			{
				e.Data.Add("md5FileHash", md5FileHash);
				e.Data.Add("fileName", fileName);
				// The exception policy decides whether to rethrow; if it does not, execution
				// continues and response stays null.
				if (ExceptionPolicy.HandleException(e, "Service Layer Policy")) throw;
			}
			/**
			* Transaction
			*/
			const string ctxMethodCall = "SvcPckDeliveryFileTrans.PrepareToUploadFile";
			// The transaction is recorded after the file work under the system user and company,
			// and it runs even when the try block failed and the exception was swallowed.
			using (BusinessTransaction businessTransaction = new BusinessTransaction(ctxMethodCall, new ApplicationInfo
			{
				ClientApplicationName = CommonSettings.ApplicationName,
				ClientApplicationDateTime = DateTime.UtcNow
			}, new SessionInfo
			{
				ResponsibleUser = CommonSettings.SystemUserCode,
				LoggedCompanyCode = CommonSettings.SystemCompanyCode
			}, new ProcessInfo() { }))
			{
				businessTransaction.Execute();
			}

			return response;
		}

		/// <summary>
		/// The chunk is accepted only if it is the next one in sequence, which the method works out
		/// from the current bucket file length, so the client cannot skip or repeat chunks.
		/// </summary>
		public UploadFileChunkResponse UploadFileChunk(string internalHash, int chunkIndex, byte[] chunkData, int dataSize)
		{
			UploadFileChunkResponse response = new UploadFileChunkResponse
			{
				Success = false,
				Error = UploadFileChunkResponse.ErrorType.Unspecified
			};

			FileInfo file;

			string bucketPath;
			try
			{
				// Rejects names that resolve outside the bucket folder, reporting them the same
				// way as a missing file.
				bucketPath = ResolvePathInside(magicBucket, internalHash);
			}
			catch (UnauthorizedAccessException)
			{
				response.Error = UploadFileChunkResponse.ErrorType.FileNotFound;
				return response;
			}

			file = new FileInfo(bucketPath);
			if (!file.Exists)
			{
				response.Error = UploadFileChunkResponse.ErrorType.FileNotFound;

			}
			else
			{
				try
				{
					// FileShare.None gives one writer at a time: a second upload of the same hash
					// fails to open the file with an IOException, which is reported as
					// ConcurrentUpload.
					using (FileStream f = new FileStream(file.FullName, FileMode.Append, FileAccess.Write, FileShare.None))
					{
						// Example: with ChunkSize 1000 and 3000 bytes already written, the
						// expected index is 3; sending chunk 2 or 4 raises the fault below and is
						// reported as InvalidChunk.
						long chunkIndexNeeded = Convert.ToInt64(Math.Ceiling(file.Length / Convert.ToDouble(ChunkSize)));
						if (chunkIndex != chunkIndexNeeded)
							throw new FaultException(new FaultReason("Invalid chunk - chunkIndex(" + chunkIndex + ")" + ((chunkIndex < chunkIndexNeeded) ? " < " : " > ") + "chunkIndexNeeded(" + chunkIndexNeeded + ")"));

						// Only the first dataSize bytes of chunkData are written, so the buffer
						// may be larger than the payload.
						f.Write(chunkData, 0, dataSize);
						f.Close();
					}
					response.Success = true;
					Trace.WriteLine(" : OK");

				}
				catch (FaultException)
				{
					response.Error = UploadFileChunkResponse.ErrorType.InvalidChunk;
				}
				catch (IOException)
				{
					response.Error = UploadFileChunkResponse.ErrorType.ConcurrentUpload;
				}
				catch (Exception)
				{
					response.Error = UploadFileChunkResponse.ErrorType.Unspecified;
				}
			}

			return response;
		}
		
		public string GetFile(string fileHashName)
		{
			// Reads a repository file as text; names that resolve outside the repository raise
			// UnauthorizedAccessException, which the callers handle through their own catch
			// blocks.
			return File.ReadAllText(ResolvePathInside(repositoryPath, fileHashName));
		}

		/// <summary>
		/// Returns the full path of name inside baseDir, or throws if the resolved path escapes
		/// that folder.
		/// </summary>
		private static string ResolvePathInside(DirectoryInfo baseDir, string name)
		{
			// The trailing separator makes the prefix test match whole folder names, so a sibling
			// such as "bucket2" does not pass as inside "bucket".
			string basePath = baseDir.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			// GetFullPath collapses ".." segments before the check; for example, base C:\data\
			// with name "..\x" resolves to C:\x, which fails the prefix test and throws.
			string fullPath = Path.GetFullPath(basePath + name);
			if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
				throw new UnauthorizedAccessException("Access to the requested file is not allowed.");
			return fullPath;
		}

		/// <summary>
		/// Confirmation checks the bucket first and the repository second, so repeating a
		/// confirmation for an already moved file still returns Confirmed with the same hash.
		/// </summary>
		public ConfirmUploadResponse ConfirmUpload(string internalHash, string fileName)
		{ 
			Logger.Write("\n[" + DateTime.UtcNow.ToShortTimeString() + "] : " + ipv4 + " : " + internalHash + " : ConfirmUpload", logCategory);
			/*
			* ValidateHashName && if valid
			* MoveFileFromBucketToRepository
			*/
			bool fileValid = false;
			ConfirmUploadResponse response = null;
			try
			{
				/*
				 * Check if file is missing from the magicBucket.
				 * 
				 * If the file is missing -> If the file is present in the repository, it has already been confirmed and can be returned a positive confirmation.
				 *							 If the file is not in both MagicBucket or Repository, the client is referencing a reference to a non existing/already deleted file. Return negative response.
				 *			  
				 * If the file is present in MagicBucket -> File can be confirmed.
				 */

				FileInfo fileBucket = new FileInfo(ResolvePathInside(magicBucket, internalHash));

				if (!fileBucket.Exists)
				{
					//Attempt to find file into the repository.
					FileInfo fileRepo = new FileInfo(ResolvePathInside(repositoryPath, internalHash));

					if (fileRepo.Exists)
					{
						// File is already present at the repository. It was already submitted by the client.
						// return response with the file internalHash (It is required to update the procedure package xml)
						response = new ConfirmUploadResponse
						{
							Confirmed = true,
							FileInternalHash = internalHash
						};
					}
					else
					{
						// File is not present in magicBucket, nor in the Repository. This is a dangling reference
						// Return negative response
						fileRepo.Delete();
						response = new ConfirmUploadResponse
						{
							Confirmed = false,
							Error = ConfirmUploadResponse.ConfirmErrorType.FileNotFound
						};
					}
				}
				else
				{
					// File is valid. Build internal file hash and validate
					fileValid = (FileFactory.GetMd5HashFromFileAndName(FileFactory.GetMd5HashFromFile(fileBucket), fileName)).Equals(internalHash);
					if (!fileValid)
					{
						// Invalid file. Delete and send negative response.
						fileBucket.Delete();
						response = new ConfirmUploadResponse
						{
							Confirmed = false,
							Error = ConfirmUploadResponse.ConfirmErrorType.InvalidHash
						};
					}
					else
					{
						// File is valid. Store it.
						FileFactory.MoveFileFromBucketToRepository(internalHash);
						response = new ConfirmUploadResponse
						{
							Confirmed = true,
							FileInternalHash = internalHash
						};
					}
				}

			}
			catch
			{
				// Any failure, including a name that resolves outside either folder, becomes an
				// Unspecified negative response rather than a fault.
				response = new ConfirmUploadResponse
				{
					Confirmed = false,
					Error = ConfirmUploadResponse.ConfirmErrorType.Unspecified
				};
			}

			/**
			* Transaction
			*/
			const string ctxMethodCall = "SvcPckDeliveryFileTrans.ConfirmUpload";
			using (BusinessTransaction businessTransaction = new BusinessTransaction(ctxMethodCall, new ApplicationInfo
			{
				ClientApplicationName = CommonSettings.ApplicationName,
				ClientApplicationDateTime = DateTime.UtcNow
			}, new SessionInfo
			{
				ResponsibleUser = CommonSettings.SystemUserCode,
				LoggedCompanyCode = CommonSettings.SystemCompanyCode
			}, new ProcessInfo() { }))
			{
				businessTransaction.Execute();
			}

			return response;
		}

		/// <summary>
		/// entityXML is the repository name of an uploaded file, not the XML itself; the file is
		/// read, parsed as a VortalPackage and submitted either as a bundle part or as a complete
		/// package.
		/// </summary>
		public SubmitProcedureResponse SubmitFenlalioPackage(string entityXML)
		{
			SubmitProcedureResponse response = new SubmitProcedureResponse();

			Logger.Write("File: " + entityXML, logCategory);
			try
			{
				string VortalReceiverString = GetFile(entityXML);
				VortalPackage package = BaseEntityDeserializer.DeserializeFromXml<VortalPackage>(VortalReceiverString);

				/*
				* Check if it is part of a bundle, if so, process proposal and generate a receipt. Do not commit the data yet.
				*/
				if (!String.IsNullOrEmpty(package.BundleGuid))
				{
					VortalReceipt bundleReceipt = EntitiesHelper.SubmitBundlePart(package);
					response.ReceiptXML = VortalReceiptSerialize(bundleReceipt);
				} else{

				VortalReceipt receipt = EntitiesHelper.SubmitVortalPackage(package);
				response.ReceiptXML = VortalReceiptSerialize(receipt);

				}

				// An oversized receipt is stored in the archive under a fresh GUID-based key, and
				// the client gets the archive identifier with ReceiptXML set to null.
				if (response.ReceiptXML.Length > MaxContentDataSize)
				{
					NextWay.Archive.Client.ClientArchive ArchClient = new NextWay.Archive.Client.ClientArchive();
					response.ArchiveIdentifier = ArchClient.StoreNIEData("CommunicationServiceItem." + Guid.NewGuid().ToString(), response.ReceiptXML);
					response.ReceiptXML = null;
				}

				// The transaction is recorded only after a successful submission, using the
				// package sender as session user.
				CallSubmitPackageBT(package);
			}
			catch (Exception e)
			{
				// The exception is logged before the policy runs; if the policy does not rethrow,
				// the client receives the partly filled response.
				e.Data.Add("entityXML", entityXML);
				LogHelper.Instance.Error(e);
				if (ExceptionPolicy.HandleException(e, "Service Layer Policy")) throw;
			}
			return response;
		}

		/// <summary>
		/// contentData carries the bundle id and the proposal codes; the bundle is enqueued only
		/// after the manifest matches those codes and every stored part parses, and Success is left
		/// unset when the bundle folder does not exist.
		/// </summary>
		public FinishBundleResponse FinishBundle(string contentData)
		{
			FinishBundleResponse response = new FinishBundleResponse();
			List<string> proposals = new List<string>();
			// proposals is filled as a side effect of parsing; an empty bundle id means
			// contentData did not have the expected shape.
			string bundleId = ParseBundleContentData(contentData, proposals);
			if (String.IsNullOrEmpty(bundleId))
			{
				response.Success = false;
				return response;
			}
			DirectoryInfo bundleDir = FileFactory.GetBundlePartDirectory(bundleId);
			DirectoryInfo receiptDir = FileFactory.GetReceiptBundleDir(bundleId);

			if (bundleDir != null && bundleDir.Exists)
			{
				if (!ValidateBundle(bundleDir, proposals))
				{
					response.Success = false;
					return response;
				}
				foreach (FileInfo f in bundleDir.EnumerateFiles())
				{
					// The manifest lives in the same folder as the parts and is skipped here;
					// every other file is treated as one stored package.
					if (!f.Name.Contains("bundle.manifest"))
					{
						VortalPackage package;
						XmlReaderSettings readerSettings = new XmlReaderSettings
						{
							ConformanceLevel = ConformanceLevel.Fragment,
							IgnoreWhitespace = true,
							IgnoreComments = true
						};
						using (FileStream fs = new FileStream(f.FullName, FileMode.Open))
						using (XmlReader reader = XmlReader.Create(fs, readerSettings))
						{
							package = new VortalPackage();
							// The file is scanned as an XML fragment, and every element whose name
							// equals the full type name of VortalPackage is deserialized into the
							// same package object.
							while (reader.Read())
							{
								if (reader.Name.Equals(typeof(VortalPackage).ToString())
									&& reader.NodeType == XmlNodeType.Element)
								{
									package.DeserializeFromXml(reader);
								}
							}
							reader.Close();
						}
						if (package != null)
						{
							package.SubmissionDateTime = package.Receipt.GeneratedTime;
							// The part file name without extension is passed as the proposal code
							// for the final receipt.
							string proposal = Path.GetFileNameWithoutExtension(f.FullName);
							EntitiesHelper.GenerateReceiptForFinishBundle(package, proposal);
						}
						else
						{
							response.Success = false;
							return response;
						}

					}
				}
				// Enqueueing runs only after every part produced its receipt; a failure earlier in
				// the loop leaves the bundle not enqueued.
				EntitiesHelper.EnqueueBundle(bundleId);
				response.Success = true;
			}
			return response;
		}

		/// <summary>
		/// Records the submission transaction under a name that depends on the package purpose,
		/// with the package sender as session user and the buyer and supplier procedure profiles as
		/// process codes.
		/// </summary>
		private void CallSubmitPackageBT(VortalPackage entity)
		{
			string ctxMethodCall = null;
			switch (entity.PackagePurpose)
			{
				case VortalPackagePurposeEnum.Negotiation:
					ctxMethodCall = "SvcPckDeliveryFileTrans.SubmitVortalPackage.DeliverNegotiationReply";
					break;
				case VortalPackagePurposeEnum.Reply:
					ctxMethodCall = "SvcPckDeliveryFileTrans.SubmitVortalPackage.DeliverReply";
					break;
				case VortalPackagePurposeEnum.RemoveReply:
					ctxMethodCall = "SvcPckDeliveryFileTrans.SubmitVortalPackage.RemoveBid";
					break;
				default:
					ctxMethodCall = "SvcPckDeliveryFileTrans.SubmitVortalPackage";
					break;
			}

			/**
			* 
			* Transaction
			*/
			using (BusinessTransaction businessTransaction = new BusinessTransaction(ctxMethodCall, new ApplicationInfo
			{
				ClientApplicationName = CommonSettings.ApplicationName,
				ClientApplicationDateTime = DateTime.UtcNow
			}, new SessionInfo
			{
				ResponsibleUser = entity.From.SenderUserCode,
				LoggedCompanyCode = entity.From.SenderCompanyCode
			}, new ProcessInfo
			{
				ProcessCodeBuyerSide = entity.DeliverTo.ProcedureProfileId,
				ProcessCodeSupplierSide = entity.From.ProcedureProfileId,
				DocumentIdentifier = entity.PackageReference,
				DocumentType = "ProcedureReply"
			}))
			{
				businessTransaction.Execute();
			}
		}

		/// <summary>
		/// Validates fully with no contract notice.
		/// </summary>
		public SubmitProcedureResponse SubmitProcedure(string entityXML)
		{
			return SubmitProcedure(entityXML, true, "");
		}

		/// <summary>
		/// Validates fully and checks the envelope against the given contract notice.
		/// </summary>
		public SubmitProcedureResponse SubmitProcedureEnvelope(string entityXML, string contractNoticeUID)
        {
			return SubmitProcedure(entityXML, true, contractNoticeUID);
		}

        /// <summary>
        /// Despite the name, this takes the VortalPackage path rather than the envelope validation
        /// in SubmitProcedure.
        /// </summary>
        public SubmitProcedureResponse SubmitProcedureWithoutValidation(string entityXML)
        {
			return SubmitFenlalioPackage(entityXML);
        }

        /// <summary>
        /// Runs basic, proposal, document and role checks in order and submits only if each stage
        /// passes; with validateProcedureInfo false every stage proceeds regardless and the role
        /// check is skipped.
        /// </summary>
        public SubmitProcedureResponse SubmitProcedure(string entityXML, bool validateProcedureInfo, string contractNoticeUID)
		{
			Logger.Write("File: " + entityXML, logCategory);
			SubmitProcedureResponse response = new SubmitProcedureResponse();

			/**
			* Transaction
			*/
			const string ctxMethodCall = "SvcPckDeliveryFileTrans.SubmitProcedure";
			using (BusinessTransaction businessTransaction = new BusinessTransaction(ctxMethodCall, new ApplicationInfo
			{
				ClientApplicationName = CommonSettings.ApplicationName,
				ClientApplicationDateTime = DateTime.UtcNow
			}, new SessionInfo
			{
				ResponsibleUser = CommonSettings.SystemUserCode,
				LoggedCompanyCode = CommonSettings.SystemCompanyCode
			}, new ProcessInfo() { }))
			{
				try
				{
					string entityReceiverString = GetFile(entityXML);

					VortalReceiverEnvelope entityReceiver = new VortalReceiverEnvelope();
					entityReceiver = (VortalReceiverEnvelope)Vortal.CommonLibrary.Helpers.DeserializeObjects.GetDeserializeObjectsFromString(entityReceiver, entityReceiverString);

					// A non-empty contractNoticeUID switches to the overloads that also check
					// against that notice.
					if (contractNoticeUID.Length > 0)
						response.Errors = EntitiesHelper.ValidateVortalReceiverBasicInfo(entityReceiver, contractNoticeUID);
					else response.Errors = EntitiesHelper.ValidateVortalReceiverBasicInfo(entityReceiver);

					if (((response.Errors.Count == 0) || (!validateProcedureInfo)))
					{
						// response.Errors is reassigned at each stage, so the returned list holds
						// the errors of the last stage that ran, with document errors appended to
						// the proposal errors.
						response.Errors = EntitiesHelper.ValidateVortalReceiverProposalInfo(entityReceiver);
						List<string> docErrors = EntitiesHelper.ValidateVortalReceiverDocuments(entityReceiver);
						foreach (string docError in docErrors)
							response.Errors.Add(docError);

						if (((response.Errors.Count == 0) || (!validateProcedureInfo)))
						{
							if (validateProcedureInfo && contractNoticeUID.Length > 0)
								response.Errors = EntitiesHelper.ValidateVortalReceiverRoles(entityReceiver, contractNoticeUID);
							else if(validateProcedureInfo)
								response.Errors = EntitiesHelper.ValidateVortalReceiverRoles(entityReceiver);

							if (((response.Errors.Count == 0) || (!validateProcedureInfo)))
							{
								// The receipt is serialized with the shared helper, unlike the
								// VortalReceipt path, which uses VortalReceiptSerialize.
								ReceiverReceipt receipt = EntitiesHelper.SubmitProcedure(entityReceiver);
								response.ReceiptXML = Vortal.CommonLibrary.Helpers.DeserializeObjects.SerializeObject(receipt);
							}
						}
					}

					if (response.Errors.Count != 0)
                    {
						Logger.Write("Errors found: " + String.Join("; ", response.Errors), logCategory);
					}
				}
				catch (Exception e)
				{
					e.Data.Add("entityXML", entityXML);
					if (ExceptionPolicy.HandleException(e, "Service Layer Policy")) throw;
				}
			}				
			return response;
		}

		/// <summary>
		/// Reads a document file by its repository name, validates it and submits it; the method
		/// returns nothing, so validation errors only reach the log.
		/// </summary>
		public void SubmitDocument(string docXML)
		{
			Logger.Write("File: " + docXML, logCategory);
			SubmitProcedureResponse response = new SubmitProcedureResponse();

			/**
			* Transaction
			*/
			const string ctxMethodCall = "SvcPckDeliveryFileTrans.SubmitDocument";
			using (BusinessTransaction businessTransaction = new BusinessTransaction(ctxMethodCall, new ApplicationInfo
			{
				ClientApplicationName = CommonSettings.ApplicationName,
				ClientApplicationDateTime = DateTime.UtcNow
			}, new SessionInfo
			{
				ResponsibleUser = CommonSettings.SystemUserCode,
				LoggedCompanyCode = CommonSettings.SystemCompanyCode
			}, new ProcessInfo() { }))
			{
				try
				{
					string documentReceiverString = GetFile(docXML);

					DocumentReceiver documentReceiver = new DocumentReceiver();
					XmlReaderSettings readerSettings = new XmlReaderSettings
					{
						ConformanceLevel = ConformanceLevel.Fragment,
						IgnoreWhitespace = true,
						IgnoreComments = true
					};

					using (StringReader sr = new StringReader(documentReceiverString))
					using (XmlReader reader = XmlReader.Create(sr, readerSettings))
					{
						while (reader.Read())
						{
							// Matches elements by the full type name of DocumentReceiver, and each
							// match deserializes into the same object.
							if (reader.Name.Equals(typeof(DocumentReceiver).ToString())
								&& reader.NodeType == XmlNodeType.Element)
							{
								documentReceiver.DeserializeFromXml(reader);
							}
						}
						reader.Close();
					}

					response.Errors = EntitiesHelper.ValidateDocumentReceiverBasicInfo(documentReceiver);

					if (response.Errors.Count == 0)
					{
						response.Errors = EntitiesHelper.ValidateDocumentReceiver(documentReceiver);

						if (response.Errors.Count == 0)
							EntitiesHelper.SubmitDocumentReceiver(docXML);
					}

					if (response.Errors.Count != 0)
					{
						Logger.Write("Errors found: " + String.Join("; ", response.Errors), logCategory);
					}
				}
				catch (Exception e)
				{
					e.Data.Add("documentXML", docXML);
					if (ExceptionPolicy.HandleException(e, "Service Layer Policy")) throw;
				}
			}
		}

		/// <summary>
		/// The writer is disposed before reading so all output is flushed, then the stream is
		/// rewound and read back; StreamReader detects the encoding from any byte order mark at the
		/// start.
		/// </summary>
		private string VortalReceiptSerialize(VortalReceipt entity)
		{
			string returnValue = "";
			using (MemoryStream memStream = new MemoryStream())
			{
				using (XmlWriter wrtr = XmlWriter.Create(memStream))
				{
					entity.SerializeToXml(wrtr);
					wrtr.Flush();
				}
				using (StreamReader reader = new StreamReader(memStream))
					{
						memStream.Seek(0, SeekOrigin.Begin);
						returnValue = reader.ReadToEnd();
					}
			}
			return returnValue;
		}

		/// <summary>
		/// Same buffer-and-rewind technique as VortalReceiptSerialize, applied to a package.
		/// </summary>
		private string VortalPackageSerialize(VortalPackage entity)
		{
			string returnValue = "";
			using (MemoryStream memStream = new MemoryStream())
			{
				using (XmlWriter wrtr = XmlWriter.Create(memStream))
				{
					entity.SerializeToXml(wrtr);
					wrtr.Flush();
				}
				using (StreamReader reader = new StreamReader(memStream))
				{
					memStream.Seek(0, SeekOrigin.Begin);
					returnValue = reader.ReadToEnd();

				}
			}
			return returnValue;
		}

		/// <summary>
		/// Hashes the given text with SHA-1 over its UTF-8 bytes, Base64-encodes the hash and
		/// requests an RFC 3161 timestamp for it from the configured provider.
		/// </summary>
		public RFC3161TSA GenerateTimestampFromData(string data)
		{
			RFC3161TSA result = null;
			string hashData = "";
			string providerName = "";
			/**
			* Transaction
			*/
			const string ctxMethodCall = "SvcPckDeliveryFileTrans.GenerateTimestampFromData";
			using (BusinessTransaction businessTransaction = new BusinessTransaction(ctxMethodCall, new ApplicationInfo
			{
				ClientApplicationName = CommonSettings.ApplicationName,
				ClientApplicationDateTime = DateTime.UtcNow
			}, new SessionInfo
			{
				ResponsibleUser = CommonSettings.SystemUserCode,
				LoggedCompanyCode = CommonSettings.SystemCompanyCode
			}, new ProcessInfo() { }))
			{
				try
				{
					//convert string(document) to SHA1 
					SHA1 sha1 = SHA1.Create();
					hashData = System.Convert.ToBase64String(sha1.ComputeHash(System.Text.Encoding.UTF8.GetBytes(data)));
					//get TSA provider name
					providerName = ConfigurationManager.AppSettings["Provider"];

					string artifactsPath = null;
					//make timestamp
					result = TSAHelper.GenerateRFC3161TimeStamp(hashData, TsaDataTypeEnum.SHA1, providerName, out artifactsPath);
				}
				catch (Exception e)
				{
					e.Data.Add("hashData", hashData);
					e.Data.Add("providerName", providerName);
					if (ExceptionPolicy.HandleException(e, "Service Layer Policy")) throw;
				}
			}
			return result;
		}

		/// <summary>
		/// Unlike GenerateTimestampFromData, the input is passed on unchanged and declared as a
		/// SHA-256 hash, so the caller must supply the hash in the form TSAHelper expects.
		/// </summary>
		public RFC3161TSA GenerateTimestampFromHash(string data)
		{
			RFC3161TSA result = null;
			string providerName = "";
			/**
			* Transaction
			*/
			const string ctxMethodCall = "SvcPckDeliveryFileTrans.GenerateTimestampFromHash";
			using (BusinessTransaction businessTransaction = new BusinessTransaction(ctxMethodCall, new ApplicationInfo
			{
				ClientApplicationName = CommonSettings.ApplicationName,
				ClientApplicationDateTime = DateTime.UtcNow
			}, new SessionInfo
			{
				ResponsibleUser = CommonSettings.SystemUserCode,
				LoggedCompanyCode = CommonSettings.SystemCompanyCode
			}, new ProcessInfo() { }))
			{
				try
				{
					//get TSA provider name
					providerName = ConfigurationManager.AppSettings["Provider"];

					string artifactsPath = null;
					//make timestamp
					result = TSAHelper.GenerateRFC3161TimeStamp(data, TsaDataTypeEnum.SHA256, providerName, out artifactsPath);
				}
				catch (Exception e)
				{
					e.Data.Add("data", data);
					e.Data.Add("providerName", providerName);
					if (ExceptionPolicy.HandleException(e, "Service Layer Policy")) throw;
				}
			}
			return result;
		}
		/// <summary>
		/// Each manifest line must be "proposalCode:receiptCode"; the line count must equal the
		/// number of proposals, every code must be in the list, and each receiptCode.xml must exist
		/// and be non-empty. A manifest with no lines skips these checks and passes, while a
		/// missing manifest fails.
		/// </summary>
		private bool ValidateBundle(DirectoryInfo bundleDir, List<string> proposals)
		{
			List<FileInfo> receivedFiles = new List<FileInfo>();
			FileInfo receivedManifest = new FileInfo(bundleDir.FullName + "\\bundle.manifest");

			if (receivedManifest.Exists)
			{
				string[] lines = File.ReadAllLines(receivedManifest.FullName);
				if (lines != null && lines.Length > 0)
				{
					if (proposals.Count != lines.Length) return false;
					foreach (string line in lines)
					{
						string[] manifestFields = line.Split(':');
						if (manifestFields != null && manifestFields.Length == 2)
						{
							string manifestProposalCode = manifestFields[0];
							string manifestPackageReceiptCode = manifestFields[1];
							if (!proposals.Contains(manifestProposalCode)) return false;
							FileInfo receivedPackage = new FileInfo(bundleDir.FullName + "\\" + manifestPackageReceiptCode + ".xml");
							if (!receivedPackage.Exists) return false;
							if (receivedPackage.Length == 0) return false;

						}
						else return false;
					}
				}
			}
			else return false;

			return true;
		}
		/// <summary>
		/// Expects exactly one colon and at least one semicolon after it; for example "B:abc;p1;p2"
		/// gives bundle id "abc" and adds "p1" and "p2" to proposals, while any other shape returns
		/// an empty string and adds nothing.
		/// </summary>
		private string ParseBundleContentData(string contentData, List<string> proposals)
		{
			string bundleData = string.Empty;
			string[] tokens = contentData.Split(':');
			if (tokens != null && tokens.Length == 2)
			{
				string[] propInfo = tokens[1].Split(';');
				if (propInfo != null && propInfo.Length > 1)
				{
					bundleData = propInfo[0];
					for (int index = 1; index < propInfo.Length; index++)
					{
						proposals.Add(propInfo[index]);
					}
				}

			}
			return bundleData;
		}
	}
}
