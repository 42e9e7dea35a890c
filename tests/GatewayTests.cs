/*
 * xUnit tests drive the SmsTrend gateway end to end against the in-memory provider, with one fixed
 * account set in the static constructor. Each test gets its gateway from Start, which saves
 * options to the default file through one gateway and then builds a fresh one that reloads them
 * with InitializeService(true, null), as the host does. Credit is shared across tests, so the
 * tests compare counts before and after a send instead of fixed values. The options-dialog tests
 * drive the modal dialog from a WinForms timer, because ShowOptionsDialog blocks until the dialog
 * closes.
 */
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Brividor.SmsProviderGateway;
using Brividor.SmsTrendProviderGateway;
using Xunit;

// The stand-in provider's account and the default options file are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	public class GatewayTests
	{
		/// <summary>
		/// User and Password must equal the account put in SMS_STUB_ACCOUNT. Phone matches the
		/// "+digits" pattern that addSMSRecipient accepts.
		/// </summary>
		const string User = "mario", Password = "segreta", Phone = "+393331234567";

		static GatewayTests()
		{
			Environment.SetEnvironmentVariable("SMS_STUB_ACCOUNT", User + ":" + Password);
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "SmsTrendTests"));
		}

		/// <summary>
		/// Saves the options to the default file, then starts a gateway as the host does.
		/// </summary>
		static SmsTrendProviderGateway Start(string user, string password, SmsQuality quality = SmsQuality.GoldPlus, string apiId = "123")
		{
			SmsTrendProviderGateway saver = new SmsTrendProviderGateway();
			Options options = (Options)saver.Options;
			options.Credentials["api_id"] = apiId;
			options.Credentials["user"] = user;
			options.Credentials["password"] = password;
			options.Quality = quality;
			// Every test overwrites this one default file, which is one reason test
			// parallelization is off.
			Assert.True(saver.SaveOptions(null));

			SmsTrendProviderGateway gateway = new SmsTrendProviderGateway();
			gateway.InitializeService(true, null);
			return gateway;
		}

		static int Credit(SmsTrendProviderGateway gateway, string type)
		{
			// Takes the number just before " TYPE - ". For example, "100 GOLD_PLUS - 98
			// GOLD_STANDARD - 100 SILVER - " with type GOLD_STANDARD gives 98.
			return int.Parse(Regex.Match(gateway.QueryBalance().response, @"(\d+) " + type + " - ").Groups[1].Value);
		}

		[Fact]
		public void InitializeServiceLoadsTheSavedOptionsAndSetsTheCredentials()
		{
			SmsTrendProviderGateway gateway = Start(User, Password, SmsQuality.Silver);

			Assert.Equal(SmsQuality.Silver, ((Options)gateway.Options).Quality);
			Assert.True(gateway.TestLoginSuccess());
		}

		[Fact]
		public void TestLoginSuccessNeedsEveryCredentialAndTheAccountsOnes()
		{
			// The provider's login checks only user and password, so this false for an empty api
			// id comes from the gateway before the provider is reached.
			Assert.False(Start(User, Password, apiId: "").TestLoginSuccess());
			Assert.False(Start(User, "sbagliata").TestLoginSuccess());
			Assert.True(Start(User, Password).TestLoginSuccess());
		}

		[Fact]
		public void SendSmsNowWithCustomIdAndScheduled()
		{
			SmsTrendProviderGateway gateway = Start(User, Password);

			SmsRequestResult now = gateway.SendSms("Ciao", Phone);
			SmsRequestResult custom = gateway.SendSms("Ciao", Phone, "ordine-1");
			// One hour ahead is later than the UtcNow that the provider compares against, so this
			// order reads SCHEDULED. The immediate sends read SENT.
			SmsRequestResult scheduled = gateway.SendSms("Ciao", Phone, DateTime.UtcNow.AddHours(1));

			Assert.Equal(SmsRequestStatus.RequestProcessed, now.status);
			Assert.Equal("ordine-1", custom.msgID);
			Assert.Equal("SENT", gateway.QueryMessageStatus(now.msgID).response);
			Assert.Equal("SCHEDULED", gateway.QueryMessageStatus(scheduled.msgID).response);
		}

		[Theory]
		[InlineData(SmsQuality.GoldPlus, "GOLD_PLUS", "SILVER")]
		[InlineData(SmsQuality.Gold, "GOLD_STANDARD", "GOLD_PLUS")]
		[InlineData(SmsQuality.Silver, "SILVER", "GOLD_STANDARD")]
		public void SendBulkSmsSkipsInvalidDestinationsAndSpendsTheQualitysCredit(SmsQuality quality, string spent, string other)
		{
			SmsTrendProviderGateway gateway = Start(User, Password, quality);
			int before = Credit(gateway, spent), otherBefore = Credit(gateway, other);

			// "3331234567" lacks the "+" and "+39 333" contains a space, so both fail the
			// recipient pattern. Two recipients remain, so exactly 2 credits of the quality's type
			// are spent, and the other type must stay unchanged.
			SmsRequestResult result = gateway.SendBulkSms("Ciao a tutti", new string[] { Phone, "3331234567", "+39 333", "+393337654321" });

			Assert.Equal(SmsRequestStatus.RequestProcessed, result.status);
			Assert.Equal(before - 2, Credit(gateway, spent));
			Assert.Equal(otherBefore, Credit(gateway, other));
		}

		[Fact]
		public void SendBulkSmsScheduledIsScheduled()
		{
			SmsTrendProviderGateway gateway = Start(User, Password);

			SmsRequestResult result = gateway.SendBulkSms("Ciao", new string[] { Phone, "+393337654321" }, DateTime.UtcNow.AddDays(1));

			Assert.Equal("SCHEDULED", gateway.QueryMessageStatus(result.msgID).response);
		}

		[Fact]
		public void SendWithoutValidDestinationsOrTextIsRefused()
		{
			SmsTrendProviderGateway gateway = Start(User, Password);

			// A null destination also fails the pattern, so no recipient is left to send to.
			SmsRequestResult none = gateway.SendBulkSms("Ciao", new string[] { "3331234567", null });
			SmsRequestResult empty = gateway.SendSms("", Phone);

			Assert.Equal(SmsRequestStatus.RequestProcessedWithErrors, none.status);
			Assert.Equal("Nessun destinatario valido", none.response);
			Assert.Equal(SmsRequestStatus.RequestProcessedWithErrors, empty.status);
			// The provider refuses empty text, so the send produces no order id.
			Assert.Null(empty.msgID);
		}

		[Fact]
		public void QueryMessageStatusOfAnUnknownIdGivesTheProvidersError()
		{
			SmsRequestResult result = Start(User, Password).QueryMessageStatus("sconosciuto");

			Assert.Equal(SmsRequestStatus.RequestProcessedWithErrors, result.status);
			// The provider's error text, "Ordine sconosciuto: sconosciuto", contains the id that
			// was asked for.
			Assert.Contains("sconosciuto", result.response);
		}

		/// <summary>
		/// Shows the options dialog, letting <paramref name="user"/> work on it once it is open.
		/// </summary>
		static bool ShowOptionsDialog(SmsTrendProviderGateway gateway, Action<OptionsDialog> user)
		{
			// A Forms timer ticks on the UI thread's message loop, which keeps running while the
			// modal dialog is open. The tick polls every 100 ms until the dialog exists.
			Timer timer = new Timer();
			timer.Interval = 100;
			timer.Tick += delegate
			{
				foreach (Form form in Application.OpenForms)
				{
					OptionsDialog dialog = form as OptionsDialog;
					if (dialog == null)
						continue;
					// Stopping before the callback makes it run only once.
					timer.Stop();
					try
					{
						user(dialog);
					}
					finally
					{
						// If the callback left the dialog open, for example because an assertion
						// threw before a button click, closing it lets ShowOptionsDialog return
						// instead of hanging.
						if (dialog.DialogResult == DialogResult.None)
							dialog.Close();
					}
					return;
				}
			};
			timer.Start();
			try
			{
				return gateway.ShowOptionsDialog(false);
			}
			finally
			{
				timer.Dispose();
			}
		}

		/// <summary>
		/// The Options getter builds a new object from the controls, so an edit counts only once it
		/// is assigned back through the setter.
		/// </summary>
		static Options Edited(Options options, string password)
		{
			options.Credentials["password"] = password;
			return options;
		}

		[Fact]
		public void OptionsDialogShowsTheOptionsAnswersTheBalanceAndKeepsWhatOkConfirms()
		{
			SmsTrendProviderGateway gateway = Start(User, "vecchia");
			string shown = null, balance = null;
			// Start saved the wrong password "vecchia", so a balance query fails before the dialog
			// opens.
			Assert.Equal(SmsRequestStatus.RequestProcessedWithErrors, gateway.QueryBalance().status);

			bool ok = ShowOptionsDialog(gateway, delegate(OptionsDialog dialog)
			{
				shown = dialog.Options.Credentials["password"];
				dialog.Options = Edited(dialog.Options, Password);
				((Button)dialog.Controls["balanceButton"]).PerformClick();
				// The click handler runs synchronously, so the label already holds the reply. That
				// reply matches the success format only because the query used the password typed
				// into the dialog.
				balance = dialog.Controls["balanceLabel"].Text;
				((Button)dialog.AcceptButton).PerformClick();
			});

			Assert.True(ok);
			Assert.Equal("vecchia", shown);
			Assert.Matches(@"^\d+ GOLD_PLUS - \d+ GOLD_STANDARD - \d+ SILVER - $", balance);
			// OK hands the dialog's options to the gateway, so the new password replaces the saved
			// one.
			Assert.Equal(Password, ((Options)gateway.Options).Credentials["password"]);
			Assert.True(gateway.TestLoginSuccess());
		}

		[Fact]
		public void OptionsDialogAnnullaKeepsTheOldOptions()
		{
			SmsTrendProviderGateway gateway = Start(User, Password);

			bool ok = ShowOptionsDialog(gateway, delegate(OptionsDialog dialog)
			{
				dialog.Options = Edited(dialog.Options, "altra");
				((Button)dialog.CancelButton).PerformClick();
			});

			// Cancel makes ShowOptionsDialog return false, and the edited password is dropped.
			Assert.False(ok);
			Assert.Equal(Password, ((Options)gateway.Options).Credentials["password"]);
			Assert.True(gateway.TestLoginSuccess());
		}

		[Fact]
		public void SaveAndLoadOptionsRoundTripAndAMissingFileGivesFalse()
		{
			SmsTrendProviderGateway gateway = Start(User, Password, SmsQuality.Gold);
			((Options)gateway.Options).Credentials["from"] = "Studio";
			// GetTempFileName creates an empty file, which SaveOptions then fills.
			string file = Path.GetTempFileName();
			Assert.True(gateway.SaveOptions(file));

			SmsTrendProviderGateway loaded = new SmsTrendProviderGateway();
			Assert.True(loaded.LoadOptions(file));
			// A failed load must leave the options from the earlier successful load in place, as
			// the checks below confirm.
			Assert.False(loaded.LoadOptions(file + ".mancante"));

			Options options = (Options)loaded.Options;
			Assert.Equal("Studio", options.Credentials["from"]);
			Assert.Equal(SmsQuality.Gold, options.Quality);
			// A null name reads the default file that Start wrote.
			Assert.True(new SmsTrendProviderGateway().LoadOptions(null));
		}

		[Fact]
		public void CancelScheduledMessageIsNotImplemented()
		{
			SmsRequestResult result = Start(User, Password).CancelScheduledMessage("ordine-1");

			Assert.Equal(HttpStatusCode.NotImplemented, result.responseCode);
			Assert.Equal(SmsRequestStatus.RequestProcessedWithErrors, result.status);
		}
	}
}
