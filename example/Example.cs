/*
 * Runs in two modes. With seven arguments led by receive, it feeds a saved request (headers, body,
 * certificate file and password, partner certificate, target directory) to AS2Receiver, prints
 * what it found and writes the MDN to mdn.headers and mdn.body. Otherwise it checks a saved MDN
 * (headers, body, recipient certificate, expected MIC) with AS2Sender, exiting 0, or printing the
 * error and exiting 1.
 */
#:project ../src/as2/COM/csharp/as2.csproj
// Does the host's part (EFT Server): see README.md.
using System;
using System.IO;

if (args.Length == 7 && args[0] == "receive")
{
	AS2Receiver receiver = new AS2Receiver();
	receiver.RequestHeaders = File.ReadAllText(args[1]);
	receiver.RequestB = File.ReadAllBytes(args[2]);
	receiver.SetCertificate(File.ReadAllBytes(args[3]), args[4]);
	receiver.SignerCert = File.ReadAllBytes(args[5]);
	receiver.IncomingDir = args[6];
	receiver.ParseRequest();
	receiver.ProcessRequest();
	Console.WriteLine("AS2From: {0}\nAS2To: {1}\nMessageID: {2}\nEDIType: {3}\nEDIFile: {4}", receiver.AS2From, receiver.AS2To, receiver.MessageID, receiver.EDIType, receiver.EDIFile);
	for (int i = 1; i <= receiver.AttachmentCount; i++)
	{
		Console.WriteLine("Attachment: {0} ({1})", receiver.Attachment(i), receiver.AttachmentType(i));
	}
	receiver.CreateMDNReceipt("Received " + receiver.MessageID);
	Console.WriteLine("CompressionFormat: {0}\nScanResult: {1}\nMDNTo: {2}\nReceiptDeliveryOption: {3}\nMDNMICValue: {4}", receiver.CompressionFormat, receiver.ScanResult, receiver.MDNTo, receiver.ReceiptDeliveryOption, receiver.MDNMICValue);
	File.WriteAllText("mdn.headers", receiver.MDNReceiptHeaders);
	File.WriteAllBytes("mdn.body", receiver.MDNReceiptContentB);
	new AS2Cleaner();
	return 0;
}
// Any other argument list lands here and args[0] is ignored; with fewer than five arguments the
// indexing throws inside the try, so the program prints the error and exits 1.
AS2Sender sender = new AS2Sender();
try
{
	sender.RecipientCert = File.ReadAllBytes(args[3]);
	sender.setOriginalContentMIC = args[4];
	sender.SetMDNReceipt(File.ReadAllText(args[1]), File.ReadAllBytes(args[2]));
	sender.VerifyReceipt();
}
catch (Exception e)
{
	Console.Error.WriteLine(e.Message);
	return 1;
}
Console.WriteLine(sender.ReceiptMessage);
return 0;
