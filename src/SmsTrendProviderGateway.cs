using System;
using System.Collections.Generic;
using Brividor.SmsProviderGateway;
using System.Net;
using SMStrend;
using System.Runtime.Serialization.Formatters.Binary;
using System.Reflection;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;

namespace Brividor.SmsTrendProviderGateway
{
	[Serializable]
	public enum SmsQuality
	{
		GoldPlus, Gold, Silver
	}

	/// <summary>
	/// SmsTrend provider gateway, based on Brividor.SmsProviderGateway.
	/// </summary>
	public class SmsTrendProviderGateway : SmsBaseGateway, IProvidesBalance
	{
		#region Publics
		#region overrided
		#region Events
		public override event SmsSentHandler SmsSent
		{
			add
			{
				SmsSentHandler tmpEventHandler = SmsSentInternal;
				SmsSentHandler originalEventHandler;
				do
				{
					originalEventHandler = tmpEventHandler;
					SmsSentHandler combinedEventHandler = (SmsSentHandler)Delegate.Combine(originalEventHandler, value);
					// CompareExchange stores the combined handler only if the field still holds
					// the delegate read above. Otherwise it returns the newer value and the
					// combine is retried, so concurrent subscribers are not lost.
					tmpEventHandler = System.Threading.Interlocked.CompareExchange(ref SmsSentInternal, combinedEventHandler, originalEventHandler);
				}
				while ((object)tmpEventHandler != (object)originalEventHandler);
			}
			remove
			{
				SmsSentHandler tmpEventHandler = SmsSentInternal;
				SmsSentHandler originalEventHandler;
				do
				{
					originalEventHandler = tmpEventHandler;
					SmsSentHandler removedEventHandler = (SmsSentHandler)Delegate.Remove(originalEventHandler, value);
					// Same lock-free retry as the add accessor. Removing a handler that is not
					// subscribed leaves the list unchanged.
					tmpEventHandler = System.Threading.Interlocked.CompareExchange(ref SmsSentInternal, removedEventHandler, originalEventHandler);
				}
				while ((object)tmpEventHandler != (object)originalEventHandler);
			}
		}

		public override event LogHandler LogMessageExternal
		{
			add
			{
				LogHandler tmpEventHandler = LogMessageInternal;
				LogHandler originalEventHandler;
				do
				{
					originalEventHandler = tmpEventHandler;
					LogHandler combinedEventHandler = (LogHandler)Delegate.Combine(originalEventHandler, value);
					// Same lock-free combine as SmsSent, applied to the log handlers.
					tmpEventHandler = System.Threading.Interlocked.CompareExchange(ref LogMessageInternal, combinedEventHandler, originalEventHandler);
				}
				while ((object)tmpEventHandler != (object)originalEventHandler);
			}
			remove
			{
				LogHandler tmpEventHandler = LogMessageInternal;
				LogHandler originalEventHandler;
				do
				{
					originalEventHandler = tmpEventHandler;
					LogHandler removedEventHandler = (LogHandler)Delegate.Remove(originalEventHandler, value);
					tmpEventHandler = System.Threading.Interlocked.CompareExchange(ref LogMessageInternal, removedEventHandler, originalEventHandler);
				}
				while ((object)tmpEventHandler != (object)originalEventHandler);
			}
		}
		#endregion
		#region Properties
		/// <summary>
		/// Gets or sets the connection options of this instance.
		/// </summary>
		/// <value>BaseSmsOptions</value>
		public override BaseSmsOptions Options
		{
			get
			{
				return options;
			}
			set
			{
				// Any BaseSmsOptions that is not an Options instance throws InvalidCastException
				// here.
				options = (Options)value;
			}
		}
		#endregion 
		#region Methods

		/// <summary>
		/// Initializes this instance.
		/// </summary>
		/// <param name="loadOptions">Indicates if options should be loaded when the provider is instantiated.</param>
		/// <param name="placeholders">Defined placeholders array.</param>
		public override void InitializeService(bool loadOptions, Placeholder[] placeholders)
		{
			// Loads from the default file. If loading fails, the current options, such as the
			// constructor defaults, stay in place.
			if (loadOptions)
				LoadOptions(null);

			this.placeholders = placeholders;

			// log in
			if (!string.IsNullOrEmpty(options.Credentials["user"]))
			{
				try
				{
					// A failure to set credentials is ignored, and the connection keeps its
					// previous state.
					connectionWrapper.SetCredentials(options.Credentials["user"], options.Credentials["password"]);
				}
				catch
				{

				}
			}
		}

		/// <summary>
		/// Tests login.
		/// </summary>
		/// <returns></returns>
		public override bool TestLoginSuccess()
		{
			// Returns false without any network call when any of the three credentials is empty.
			if (string.IsNullOrEmpty(options.Credentials["api_id"])
				|| string.IsNullOrEmpty(options.Credentials["user"])
				|| string.IsNullOrEmpty(options.Credentials["password"]))
			{
				return false;
			}
			
			// log in
			try
			{
				connectionWrapper.Connection.login();
                // The result depends on the connection's state after login. Exceptions from either
                // call count as a failed login.
                return connectionWrapper.Connection.isConnected();
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Sends a single message to a single destination. If operation doesn't throws
		/// an exception, means that message was successfully sent.
		/// </summary>
		/// <param name="message">Message.</param>
		/// <param name="destination">Destination (international format, ie. +391234567890).</param>
		/// <returns>Sent SMS custom ID.</returns>
		public override SmsRequestResult SendSms(string message, string destination)
		{
			return SendSms(message, destination, null, DateTime.MinValue);
		}

		/// <summary>
		/// Sends a single message to a single destination. If operation doesn't throws
		/// an exception, means that message was successfully sent.
		/// </summary>
		/// <param name="message">Message.</param>
		/// <param name="destination">Destination (international format, ie. +391234567890).</param>
		/// <param name="msgID">Custom ID of the message.</param>
		public override SmsRequestResult SendSms(string message, string destination, string msgID)
		{
			return SendSms(message, destination, msgID, DateTime.MinValue);
		}

		/// <summary>
		/// Sends a single message to a single destination, scheduling it for the specified UTC date and time. If operation doesn't throws
		/// an exception, means that message was successfully sent. To determine if message has been delivered or rejected, use QueryMessageStatus
		/// with the returned message ID.
		/// </summary>
		/// <param name="message">Message.</param>
		/// <param name="destination">Destination (international format, ie. +391234567890).</param>
		/// <param name="deliveryTime">Time to schedule the message to, in UTC timezone.</param>
		/// <returns>Sent SMS ID.</returns>
		public override SmsRequestResult SendSms(string message, string destination, DateTime deliveryTime)
		{
            return SendSms(message, destination, null, deliveryTime);
		}

		/// <summary>
		/// Sends a single message to a single destination, scheduling it for the specified UTC date and time. If operation doesn't throws
		/// an exception, means that message was successfully sent. To determine if message has been delivered or rejected, use QueryMessageStatus
		/// with the returned message ID.
		/// </summary>
		/// <param name="message">Message.</param>
		/// <param name="destination">Destination (international format, ie. +391234567890).</param>
		/// <param name="deliveryTime">Time to schedule the message to, in UTC timezone.</param>
		/// <param name="msgID">Custom ID of the message.</param>
		public override SmsRequestResult SendSms(string message, string destination, string msgID, DateTime deliveryTime)
		{
			return SendSmsInternal(message, new string[] { destination }, msgID, deliveryTime);
		}
		

		/// <summary>
		/// Sends a single message to multiple destinations. If operation doesn't throws
		/// an exception, means that message was successfully sent.
		/// </summary>
		/// <param name="message">Message.</param>
		/// <param name="destinations">Array of destinations (international format, ie. +391234567890).</param>
		/// <returns>Sent SMS ID.</returns>
		public override SmsRequestResult SendBulkSms(string message, string[] destinations)
		{
			return SendSmsInternal(message, destinations, null, DateTime.MinValue);
		}

		/// <summary>
		/// Sends a single message to multiple destinations. If operation doesn't throws
		/// an exception, means that message was successfully sent.
		/// </summary>
		/// <param name="message">Message.</param>
		/// <param name="destinations">Array of destinations (international format, ie. +391234567890).</param>
		/// <returns>Sent SMS ID.</returns>
		public override SmsRequestResult SendBulkSms(string message, string[] destinations, DateTime deliveryTime)
		{
			return SendSmsInternal(message, destinations, null, deliveryTime);
		}

		private SmsRequestResult SendSmsInternal(string message, string[] destinations, string msgID, DateTime deliveryTime)
		{
			SMS sms = new SMS();

			SmsRequestResult result = new SmsRequestResult();

			foreach (string to in destinations)
			{
				try
				{
					sms.addSMSRecipient(to);
				}
				catch (InvalidRecipientException)
				{
				}
			}

			// Invalid recipients are silently dropped. If none remain, the provider is never
			// called and the result carries an error status with response code OK.
			if (sms.Recipients.Count == 0)
			{
                result.msgID = "";
				result.responseCode = HttpStatusCode.OK;
                result.status = SmsRequestStatus.RequestProcessedWithErrors;
				result.response = "Nessun destinatario valido";

				return result;
			}

			sms.Message = message;
			// DateTime.MinValue means no schedule, so the message is sent immediately.
			if (deliveryTime != DateTime.MinValue)
				sms.ScheduledDelivery = deliveryTime;
			else
				sms.setImmediate();
			// A null ID leaves OrderId unset.
			if (msgID != null)
				sms.OrderId = msgID;

			switch (options.Quality)
			{
				// Only GoldPlus uses the configured "from" sender. The other qualities send with
				// an empty sender.
				case SmsQuality.GoldPlus:
					sms.SMSSender = options.Credentials["from"];
                    sms.TypeOfSMS = SMSType.GOLD_PLUS;
					break;
				case SmsQuality.Gold:
					sms.SMSSender = string.Empty;
					sms.TypeOfSMS = SMSType.GOLD_STANDARD;
					break;
				case SmsQuality.Silver:
					sms.SMSSender = string.Empty;
					sms.TypeOfSMS = SMSType.SILVER;
					break;
			}
            
			// On any failure responseCode keeps its default and msgID stays unset. All three
			// exception kinds produce the same result.
			try
			{
				SendResult r = connectionWrapper.Connection.sendSMS(sms);
                
                result.msgID = r.OrderId;
				result.responseCode = HttpStatusCode.OK;
                result.status = SmsRequestStatus.RequestProcessed;
			}
			catch (SMSCRemoteException e)
			{
                result.status = SmsRequestStatus.RequestProcessedWithErrors;
				result.response = e.Message;
			}
			catch (SMSCException e)
			{
                result.status = SmsRequestStatus.RequestProcessedWithErrors;
				result.response = e.Message;
			}
			catch (Exception e)
			{
                result.status = SmsRequestStatus.RequestProcessedWithErrors;
				result.response = e.Message;
			}

			return result;
		}

		/// <summary>
		/// Cancels a message scheduled for sending, given its message ID.
		/// </summary>
		/// <param name="msgID">ID of the message to cancel.</param>
		/// <returns></returns>
		public override SmsRequestResult CancelScheduledMessage(string msgID)
		{
            SmsRequestResult r = new SmsRequestResult();
			// Always reports NotImplemented, whatever msgID is passed.
			r.responseCode = HttpStatusCode.NotImplemented;
            r.status = SmsRequestStatus.RequestProcessedWithErrors;
			r.response = "Scheduled Sms Cancelling isn't implemented yet in SmsTrend !";
			return r;
		}

		/// <summary>
		/// Queries for message status.
		/// </summary>
		/// <param name="msgID">ID of the message to test.</param>
		/// <returns>Result indicating success, with an appropriate status code.</returns>
		public override SmsRequestResult QueryMessageStatus(string msgID)
		{
            SmsRequestResult r = new SmsRequestResult();
			r.msgID = msgID;
			try
			{
				List<MessageStatus> statuses = connectionWrapper.Connection.getMessageStatus(msgID);
				r.responseCode = HttpStatusCode.OK;
				r.status = SmsRequestStatus.RequestProcessed;
				// Only the first status is reported. An empty list makes this index throw, and the
				// general catch below turns that into an error result.
				r.response = StatusStrings[(int)statuses[0].Status];
			}
			catch (SMSCRemoteException e)
			{
				r.status = SmsRequestStatus.RequestProcessedWithErrors;
				r.response = e.Message;
			}
			catch (SMSCException e)
			{
				r.status = SmsRequestStatus.RequestProcessedWithErrors;
				r.response = e.Message;
			}
			catch (Exception e)
			{
				r.status = SmsRequestStatus.RequestProcessedWithErrors;
				r.response = e.Message;
			}

			return r;
		}

		/// <summary>
		/// Shows an options dialog where user can set gateway-specific options and eventually login.
		/// </summary>
		/// <returns>True if user presses OK/Accept and does not cancel dialog.</returns>
		public override bool ShowOptionsDialog(bool topmost)
		{
			// Kept in a field because dialog_QueryBalance reads the dialog's options while it is
			// open.
			optionsDialog = new OptionsDialog(this, topmost);

			optionsDialog.QueryBalance += new SmsRequestHandler(dialog_QueryBalance);
			
			try
			{
				if (options != null)
					optionsDialog.Options = options;
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "Errore durante impostazione opzioni in finestra di dialogo");
			}

			if (optionsDialog.ShowDialog() == DialogResult.OK)
			{
				// Credentials are reapplied only when the dialog is accepted. A failure is shown
				// to the user, but the new options are still kept and true is returned.
				options = optionsDialog.Options;
				
				optionsDialog.Dispose();

				try
				{
					connectionWrapper.SetCredentials(options.Credentials["user"], options.Credentials["password"]);
				}
				catch (Exception ex)
				{
					MessageBox.Show("Errore: " + ex.Message);
				}
				
				return true;
			}

			optionsDialog.Dispose();

			return false;
		}

		/// <summary>
		/// Handles the QueryBalance event of the dialog control, querying for new credit.
		/// </summary>
		/// <param name="notUsed">Not used.</param>
		/// <returns>SmsRequestResult.</returns>
		private SmsRequestResult dialog_QueryBalance(string notUsed)
		{
			// Copies the dialog's current options into this instance before the dialog is
			// accepted, so a balance query applies them even if the dialog is later cancelled.
			options = optionsDialog.Options;
			connectionWrapper.SetCredentials(options.Credentials["user"], options.Credentials["password"]);

			return QueryBalance();
		}

		private void LogMe(string text)
		{
			// The field is null when nobody is subscribed.
			if (LogMessageInternal != null)
				this.LogMessageInternal(text);
		}


		/// <summary>
		/// Goes to the gateway provider's website.
		/// </summary>
		public override void GoToGatewayWebsite()
		{
			Process.Start("http://www.smstrend.net");
		}

		/// <summary>
		/// Saves the options to the specified file, or to the default settings file.
		/// </summary>
		/// <param name="optionalFileName">Optional file name. Null uses default file name.</param>
		/// <returns>bool; true if successfull, otherwise false.</returns>
		public override bool SaveOptions(string optionalFileName)
		{
			// The default path is the SmsTrend folder under LocalApplicationData, which the
			// constructor creates.
			if (optionalFileName == null)
				optionalFileName = appDataDirectory + "\\SmsTrend.dat";
			FileStream writer = null;
			try
			{
				writer = File.Create(optionalFileName);
				formatter.Serialize(writer, options);
			}
			catch (Exception e)
			{
				System.Windows.Forms.MessageBox.Show(e.Message, "Errore salvataggio delle opzioni Gateway SMS");
				return false;
			}
			finally
			{
				// Closes the stream on both success and failure, including when the error is
				// reported by returning false.
				if (writer != null)
					writer.Close();
			}

			return true;			
		}

		/// <summary>
		/// Loads the options from the specified file, or from default settings file.
		/// </summary>
		/// <param name="optionalFileName">Optional file name. Null uses default file name.</param>
		/// <returns>True if successfull, otherwise false.</returns>
		public override bool LoadOptions(string optionalFileName)
		{
			if (optionalFileName == null)
				optionalFileName = appDataDirectory + "\\SmsTrend.dat";
			FileStream reader = null;
			try
			{
				reader = File.OpenRead(optionalFileName);
				// Any failure, including a missing file or a bad cast, returns false and leaves
				// the current options untouched.
				options = (Options)formatter.Deserialize(reader);
			}
			catch (Exception)
			{
				return false;
			}
			finally
			{
				if (reader != null)
					reader.Close();
			}

			// Credentials are applied only when a user name was loaded.
			if (!string.IsNullOrEmpty(options.Credentials["user"]))
			{
				try
				{
					connectionWrapper.SetCredentials(options.Credentials["user"], options.Credentials["password"]);
				}
				catch
				{

				}
			}

			return true;
		}


		/// <summary>
		/// Queries for current credit status.
		/// </summary>
		/// <returns>SmsRequestResult.</returns>
		public SmsRequestResult QueryBalance()
		{
            SmsRequestResult r = new SmsRequestResult();
			try
			{
				List<Credit> credits = connectionWrapper.Connection.getCredits();
				r.responseCode = HttpStatusCode.OK;
				r.status = SmsRequestStatus.RequestProcessed;

				foreach (Credit c in credits)
				{
					// Each credit appends "count type - ", so two credits give "100 A - 20 B - "
					// with a trailing separator. With no credits the response stays null.
					r.response += c.Count + " " + c.CreditType + " - ";
				}
			}
			catch (Exception e)
			{
				r.status = SmsRequestStatus.RequestProcessedWithErrors;
				r.response = e.Message;
			}
			
			return r;
		}

		#endregion
		#endregion

		/// <summary>
		/// Indexed by the integer value of a status enum, so the order of these strings must match
		/// that enum's numeric values.
		/// </summary>
		public string[] StatusStrings = new string[] { "SCHEDULED","SENT","DLVRD","ERROR","TIMEOUT","TOOM4NUM","TOOM4USER","UNKNPFX","UNKNRCPT","WAIT4DLVR","WAITING","UNKNOWN"};
		#endregion

		#region Privates
		private Options options = new Options();
		private ConnectionWrapper connectionWrapper = new ConnectionWrapper();
        
        string thisDirectory = null, appDataDirectory = null;

		private SmsSentHandler SmsSentInternal = null;
		private LogHandler LogMessageInternal = null;
		#endregion

		private OptionsDialog optionsDialog = null;

		// For binary serialization / deserialization
		private BinaryFormatter formatter = new BinaryFormatter();
		#region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="SmsTrendProviderGateway"/> class.
        /// </summary>
        public SmsTrendProviderGateway()
		{
            thisDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            appDataDirectory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\SmsTrend";
            // Creates the settings folder up front so that SaveOptions can write into it.
            Directory.CreateDirectory(appDataDirectory);

			// These defaults remain in effect whenever no saved options file is loaded.
			options.Credentials.Add("from", "DocOffice");
			options.Credentials.Add("api_id", "YOUR_API_ID");
			options.Credentials.Add("user", "");
            options.Credentials.Add("password", "");
		}
		#endregion
	}

	class ConnectionWrapper
	{

		SMSCConnection connection = null;

		public ConnectionWrapper()
		{
		}

		public ConnectionWrapper(string userName, string password)
		{
			connection = new SMSCHTTPConnection(userName, password);
		}

		public void SetCredentials(string userName, string password)
		{
			// Replaces the whole connection, dropping any login state held by the previous one.
			connection = new SMSCHTTPConnection(userName, password);
		}

		public SMSCConnection Connection
		{
			get
			{
				if (connection == null)
				{
					// Without credentials a new connection is built on every access and never
					// stored, so any login done on it is not kept.
					return new SMSCHTTPConnection("No User", "No Password");
				}
				return connection;
			}
		}


	}
}
