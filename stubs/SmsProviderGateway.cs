// Stand-in for the host program's plug-in contract (Brividor.SmsProviderGateway), which loads the gateway:
// only the members that the SmsTrend gateway uses, so that it builds and runs without the host.
using System;
using System.Net;

namespace Brividor.SmsProviderGateway
{
	public delegate void SmsSentHandler(SmsRequestResult result);
	public delegate void LogHandler(string text);
	public delegate SmsRequestResult SmsRequestHandler(string text);

	/// <summary>
	/// Outcome of a request to a gateway.
	/// </summary>
	public enum SmsRequestStatus
	{
		RequestProcessed, RequestProcessedWithErrors
	}

	/// <summary>
	/// Result of a request to a gateway.
	/// </summary>
	public class SmsRequestResult
	{
		public string msgID;
		public HttpStatusCode responseCode;
		public SmsRequestStatus status;
		public string response;
	}

	/// <summary>
	/// Base of the options of a gateway.
	/// </summary>
	[Serializable]
	public abstract class BaseSmsOptions
	{
	}

	/// <summary>
	/// A placeholder of the host's messages.
	/// </summary>
	public class Placeholder
	{
	}

	/// <summary>
	/// A gateway that can tell its credit.
	/// </summary>
	public interface IProvidesBalance
	{
		SmsRequestResult QueryBalance();
	}

	/// <summary>
	/// Base of the gateways that the host loads.
	/// </summary>
	public abstract class SmsBaseGateway
	{
		protected Placeholder[] placeholders;

		public abstract event SmsSentHandler SmsSent;
		public abstract event LogHandler LogMessageExternal;
		public abstract BaseSmsOptions Options { get; set; }
		public abstract void InitializeService(bool loadOptions, Placeholder[] placeholders);
		public abstract bool TestLoginSuccess();
		public abstract SmsRequestResult SendSms(string message, string destination);
		public abstract SmsRequestResult SendSms(string message, string destination, string msgID);
		public abstract SmsRequestResult SendSms(string message, string destination, DateTime deliveryTime);
		public abstract SmsRequestResult SendSms(string message, string destination, string msgID, DateTime deliveryTime);
		public abstract SmsRequestResult SendBulkSms(string message, string[] destinations);
		public abstract SmsRequestResult SendBulkSms(string message, string[] destinations, DateTime deliveryTime);
		public abstract SmsRequestResult CancelScheduledMessage(string msgID);
		public abstract SmsRequestResult QueryMessageStatus(string msgID);
		public abstract bool ShowOptionsDialog(bool topmost);
		public abstract void GoToGatewayWebsite();
		public abstract bool SaveOptions(string optionalFileName);
		public abstract bool LoadOptions(string optionalFileName);
	}
}
