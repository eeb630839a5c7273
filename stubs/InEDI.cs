// Stand-in for /n software IP*Works! EDI (nsoftware.InEDI), not the real component: the members
// as2.cs calls, handing MIME and S/MIME to MimeKit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

using MimeKit;
using MimeKit.Cryptography;
using MimeKit.Utils;

namespace nsoftware.InEDI
{
	public enum CertStoreTypes
	{
		cstPEMKeyBlob,
	}

	public class Certificate
	{
		internal X509Certificate2 m_cert;

		/// <summary>
		/// The stub ignores storeType and subject and always reads the blob as one PEM certificate
		/// with its private key; in the real component the subject selects which certificate of the
		/// store is loaded.
		/// </summary>
		public Certificate(CertStoreTypes storeType, byte[] pemBlob, string password, string subject)
		{
			string pem = Encoding.ASCII.GetString(pemBlob);
			m_cert = string.IsNullOrEmpty(password)? X509Certificate2.CreateFromPem(pem, pem) : X509Certificate2.CreateFromEncryptedPem(pem, pem, password);
		}
		public Certificate(byte[] encoded)
		{
			m_cert = X509CertificateLoader.LoadCertificate(encoded);
		}
	}

	public class EDIData
	{
		public string EDIType { get; set; }
		public string Filename { get; set; }
	}

	public class Attachment
	{
		public string ContentType { get; set; }
		public string Filename { get; set; }
	}

	public class Proxy
	{
		public string Server { get; set; }
		public int Port { get; set; }
		public string User { get; set; }
		public string Password { get; set; }
	}

	public class MDNReceipt
	{
		public MDNReceipt(string headers, byte[] content)
		{
			Headers = headers;
			ContentB = content;
		}
		public string Headers { get; }
		public byte[] ContentB { get; }
		public string Content
		{
			get { return Encoding.Latin1.GetString(ContentB); }
		}
		public string MICValue { get; set; }
		public string Message { get; set; }
	}

	public abstract class As2Base
	{
		private Dictionary<string, string> m_config = new Dictionary<string, string>();

		/// <summary>
		/// Stored but never read in this stub, whereas the real components use it as their run-time
		/// license.
		/// </summary>
		public string RuntimeLicense { get; set; }
		public string LogDirectory { get; set; }

		public string Config(string configurationString)
		{
			string[] pair = configurationString.Split('=', 2);
			if (pair.Length == 2)
			{
				m_config[pair[0]] = pair[1];
				return "";
			}
			return m_config.GetValueOrDefault(pair[0], "");
		}

		protected void Log(string line)
		{
			if (LogDirectory != null)
			{
				File.AppendAllText(Path.Combine(LogDirectory, "as2.log"), DateTime.Now + " " + line + "\n");
			}
		}

		protected static MimeEntity Load(string headers, byte[] body)
		{
			return MimeEntity.Load(new MemoryStream(Encoding.Latin1.GetBytes(headers.TrimEnd() + "\r\n\r\n").Concat(body).ToArray()));
		}

		// a bad signature throws
		protected static string Signer(MultipartSigned signed)
		{
			using (TemporarySecureMimeContext context = new TemporarySecureMimeContext())
			{
				return signed.Verify(context).First(s => s.Verify(true)).SignerCertificate.Fingerprint.ToUpperInvariant();
			}
		}
	}

	public class As2receiver : As2Base
	{
		private MimeEntity m_request;
		private string m_mic = "";

		public string RequestHeadersString { get; set; }
		public byte[] RequestB { get; set; }
		public string Request
		{
			set { RequestB = Encoding.Latin1.GetBytes(value); }
		}
		public Certificate Certificate { get; set; }
		public Certificate SignerCert { get; set; }
		public string IncomingDirectory { get; set; }
		public string AS2From
		{
			get { return Header("AS2-From"); }
		}
		public string AS2To
		{
			get { return Header("AS2-To"); }
		}
		public string MessageId
		{
			get { return Header("Message-ID"); }
		}
		public string MDNTo
		{
			get { return Header("Disposition-Notification-To"); }
		}
		public string ReceiptDeliveryOption
		{
			get { return Header("Receipt-Delivery-Option"); }
		}
		public EDIData EDIData { get; } = new EDIData();
		public List<Attachment> Attachments { get; } = new List<Attachment>();
		public CompressionFormats CompressionFormat { get; private set; }
		public int ScanResult { get; private set; }
		public MDNReceipt MDNReceipt { get; private set; }

		public void ParseRequest()
		{
			m_request = Load(RequestHeadersString, RequestB);
		}

		public void ProcessRequest()
		{
			ParseRequest();
			try
			{
				MimeEntity entity = m_request;
				byte[] signedContent = null;
				using (TemporarySecureMimeContext context = new TemporarySecureMimeContext())
				{
					while (entity is ApplicationPkcs7Mime || entity is MultipartSigned)
					{
						ApplicationPkcs7Mime pkcs7 = entity as ApplicationPkcs7Mime;
						if (pkcs7 == null)
						{
							ScanResult = 2;
							string signer = Signer((MultipartSigned)entity);
							if (SignerCert != null && signer != SignerCert.m_cert.Thumbprint)
							{
								throw new CryptographicException("signed by " + signer);
							}
							entity = ((MultipartSigned)entity)[0];
							signedContent = Bytes(entity, false);
						}
						else if (pkcs7.SecureMimeType == SecureMimeType.EnvelopedData)
						{
							ScanResult = 1;
							context.Import(Certificate.m_cert);
							entity = pkcs7.Decrypt(context);
						}
						else
						{
							ScanResult = 3;
							entity = pkcs7.Decompress(context);
							CompressionFormat = CompressionFormats.cfZLIB;
						}
					}
				}
				ScanResult = 3;
				string micalg = Header("Disposition-Notification-Options").ToLowerInvariant().Contains("sha-256")? "sha-256" : "sha1";
				byte[] content = signedContent ?? Bytes(entity, entity == m_request);
				m_mic = Convert.ToBase64String((micalg == "sha1")? SHA1.HashData(content) : SHA256.HashData(content)) + ", " + micalg;
				// the first part is the EDI data, the rest are attachments
				foreach (MimePart part in (entity is Multipart)? (IList<MimeEntity>)entity : new MimeEntity[] { entity })
				{
					string path = Path.Combine(IncomingDirectory ?? "", Path.GetFileName(part.FileName ?? MessageId.Trim('<', '>') + "." + Attachments.Count));
					using (FileStream file = File.Create(path))
					{
						part.Content.DecodeTo(file);
					}
					Attachments.Add(new Attachment { ContentType = part.ContentType.MimeType, Filename = path });
				}
				EDIData.EDIType = Attachments[0].ContentType;
				EDIData.Filename = Attachments[0].Filename;
				Attachments.RemoveAt(0);
				ScanResult = 0;
			}
			catch(Exception) {}
			Log("received " + MessageId + ": ScanResult " + ScanResult);
		}

		public void CreateMDNReceipt(string headers, string disposition, string text)
		{
			MessageDispositionNotification notification = new MessageDispositionNotification();
			notification.Fields.Add("Original-Message-ID", MessageId);
			notification.Fields.Add("Final-Recipient", "rfc822; " + AS2To);
			notification.Fields.Add("Received-Content-MIC", m_mic);
			string[] errors = { "", "/error: decryption-failed", "/error: authentication-failed", "/error: unexpected-processing-error" };
			notification.Fields.Add("Disposition", (disposition != "")? disposition : "automatic-action/MDN-sent-automatically; processed" + errors[ScanResult]);
			MultipartReport report = new MultipartReport("disposition-notification");
			report.Add(new TextPart("plain") { Text = text });
			report.Add(notification);
			MimeEntity body = report;
			if (Certificate != null && Header("Disposition-Notification-Options").Contains("signed-receipt-protocol"))
			{
				using (TemporarySecureMimeContext context = new TemporarySecureMimeContext())
				{
					body = MultipartSigned.Create(context, new CmsSigner(Certificate.m_cert), report);
				}
			}
			MDNReceipt = new MDNReceipt("Content-Type: " + body.Headers["Content-Type"] + "\r\nMIME-Version: 1.0\r\nMessage-ID: <" + MimeUtils.GenerateMessageId() + ">\r\nAS2-From: " + AS2To + "\r\nAS2-To: " + AS2From + "\r\n" + headers, Bytes(body, true));
			MDNReceipt.MICValue = m_mic;
		}

		private string Header(string name)
		{
			return m_request.Headers[name] ?? "";
		}

		private static byte[] Bytes(MimeEntity entity, bool contentOnly)
		{
			MemoryStream stream = new MemoryStream();
			entity.WriteTo(new FormatOptions { NewLineFormat = NewLineFormat.Dos }, stream, contentOnly);
			return stream.ToArray();
		}
	}

	public class As2sender : As2Base
	{
		public string URL { get; set; }
		public string Subject { get; set; }
		public string AS2From { get; set; }
		public string AS2To { get; set; }
		public EDIData EDIData { get; } = new EDIData();
		public CompressionFormats CompressionFormat { get; set; }
		public string EncryptionAlgorithm { get; set; }
		public string SignatureAlgorithm { get; set; }
		public string MDNDeliveryOption { get; set; }
		public string MDNTo { get; set; }
		public string MDNOptions { get; set; }
		public Certificate SigningCert { get; set; }
		public List<Certificate> RecipientCerts { get; } = new List<Certificate>();
		public Proxy Proxy { get; } = new Proxy();
		public string OriginalContentMIC { get; set; }
		public string MessageId { get; } = "<" + Guid.NewGuid().ToString("N") + "@" + Dns.GetHostName() + ">";
		public string LocalHost
		{
			get { return Dns.GetHostName(); }
		}
		public MDNReceipt MDNReceipt { get; set; }

		public void VerifyReceipt()
		{
			MimeEntity entity = Load(MDNReceipt.Headers, MDNReceipt.ContentB);
			MultipartSigned signed = entity as MultipartSigned;
			if (signed != null)
			{
				string signer = Signer(signed);
				if (!RecipientCerts.Exists(c => c.m_cert.Thumbprint == signer))
				{
					throw new CryptographicException("The receipt is signed by " + signer);
				}
				entity = signed[0];
			}
			else if (MDNOptions != null && MDNOptions.Contains("signed-receipt-protocol"))
			{
				throw new CryptographicException("The receipt is not signed");
			}
			MultipartReport report = (MultipartReport)entity;
			HeaderList fields = ((MessageDispositionNotification)report[1]).Fields;
			string disposition = fields["Disposition"];
			MDNReceipt.Message = ((TextPart)report[0]).Text;
			MDNReceipt.MICValue = fields["Received-Content-MIC"];
			Log("receipt for " + fields["Original-Message-ID"] + ": " + disposition);
			if (disposition.Contains("error") || disposition.Contains("failure"))
			{
				throw new Exception("The receipt reports " + disposition);
			}
			if (!string.IsNullOrEmpty(OriginalContentMIC) && MDNReceipt.MICValue != OriginalContentMIC)
			{
				throw new Exception("The receipt's MIC is " + MDNReceipt.MICValue);
			}
		}
	}
}
