using System;
using System.Collections.Generic;
using Brividor.SmsProviderGateway;

namespace Brividor.SmsTrendProviderGateway
{
	/// <summary>
	/// Options of the SmsTrend gateway, saved and loaded by the gateway.
	/// </summary>
	[Serializable]
	public class Options : BaseSmsOptions
	{
		/// <summary>
		/// Credentials by key: "from", "api_id", "user", "password".
		/// </summary>
		public Dictionary<string, string> Credentials = new Dictionary<string, string>();

		/// <summary>
		/// Quality of the messages sent, which picks the SMS type.
		/// </summary>
		public SmsQuality Quality = SmsQuality.GoldPlus;
	}
}
