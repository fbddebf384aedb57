/*
 * Checks envelope submission. A valid VortalReceiverEnvelope, uploaded as XML with
 * DeserializeObjects' default root, gets a ReceiverReceipt and a kept copy under
 * Receiver/procedures. An invalid envelope gets error messages and no receipt. The last test calls
 * the role validators directly to pin down their messages and the order of their checks.
 */
using System;
using System.Collections.Generic;
using System.IO;

using SvcPckDeliveryFileTrans;
using Vortal.CommonLibrary.Entities.Vortalreceiver;
using Vortal.CommonLibrary.Helpers;
using Vortal.Receiver.Entities.Helpers;
using Xunit;

[Collection("service")]
public class ProcedureTests
{
	private readonly Service service;

	public ProcedureTests(Service service)
	{
		this.service = service;
	}

	private VortalReceiverEnvelope Envelope()
	{
		// Valid by default: a deadline a day ahead, one uploaded document, one role, and the
		// contract notice CN-1 that the tests pass.
		return new VortalReceiverEnvelope
		{
			ProcedureReference = "P-1",
			ContractNoticeUID = "CN-1",
			ProposalDeadline = DateTime.UtcNow.AddDays(1),
			Documents = new List<string> { service.Upload("tender document") },
			Roles = new List<string> { "U1" }
		};
	}

	private string Upload(VortalReceiverEnvelope envelope)
	{
		return service.Upload(DeserializeObjects.SerializeObject(envelope));
	}

	private static ReceiverReceipt Receipt(SubmitProcedureResponse response)
	{
		Assert.Empty(response.Errors);
		// The receipt uses the default root, so it is read with DeserializeObjects; the new
		// instance only names the type.
		ReceiverReceipt receipt = (ReceiverReceipt)DeserializeObjects.GetDeserializeObjectsFromString(new ReceiverReceipt(), response.ReceiptXML);
		Assert.Equal("P-1", receipt.ProcedureReference);
		Assert.True(File.Exists(Service.Path("Receiver", "procedures", receipt.ReceiptCode + ".xml")));
		return receipt;
	}

	[Fact]
	public void ValidEnvelopeGetsReceiptAndIsKept()
	{
		ReceiverReceipt receipt = Receipt(service.Client.SubmitProcedure(Upload(Envelope())));
		Assert.True(DateTime.UtcNow - receipt.GeneratedTime.ToUniversalTime() < TimeSpan.FromMinutes(1));
	}

	[Theory]
	[InlineData("reference", "ProcedureReference is required.")]
	[InlineData("document", "is not in the repository.")]
	[InlineData("deadline", "ProposalDeadline has passed.")]
	[InlineData("roles", "At least one role is required.")]
	public void InvalidEnvelopeGetsErrorAndNoReceipt(string fault, string error)
	{
		VortalReceiverEnvelope envelope = Envelope();
		if (fault == "reference") envelope.ProcedureReference = null;
		if (fault == "document") envelope.Documents.Add("missing");
		if (fault == "deadline") envelope.ProposalDeadline = DateTime.UtcNow.AddDays(-1);
		if (fault == "roles") envelope.Roles.Clear();

		SubmitProcedureResponse response = service.Client.SubmitProcedure(Upload(envelope));
		// Other messages may come alongside, so only one is required to end with the expected
		// text. EndsWith is used because the document message begins with the document's name.
		Assert.Contains(response.Errors, message => message.EndsWith(error));
		Assert.Null(response.ReceiptXML);
	}

	[Fact]
	public void EnvelopeMustBelongToTheContractNotice()
	{
		string envelope = Upload(Envelope());
		Receipt(service.Client.SubmitProcedureEnvelope(envelope, "CN-1"));

		// The same uploaded envelope under another notice gets only the mismatch message.
		SubmitProcedureResponse other = service.Client.SubmitProcedureEnvelope(envelope, "CN-2");
		Assert.Equal(new[] { "ContractNoticeUID does not match CN-2." }, other.Errors);
		Assert.Null(other.ReceiptXML);
	}

	[Fact]
	public void RolesNeedOneAndNoneBlank()
	{
		VortalReceiverEnvelope envelope = new VortalReceiverEnvelope { ContractNoticeUID = "CN-1", Roles = new List<string>() };
		// Empty roles give only the count message. A blank role is reported only once some role
		// exists, and a matching notice adds no message.
		Assert.Equal(new[] { "At least one role is required." }, EntitiesHelper.ValidateVortalReceiverRoles(envelope));
		envelope.Roles.AddRange(new[] { "U1", " " });
		Assert.Equal(new[] { "A role is blank." }, EntitiesHelper.ValidateVortalReceiverRoles(envelope, "CN-1"));
		envelope.Roles.RemoveAt(1);
		Assert.Empty(EntitiesHelper.ValidateVortalReceiverRoles(envelope, "CN-1"));
		Assert.Equal(new[] { "ContractNoticeUID does not match CN-2." }, EntitiesHelper.ValidateVortalReceiverRoles(envelope, "CN-2"));
	}
}
