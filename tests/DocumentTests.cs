/*
 * Checks that a submitted document is copied into Receiver/documents only when it is valid. Each
 * test uploads a DocumentReceiver whose list names an uploaded file, then submits the returned
 * name. A failed submission keeps nothing and adds one "Errors found" entry to the log.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Vortal.CommonLibrary.Entities.Vortalreceiver;
using Xunit;

[Collection("service")]
public class DocumentTests
{
	private readonly Service service;

	public DocumentTests(Service service)
	{
		this.service = service;
	}

	private string Upload(string procedureReference, string file)
	{
		return service.Upload(Service.Xml(new DocumentReceiver { ProcedureReference = procedureReference, DocumentReference = "D-1", Documents = new List<string> { file } }));
	}

	[Fact]
	public void ValidDocumentIsKept()
	{
		string document = Upload("P-1", service.Upload("clarification " + Guid.NewGuid()));
		service.Client.SubmitDocument(document);
		Assert.True(File.Exists(Service.Path("Receiver", "documents", document)));
	}

	[Fact]
	public void InvalidDocumentIsNotKeptAndItsErrorsAreLogged()
	{
		// One document lacks its procedure reference and one names a file never uploaded.
		// Splitting the log on "Errors found" before and after each submission shows exactly one
		// new entry.
		foreach (string document in new[] { Upload(null, service.Upload("clarification")), Upload("P-1", "missing" + Guid.NewGuid()) })
		{
			int logged = Service.Log().Split(new[] { "Errors found" }, StringSplitOptions.None).Length;
			service.Client.SubmitDocument(document);
			Assert.False(File.Exists(Service.Path("Receiver", "documents", document)));
			Assert.Equal(logged + 1, Service.Log().Split(new[] { "Errors found" }, StringSplitOptions.None).Length);
		}
	}
}
