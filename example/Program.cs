// The host's part, in its shortest form: loads the gateway and uses it.
// No arguments: shows the options dialog and saves the options on OK.
// Arguments "message destination...": tests the login, sends, and prints the status and the balance.
using System;
using Brividor.SmsProviderGateway;
using Brividor.SmsTrendProviderGateway;

namespace Example
{
	class Program
	{
		[STAThread]
		static void Main(string[] args)
		{
			SmsTrendProviderGateway gateway = new SmsTrendProviderGateway();
			gateway.InitializeService(true, null);

			if (args.Length == 0)
			{
				if (gateway.ShowOptionsDialog(false))
					gateway.SaveOptions(null);
				return;
			}

			Console.WriteLine("Accesso riuscito: " + gateway.TestLoginSuccess());
			string[] destinations = new string[args.Length - 1];
			Array.Copy(args, 1, destinations, 0, destinations.Length);
			SmsRequestResult result = gateway.SendBulkSms(args[0], destinations);
			Console.WriteLine("Invio: " + result.status + " " + result.msgID + " " + result.response);
			Console.WriteLine("Stato: " + gateway.QueryMessageStatus(result.msgID).response);
			Console.WriteLine("Credito: " + gateway.QueryBalance().response);
		}
	}
}
