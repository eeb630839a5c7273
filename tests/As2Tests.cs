/*
 * Tests AS2Receiver and AS2Sender in memory with xUnit. Receive builds a partner's POST with
 * MimeKit from throwaway certificates and runs it through the receiver up to the MDN, and Verify
 * hands that MDN to a sender to check. The tests differ in which certificate signs or encrypts, so
 * success and each kind of failure show in ScanResult and in the receipt.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

using MimeKit;
using MimeKit.Cryptography;
using Xunit;

public class As2Tests
{
	/// <summary>
	/// Static, so the three key pairs are made once and shared by every test; each certificate is
	/// valid for one day from its creation.
	/// </summary>
	static readonly X509Certificate2 Us = NewCert("us"), Partner = NewCert("partner"), Other = NewCert("other");
	static readonly byte[] Edi = Encoding.ASCII.GetBytes("ISA*00~ST*850*0001~");

	static X509Certificate2 NewCert(string name)
	{
		return new CertificateRequest("CN=" + name, RSA.Create(), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));
	}

	static byte[] Bytes(MimeEntity entity, bool contentOnly)
	{
		MemoryStream stream = new MemoryStream();
		entity.WriteTo(new FormatOptions { NewLineFormat = NewLineFormat.Dos }, stream, contentOnly);
		return stream.ToArray();
	}

	// the partner's POST: compressed, signed, encrypted
	static AS2Receiver Receive(X509Certificate2 recipient, X509Certificate2 signer, out MultipartSigned signed)
	{
		Multipart payload = new Multipart("mixed");
		payload.Add(new MimePart("application", "edi-x12") { Content = new MimeContent(new MemoryStream(Edi)) });
		payload.Add(new TextPart("plain") { FileName = "notes.txt", Text = "notes" });
		TemporarySecureMimeContext context = new TemporarySecureMimeContext();
		// Wrapped as compress, then sign, then encrypt, so the receiver must decrypt, check the
		// signature and then decompress; the signed part is handed out so a test can rebuild the
		// MIC over exactly what was signed.
		signed = MultipartSigned.Create(context, new CmsSigner(signer), ApplicationPkcs7Mime.Compress(context, payload));
		MimeEntity body = ApplicationPkcs7Mime.Encrypt(context, new CmsRecipientCollection { new CmsRecipient(recipient) }, signed);
		// The receiver's key is always Us with password pw, whatever recipient is passed, so
		// encrypting to Other leaves the receiver unable to decrypt.
		string pem = Us.ExportCertificatePem() + "\n" + Us.GetRSAPrivateKey().ExportEncryptedPkcs8PrivateKeyPem("pw", new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 1000));
		AS2Receiver receiver = new AS2Receiver();
		// The AS2 headers are followed by the encrypted entity's own MIME headers, while the body
		// is written without them, as an HTTP request splits the two; the options ask for a signed
		// receipt with a SHA-256 MIC.
		receiver.RequestHeaders = "AS2-From: partner\r\nAS2-To: us\r\nMessage-ID: <1@partner>\r\nDisposition-Notification-Options: signed-receipt-protocol=optional, pkcs7-signature; signed-receipt-micalg=optional, sha-256\r\n" + string.Join("\r\n", body.Headers);
		receiver.RequestB = Bytes(body, true);
		receiver.SetCertificate(Encoding.ASCII.GetBytes(pem), "pw");
		receiver.SignerCert = Partner.RawData;
		receiver.IncomingDir = Directory.CreateTempSubdirectory().FullName;
		receiver.ParseRequest();
		receiver.ProcessRequest();
		receiver.CreateMDNReceipt("thanks");
		return receiver;
	}

	static string Verify(AS2Receiver receiver, X509Certificate2 recipient, string mic)
	{
		AS2Sender sender = new AS2Sender();
		sender.RecipientCert = recipient.RawData;
		sender.setOriginalContentMIC = mic;
		sender.SetMDNReceipt(receiver.MDNReceiptHeaders, receiver.MDNReceiptContentB);
		sender.VerifyReceipt();
		return sender.ReceiptMessage;
	}

	[Fact]
	public void ConfigKeepsSettings()
	{
		AS2Receiver receiver = new AS2Receiver();
		AS2Sender sender = new AS2Sender();
		receiver.Config("Timeout=30");
		sender.Config("Timeout=60");
		Assert.Equal("30 60 false false", string.Join(" ", receiver.Config("Timeout"), sender.Config("Timeout"), receiver.Config("GuiAvailable"), sender.Config("GuiAvailable")));
	}

	[Fact]
	public void ReceivesSignedCompressedEncryptedMessage()
	{
		AS2Receiver receiver = Receive(Us, Partner, out _);
		// Of the two MIME parts the first becomes the EDI data, so notes.txt is the one
		// attachment, and attachment 2 lies past the end and gives an empty string.
		Assert.Equal("0 partner us <1@partner> application/edi-x12 cfZLIB 1 text/plain", string.Join(" ", receiver.ScanResult, receiver.AS2From, receiver.AS2To, receiver.MessageID, receiver.EDIType, receiver.CompressionFormat, receiver.AttachmentCount, receiver.AttachmentType(1)));
		Assert.Equal(Edi, File.ReadAllBytes(receiver.EDIFile));
		Assert.Equal("notes", File.ReadAllText(receiver.Attachment(1)));
		Assert.Equal("", receiver.Attachment(2));
	}

	[Fact]
	public void AnswersWithSignedMdn()
	{
		MultipartSigned signed;
		AS2Receiver receiver = Receive(Us, Partner, out signed);
		Assert.Contains("AS2-From: us\r\nAS2-To: partner", receiver.MDNReceiptHeaders);
		Assert.Contains("Original-Message-ID: <1@partner>", receiver.MDNReceiptContent);
		Assert.Contains("; processed\r\n", receiver.MDNReceiptContent);
		// The MIC is SHA-256 over the signed part written with its headers and CRLF line ends,
		// followed by ", sha-256".
		Assert.Equal(Convert.ToBase64String(SHA256.HashData(Bytes(signed[0], false))) + ", sha-256", receiver.MDNMICValue);
	}

	[Fact]
	public void VerifiesPartnerReceipt()
	{
		AS2Receiver receiver = Receive(Us, Partner, out _);
		Assert.Equal("thanks", Verify(receiver, Us, receiver.MDNMICValue));
		Assert.ThrowsAny<Exception>(() => Verify(receiver, Us, "AAAA, sha-256"));
		// The receipt is signed with Us's key, so checking it against Other must fail.
		Assert.ThrowsAny<Exception>(() => Verify(receiver, Other, receiver.MDNMICValue));
	}

	[Fact]
	public void ReportsFailures()
	{
		Assert.Equal(2, Receive(Us, Other, out _).ScanResult);
		AS2Receiver failed = Receive(Other, Partner, out _);
		Assert.Equal(1, failed.ScanResult);
		Assert.Contains("decryption-failed", failed.MDNReceiptContent);
		// An empty expected MIC is passed, so the exception is expected from the decryption-failed
		// disposition the receipt carries.
		Assert.ThrowsAny<Exception>(() => Verify(failed, Us, ""));
	}
}
