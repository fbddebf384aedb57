/*
 * Checks the chunked upload. PrepareToUploadFile gives the internal hash and the next chunk index:
 * 0 for a new file, -1 once it is confirmed. UploadFileChunk appends chunks strictly in order to
 * the file in MagicBucket. ConfirmUpload moves the file to Repository when the name gives back the
 * same hash.
 */
using System;
using System.IO;

using SvcPckDeliveryFileTrans;
using Vortal.Receiver.Entities.Core;
using Xunit;

[Collection("service")]
public class UploadTests
{
	private readonly Service service;

	public UploadTests(Service service)
	{
		this.service = service;
	}

	[Fact]
	public void FileOfSeveralChunksIsUploadedAndConfirmed()
	{
		// Two full chunks plus 100 bytes make three chunks, the last one short.
		byte[] content = new byte[Service.ChunkSize * 2 + 100];
		new Random().NextBytes(content);
		string md5 = Service.Md5(content), name = Guid.NewGuid() + ".bin";

		PrepareToUploadFileResponse prepared = service.Client.PrepareToUploadFile(md5, name);
		string hash = prepared.InternalHash;
		Assert.Equal(0, prepared.NextChunkIndex);
		// The internal hash is FileFactory's MD5 of the content MD5 followed by the name, and
		// preparing creates an empty file under that name in MagicBucket.
		Assert.Equal(FileFactory.GetMd5HashFromFileAndName(md5, name), hash);
		Assert.Equal(0, new FileInfo(Service.Path("MagicBucket", hash)).Length);

		for (int index = 0; index < 3; index++)
		{
			byte[] chunk = Service.Chunk(content, index);
			Assert.True(service.Client.UploadFileChunk(hash, index, chunk, chunk.Length).Success);
			Assert.Equal(index + 1, service.Client.PrepareToUploadFile(md5, name).NextChunkIndex);
		}

		ConfirmUploadResponse confirmed = service.Client.ConfirmUpload(hash, name);
		Assert.True(confirmed.Confirmed);
		Assert.Equal(hash, confirmed.FileInternalHash);
		Assert.Equal(content, File.ReadAllBytes(Service.Path("Repository", hash)));
		Assert.False(File.Exists(Service.Path("MagicBucket", hash)));
		// After confirmation, preparing again reports -1, and confirming again still succeeds with
		// the same hash.
		Assert.Equal(-1, service.Client.PrepareToUploadFile(md5, name).NextChunkIndex);
		ConfirmUploadResponse again = service.Client.ConfirmUpload(hash, name);
		Assert.True(again.Confirmed);
		Assert.Equal(hash, again.FileInternalHash);

		string log = Service.Log();
		Assert.Contains(name + ":" + md5 + " : PrepareToUploadFile", log);
		Assert.Contains(hash + " : ConfirmUpload", log);
		Assert.Contains("BusinessTransaction: SvcPckDeliveryFileTrans.PrepareToUploadFile |", log);
		Assert.Contains("BusinessTransaction: SvcPckDeliveryFileTrans.ConfirmUpload |", log);
	}

	[Fact]
	public void ChunkOutOfTurnOrOfUnknownFileIsRefused()
	{
		string hash = service.Client.PrepareToUploadFile(Service.Md5(new byte[10]), Guid.NewGuid() + ".bin").InternalHash;
		Assert.True(service.Client.UploadFileChunk(hash, 0, new byte[10], 10).Success);

		// Index 0 sent again after one chunk is refused without writing, so the file stays at 10
		// bytes.
		UploadFileChunkResponse outOfTurn = service.Client.UploadFileChunk(hash, 0, new byte[10], 10);
		Assert.False(outOfTurn.Success);
		Assert.Equal(UploadFileChunkResponse.ErrorType.InvalidChunk, outOfTurn.Error);
		Assert.Equal(10, new FileInfo(Service.Path("MagicBucket", hash)).Length);

		Assert.Equal(UploadFileChunkResponse.ErrorType.FileNotFound, service.Client.UploadFileChunk("unknown", 0, new byte[1], 1).Error);
	}

	[Fact]
	public void ConfirmRefusesWrongNameAndUnknownFile()
	{
		string hash = service.Client.PrepareToUploadFile(Service.Md5(new byte[10]), "right.bin").InternalHash;
		service.Client.UploadFileChunk(hash, 0, new byte[10], 10);

		ConfirmUploadResponse wrongName = service.Client.ConfirmUpload(hash, "wrong.bin");
		Assert.False(wrongName.Confirmed);
		// The wrong name gives a different hash, so confirmation fails with InvalidHash, and the
		// file is no longer in the bucket afterwards.
		Assert.Equal(ConfirmUploadResponse.ConfirmErrorType.InvalidHash, wrongName.Error);
		Assert.False(File.Exists(Service.Path("MagicBucket", hash)));

		Assert.Equal(ConfirmUploadResponse.ConfirmErrorType.FileNotFound, service.Client.ConfirmUpload("unknown", "x").Error);
	}
}
