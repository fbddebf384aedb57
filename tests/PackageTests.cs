/*
 * Checks package submission. Each package gets a VortalReceipt with a fresh code and, unless it
 * names a bundle, is kept as Receiver/packages/<code>.xml with the receipt inside. Bundle parts
 * wait in Receiver/bundles/<bundle> with a manifest until FinishBundle receives "bundle:<id>" and
 * matching references; it then writes one receipt per part and queues the bundle. A very long
 * receipt goes to the archive instead of the response.
 */
using System;
using System.IO;

using SvcPckDeliveryFileTrans;
using Vortal.CommonLibrary.Serialization;
using Vortal.Receiver.Entities;
using Vortal.Receiver.Entities.Bid;
using Xunit;

[Collection("service")]
public class PackageTests
{
	private readonly Service service;

	public PackageTests(Service service)
	{
		this.service = service;
	}

	/// <summary>
	/// Leaving BundleGuid null makes a standalone package.
	/// </summary>
	private string Upload(string reference, string bundleGuid = null)
	{
		return service.Upload(Service.Xml(new VortalPackage
		{
			PackageReference = reference,
			BundleGuid = bundleGuid,
			PackagePurpose = VortalPackagePurposeEnum.Reply,
			From = new VortalPackageParty { SenderUserCode = "U1", SenderCompanyCode = "C1", ProcedureProfileId = "S-1" },
			DeliverTo = new VortalPackageParty { ProcedureProfileId = "B-1" }
		}));
	}

	private static VortalReceipt Receipt(SubmitProcedureResponse response, string reference)
	{
		// The receipt XML uses BaseEntity's root, so it is read with BaseEntityDeserializer rather
		// than DeserializeObjects.
		VortalReceipt receipt = BaseEntityDeserializer.DeserializeFromXml<VortalReceipt>(response.ReceiptXML);
		Assert.Equal(reference, receipt.PackageReference);
		return receipt;
	}

	[Fact]
	public void PackageGetsReceiptAndIsKeptWithIt()
	{
		string reference = Guid.NewGuid().ToString();
		VortalReceipt receipt = Receipt(service.Client.SubmitFenlalioPackage(Upload(reference)), reference);

		VortalPackage kept = BaseEntityDeserializer.DeserializeFromXml<VortalPackage>(File.ReadAllText(Service.Path("Receiver", "packages", receipt.ReceiptCode + ".xml")));
		Assert.Equal(receipt.ReceiptCode, kept.Receipt.ReceiptCode);
		Assert.Equal("U1", kept.From.SenderUserCode);
		// The category comes first, as Trace.WriteLine(message, category) prints it, followed by
		// the transaction's method call.
		Assert.Contains("BusinessTransaction: SvcPckDeliveryFileTrans.SubmitVortalPackage.DeliverReply | SvcPckDeliveryFileTrans", Service.Log());
	}

	[Fact]
	public void SubmitProcedureWithoutValidationSubmitsThePackage()
	{
		string reference = Guid.NewGuid().ToString();
		VortalReceipt receipt = Receipt(service.Client.SubmitProcedureWithoutValidation(Upload(reference)), reference);
		Assert.True(File.Exists(Service.Path("Receiver", "packages", receipt.ReceiptCode + ".xml")));
	}

	[Fact]
	public void LongReceiptGoesToTheArchive()
	{
		// A reference over 5000 characters makes the receipt long enough that no ReceiptXML comes
		// back, and the receipt is stored in ArchiveFolder under ArchiveIdentifier instead.
		string reference = new string('R', 5000) + Guid.NewGuid();
		SubmitProcedureResponse response = service.Client.SubmitFenlalioPackage(Upload(reference));
		Assert.Null(response.ReceiptXML);
		Assert.Contains(reference, File.ReadAllText(Service.Path("ArchiveFolder", response.ArchiveIdentifier)));
	}

	[Fact]
	public void BundlePartsWaitUntilFinishedAndQueued()
	{
		string bundle = Guid.NewGuid().ToString();
		string first = Receipt(service.Client.SubmitFenlalioPackage(Upload("A", bundle)), "A").ReceiptCode;
		string second = Receipt(service.Client.SubmitFenlalioPackage(Upload("B", bundle)), "B").ReceiptCode;
		// The manifest lists reference:code lines in submission order, and no package file is kept
		// yet.
		Assert.Equal(new[] { "A:" + first, "B:" + second }, File.ReadAllLines(Service.Path("Receiver", "bundles", bundle, "bundle.manifest")));
		Assert.False(File.Exists(Service.Path("Receiver", "packages", first + ".xml")));

		// The argument is bundle:<id> followed by each part's reference after a semicolon; the
		// receipts then appear under bundleReceipts/<bundle>, named by receipt code.
		Assert.True(service.Client.FinishBundle("bundle:" + bundle + ";A;B").Success);
		foreach (string code in new[] { first, second })
			Assert.Equal(code, BaseEntityDeserializer.DeserializeFromXml<VortalReceipt>(File.ReadAllText(Service.Path("Receiver", "bundleReceipts", bundle, code + ".xml"))).ReceiptCode);
		Assert.Contains(bundle, File.ReadAllLines(Service.Path("Receiver", "bundle.queue")));
	}

	[Fact]
	public void FinishBundleRefusesWhatDoesNotMatchTheManifest()
	{
		string bundle = Guid.NewGuid().ToString();
		service.Client.SubmitFenlalioPackage(Upload("A", bundle));
		service.Client.SubmitFenlalioPackage(Upload("B", bundle));

		// Each call fails for a different reason: a part left out, an unknown reference, no id,
		// and an unknown bundle. None of them may queue the bundle.
		Assert.False(service.Client.FinishBundle("bundle:" + bundle + ";A").Success);
		Assert.False(service.Client.FinishBundle("bundle:" + bundle + ";A;C").Success);
		Assert.False(service.Client.FinishBundle("bundle").Success);
		Assert.False(service.Client.FinishBundle("bundle:" + Guid.NewGuid() + ";A").Success);
		string queue = Service.Path("Receiver", "bundle.queue");
		Assert.False(File.Exists(queue) && File.ReadAllText(queue).Contains(bundle));
	}
}
