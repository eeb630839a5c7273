using System;

using Microsoft.Win32;

using System.Runtime.InteropServices;

using nsoftware.InEDI;


/// <summary>
/// AutoDual exposes both IDispatch and a vtable interface to COM clients. The fixed Guid keeps the
/// class ID stable across rebuilds, so registered clients still resolve it.
/// </summary>
[ClassInterface(ClassInterfaceType.AutoDual)]
[Guid("aedb80ce-6313-3c32-9d52-193db1773e71")]
public class AS2Cleaner
{
	public AS2Cleaner()
	{
		lock(locker())
		{
			// The second Collect reclaims objects whose finalizers ran during
			// WaitForPendingFinalizers; a single pass would leave them until a later collection.
			GC.Collect();
			GC.WaitForPendingFinalizers();
			GC.Collect();
		}
	}

	private object locker()
	{
		return FakeLocker.Instance;
	}
};

/// <summary>
/// COM clients see these numeric values, so existing members must keep their numbers.
/// </summary>
public enum CertStoreTypes
{
	sstUser = 0,
	sstMachine = 1,
	sstPFXFile = 2,
	sstPFXBlob = 3,
	sstPEMKey = 4,
}
public enum CompressionFormats
{
	cfNone = 0,
	cfZLIB = 1,
}
[ClassInterface(ClassInterfaceType.AutoDual)]
[Guid("00242CF5-9592-340C-9234-CA42DB1187FF")]
public class AS2Receiver
{
	private As2receiver m_receiver;

	public AS2Receiver()
	{

		lock(locker())
		{
			// create receiver
			m_receiver = new As2receiver();
			// make the receiver unattended
			m_receiver.RuntimeLicense = "RUNTIME_LICENSE_PLACEHOLDER";
			// Set right after construction, before any other property, so no later call runs with
			// the GUI enabled.
			m_receiver.Config("GuiAvailable=false");
		}

		// try to set the log directory
		// if this registry entry doesn't exist, or we can't set it, we'll have no logging
		try
		{
			// some invalid key reference exceptions might bubble up
			string sLogDirectory = Registry.LocalMachine.OpenSubKey(
				@"SOFTWARE\CaldaVel Inc.\EFT Server 5.0\AS2"
				).GetValue("LogDirectory").ToString();
			// If the key or the value is missing, OpenSubKey or GetValue yields null and the
			// chained call throws. The catch below then leaves LogDirectory unset.
			lock(locker())
			{
				m_receiver.LogDirectory = sLogDirectory;
			}
		}
		catch(Exception) {}
	}

	public void SetCertificate(byte[] certificate, string password)
	{
		lock(locker())
		{
			// The certificate is read as a PEM key blob, so the password must match the key inside
			// it.
			m_receiver.Certificate = new Certificate(
				nsoftware.InEDI.CertStoreTypes.cstPEMKeyBlob,
				certificate,
				password,
				"*"
				);
		}
	}
	public byte[] SignerCert
	{
		set
		{
			lock(locker())
			{
				// Each set replaces the previous signer certificate.
				m_receiver.SignerCert = new Certificate(value);
			}
		}
	}
	public string RequestHeaders
	{
		set
		{
			lock(locker())
			{
				m_receiver.RequestHeadersString = value;
			}
		}
	}
	public string Request
	{
		set
		{
			lock(locker())
			{
				m_receiver.Request = value;
			}
		}
	}
	public byte[] RequestB
	{
		set
		{
			lock(locker())
			{
				m_receiver.RequestB = value;
			}
		}
	}	
	public string IncomingDir
	{
		set
		{
			lock(locker())
			{
				m_receiver.IncomingDirectory = value;
			}
		}
	}
	public string MessageID
	{
		get
		{
			lock(locker())
			{
				return m_receiver.MessageId;
			}
		}
	}
	public string AS2From
	{
		get
		{
			lock(locker())
			{
				return m_receiver.AS2From;
			}
		}
	}
	public string AS2To
	{
		get
		{
			lock(locker())
			{
				return m_receiver.AS2To;
			}
		}
	}
	public string EDIType
	{
		get
		{
			lock(locker())
			{
				return m_receiver.EDIData.EDIType;
			}
		}
	}
	public string EDIFile
	{
		get
		{
			lock(locker())
			{
				return m_receiver.EDIData.Filename;
			}
		}
	}
	public int AttachmentCount
	{
		get
		{
			lock(locker())
			{
				return m_receiver.Attachments.Count;
			}
		}
	}
	public CompressionFormats CompressionFormat
	{
		get
		{
			lock(locker())
			{
				return m_receiver.CompressionFormat; 
			}
		}
	}
	public string ReceiptDeliveryOption
	{
		get
		{
			lock(locker())
			{
				return m_receiver.ReceiptDeliveryOption;
			}
		}
	}
	public string MDNTo
	{
		get
		{
			lock(locker())
			{
				return m_receiver.MDNTo;
			}
		}
	}
	public string MDNReceiptHeaders
	{
		get
		{
			lock(locker())
			{
				// With no receipt yet, these getters return an empty string or an empty array
				// instead of throwing.
				return (m_receiver.MDNReceipt != null)? m_receiver.MDNReceipt.Headers : "";
			}
		}
	}
	public string MDNReceiptContent
	{
		get
		{
			lock(locker())
			{
				return (m_receiver.MDNReceipt != null)? m_receiver.MDNReceipt.Content : "";
			}
		}
	}
	public byte[] MDNReceiptContentB
	{
		get
		{
			lock(locker())
			{
				return (m_receiver.MDNReceipt != null)? m_receiver.MDNReceipt.ContentB : new byte[0];
			}
		}
	}
	public string MDNMICValue
	{
		get
		{
			lock(locker())
			{
				return (m_receiver.MDNReceipt != null)? m_receiver.MDNReceipt.MICValue : "";
			}
		}
	}
	public int ScanResult
	{
		get
		{
			lock(locker())
			{
				return m_receiver.ScanResult;
			}
		}
	}

	public string Attachment(int index)
	{
		lock(locker())
		{
			// The index is 1-based. With Count 3, indexes 1 to 3 map to 0 to 2, and 0 or 4 returns
			// an empty string.
			return (index >= 1 && index <= m_receiver.Attachments.Count)? m_receiver.Attachments[index - 1].Filename : "";
		}
	}
	public string AttachmentType(int index)
	{
		lock(locker())
		{
			return (index >= 1 && index <= m_receiver.Attachments.Count)? m_receiver.Attachments[index - 1].ContentType : "";
		}
	}
	public void ParseRequest()
	{
		lock(locker())
		{
			m_receiver.ParseRequest();
		}
	}
	public void ProcessRequest()
	{
		lock(locker())
		{
			m_receiver.ProcessRequest();
		}
	}
	public void CreateMDNReceipt(string text)
	{
		lock(locker())
		{
			// Only the text is supplied; both leading arguments are always empty strings.
			m_receiver.CreateMDNReceipt("", "", text);
		}
	}
	public string Config(string strConfigurationString)
	{
		lock(locker())
		{
			return m_receiver.Config(strConfigurationString);
		}
	}

	private object locker()
	{
		return FakeLocker.Instance;
	}
}

[ClassInterface(ClassInterfaceType.AutoDual)]
[Guid("08BD4182-E93C-3935-BC6B-1D9B15C356C7")]
public class AS2Sender
{
	private As2sender m_sender;

	public AS2Sender()
	{
		lock(locker())
		{
			// create sender
			m_sender = new As2sender();
			// make the sender unattended
			m_sender.RuntimeLicense = "RUNTIME_LICENSE_PLACEHOLDER";
			m_sender.Config("GuiAvailable=false");
		}

		// try to set the log directory
		// if this registry entry doesn't exist, or we can't set it, we'll have no logging
		try
		{
			// some invalid key reference exceptions might bubble up
			string sLogDirectory = Registry.LocalMachine.OpenSubKey(
				@"SOFTWARE\CaldaVel Inc.\EFT Server 5.0\AS2"
				).GetValue("LogDirectory").ToString();
			lock(locker())
			{
				m_sender.LogDirectory = sLogDirectory;
			}
		}
		catch(Exception) {}
	}

	public string URL
	{
		set
		{
			lock(locker())
			{
				m_sender.URL = value;
			}
		}
	}
	public string Subject
	{
		set
		{
			lock(locker())
			{
				m_sender.Subject = value;
			}
		}
	}
	public string AS2From
	{
		set
		{
			lock(locker())
			{
				m_sender.AS2From = value;
			}
		}
	}
	public string AS2To
	{
		set
		{
			lock(locker())
			{
				m_sender.AS2To = value;
			}
		}
	}
	public string EDIType
	{
		set
		{
			lock(locker())
			{
				m_sender.EDIData.EDIType = value;
			}
		}
	}
	public string EDIFile
	{
		set
		{
			lock(locker())
			{
				m_sender.EDIData.Filename = value;
			}
		}
	}
	public CompressionFormats CompressionFormat
	{
		set
		{
			lock(locker())
			{
				m_sender.CompressionFormat = value; 
			}
		}
	}
	public string EncryptingAlgorithm
	{
		set
		{
			lock(locker())
			{
				m_sender.EncryptionAlgorithm = value; 
			}
		}
	}
	public string SignatureAlgorithm
	{
		set
		{
			lock(locker())
			{
				m_sender.SignatureAlgorithm = value; 
			}
		}
	}
	public string MDNDeliveryOption
	{
		set
		{
			lock(locker())
			{
				m_sender.MDNDeliveryOption = value;
			}
		}
	}
	public string MDNTo
	{
		set
		{
			lock(locker())
			{
				m_sender.MDNTo = value; 
			}
		}
	}
	public string MDNOptions
	{
		set
		{
			lock(locker())
			{
				m_sender.MDNOptions = value;
			}
		}
	}

	public void SetSigningCert(byte[] certificate, string password)
	{
		lock(locker())
		{
			m_sender.SigningCert = new Certificate(
				nsoftware.InEDI.CertStoreTypes.cstPEMKeyBlob,
				certificate,
				password,
				"*"
				);
		}
	}
	public byte[] RecipientCert
	{
		set
		{
			lock(locker())
			{ 
				// Each set appends another certificate and never replaces one. This wrapper has no
				// way to clear the list.
				m_sender.RecipientCerts.Add(
					new Certificate(value)
					);
			}
		}
	}
	public string ProxyServer
	{
		set
		{
			lock(locker())
			{
				m_sender.Proxy.Server = value;
			}
		}
	}
	public int  ProxyPort
	{
		set
		{
			lock(locker())
			{
				m_sender.Proxy.Port = value;
			}
		}
	}
	public string ProxyUser
	{
		set
		{
			lock(locker())
			{
				m_sender.Proxy.User = value;
			}
		}
	}
	public string ProxyPassword
	{
		set
		{
			lock(locker())
			{
				m_sender.Proxy.Password = value;
			}
		}
	}
	/// <summary>
	/// Writes the same value that OriginalContentMIC reads.
	/// </summary>
	public string setOriginalContentMIC
	{
		set
		{
			lock(locker())
			{
				m_sender.OriginalContentMIC = value;
			}
		}
	}

	public string MessageID
	{
		get
		{
			lock(locker())
			{
				return m_sender.MessageId;
			}
		}
	}
	public string LocalHost
	{
		get
		{
			lock(locker())
			{
				return m_sender.LocalHost;
			}
		}
	}
	public string OriginalContentMIC
	{
		get
		{
			lock(locker())
			{
				return m_sender.OriginalContentMIC;
			}
		}
	}
	public string ReceiptMessage
	{
		get
		{
			lock(locker())
			{
				// MDNReceipt is dereferenced without a null check, so call this only after a
				// receipt exists, for example after SetMDNReceipt.
				return m_sender.MDNReceipt.Message;
			}
		}
	}

	public void SetMDNReceipt(string headers, byte[] content)
	{
		lock(locker())
		{
			m_sender.MDNReceipt = new MDNReceipt(headers, content);
		}
	}
	public void VerifyReceipt()
	{
		lock(locker())
		{
			// Verifies the receipt most recently given to SetMDNReceipt, so that call must come
			// first.
			m_sender.VerifyReceipt();
		}
	}
	public string Config(string strConfigurationString)
	{
		lock(locker())
		{
			return m_sender.Config(strConfigurationString);
		}
	}

	private object locker()
	{
		return FakeLocker.Instance;
	}
}
