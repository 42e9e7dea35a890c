// Stand-in for the SMStrend provider's client library. The provider's server, which sends SMS to phones,
// can't be had: its work is done in memory, shared by every connection of the process, for one account,
// "user:password" from the environment variable SMS_STUB_ACCOUNT, read at each login.
// The account starts with 100 credits of each SMS type.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace SMStrend
{
	/// <summary>
	/// Keeps every account balance and order in static dictionaries behind one lock, so all
	/// connections in the process share them. Each of sendSMS, getMessageStatus and getCredits
	/// first calls login, which compares user and password against SMS_STUB_ACCOUNT. sendSMS
	/// refuses empty text or too little credit of the SMS's type, charges one credit per recipient
	/// and records the order. Its status is SCHEDULED while the stored delivery time is later than
	/// UtcNow, and SENT otherwise.
	/// </summary>
	public enum SMSType
	{
		GOLD_PLUS, GOLD_STANDARD, SILVER
	}

	public enum MessageStatusType
	{
		SCHEDULED, SENT, DLVRD, ERROR, TIMEOUT, TOOM4NUM, TOOM4USER, UNKNPFX, UNKNRCPT, WAIT4DLVR, WAITING, UNKNOWN
	}

	public class SMSCException : Exception
	{
		public SMSCException(string message) : base(message)
		{
		}
	}

	public class SMSCRemoteException : SMSCException
	{
		public SMSCRemoteException(string message) : base(message)
		{
		}
	}

	public class InvalidRecipientException : SMSCException
	{
		public InvalidRecipientException(string message) : base(message)
		{
		}
	}

	public class SendResult
	{
		public string OrderId;
	}

	public class MessageStatus
	{
		public MessageStatusType Status;
	}

	public class Credit
	{
		public int Count;
		public SMSType CreditType;
	}

	public class SMS
	{
		public List<string> Recipients = new List<string>();
		public string Message;
		public DateTime ScheduledDelivery;
		public string OrderId;
		public string SMSSender;
		public SMSType TypeOfSMS;

		/// <summary>
		/// Adds a recipient in international format ("+" and digits).
		/// </summary>
		public void addSMSRecipient(string recipient)
		{
			if (recipient == null || !Regex.IsMatch(recipient, @"^\+[0-9]+\z"))
				throw new InvalidRecipientException("Destinatario non valido: " + recipient);
			Recipients.Add(recipient);
		}

		public void setImmediate()
		{
			ScheduledDelivery = DateTime.MinValue;
		}
	}

	public abstract class SMSCConnection
	{
		public abstract void login();
		public abstract bool isConnected();
		public abstract SendResult sendSMS(SMS sms);
		public abstract List<MessageStatus> getMessageStatus(string orderId);
		public abstract List<Credit> getCredits();
	}

	public class SMSCHTTPConnection : SMSCConnection
	{
		private static readonly object sync = new object();
		private static readonly Dictionary<SMSType, int> credits = new Dictionary<SMSType, int>();
		// order id -> (recipients, scheduled UTC time)
		private static readonly Dictionary<string, Tuple<int, DateTime>> orders = new Dictionary<string, Tuple<int, DateTime>>();

		private readonly string user, password;
		private bool connected;

		static SMSCHTTPConnection()
		{
			foreach (SMSType type in Enum.GetValues(typeof(SMSType)))
				credits[type] = 100;
		}

		public SMSCHTTPConnection(string user, string password)
		{
			this.user = user;
			this.password = password;
		}

		public override void login()
		{
			connected = Environment.GetEnvironmentVariable("SMS_STUB_ACCOUNT") == user + ":" + password;
			if (!connected)
				throw new SMSCRemoteException("Credenziali non valide");
		}

		public override bool isConnected()
		{
			return connected;
		}

		public override SendResult sendSMS(SMS sms)
		{
			login();
			lock (sync)
			{
				if (string.IsNullOrEmpty(sms.Message))
					throw new SMSCRemoteException("Testo del messaggio vuoto");
				if (credits[sms.TypeOfSMS] < sms.Recipients.Count)
					throw new SMSCRemoteException("Credito " + sms.TypeOfSMS + " insufficiente");
				credits[sms.TypeOfSMS] -= sms.Recipients.Count;

				SendResult result = new SendResult();
				result.OrderId = string.IsNullOrEmpty(sms.OrderId) ? Guid.NewGuid().ToString("N") : sms.OrderId;
				orders[result.OrderId] = Tuple.Create(sms.Recipients.Count, sms.ScheduledDelivery);
				return result;
			}
		}

		public override List<MessageStatus> getMessageStatus(string orderId)
		{
			login();
			lock (sync)
			{
				Tuple<int, DateTime> order;
				if (orderId == null || !orders.TryGetValue(orderId, out order))
					throw new SMSCRemoteException("Ordine sconosciuto: " + orderId);

				MessageStatusType current = order.Item2 > DateTime.UtcNow ? MessageStatusType.SCHEDULED : MessageStatusType.SENT;
				List<MessageStatus> statuses = new List<MessageStatus>();
				for (int i = 0; i < order.Item1; i++)
				{
					MessageStatus status = new MessageStatus();
					status.Status = current;
					statuses.Add(status);
				}
				return statuses;
			}
		}

		public override List<Credit> getCredits()
		{
			login();
			lock (sync)
			{
				List<Credit> result = new List<Credit>();
				foreach (KeyValuePair<SMSType, int> pair in credits)
				{
					Credit credit = new Credit();
					credit.CreditType = pair.Key;
					credit.Count = pair.Value;
					result.Add(credit);
				}
				return result;
			}
		}
	}
}
