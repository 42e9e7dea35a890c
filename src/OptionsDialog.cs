using System;
using System.Drawing;
using System.Windows.Forms;
using Brividor.SmsProviderGateway;

namespace Brividor.SmsTrendProviderGateway
{
	/// <summary>
	/// Options dialog of the SmsTrend gateway: credentials, quality and the balance query.
	/// </summary>
	public class OptionsDialog : Form
	{
		/// <summary>
		/// Raised by the balance button; the response returned is shown in the dialog.
		/// </summary>
		public event SmsRequestHandler QueryBalance;

		private TextBox fromBox = new TextBox(), apiIdBox = new TextBox(), userBox = new TextBox(), passwordBox = new TextBox();
		private ComboBox qualityBox = new ComboBox();
		private Label balanceLabel = new Label();

		/// <summary>
		/// Initializes a new instance of the <see cref="OptionsDialog"/> class.
		/// </summary>
		/// <param name="gateway">Gateway whose options are shown.</param>
		/// <param name="topmost">Indicates if the dialog stays above the other windows.</param>
		public OptionsDialog(SmsTrendProviderGateway gateway, bool topmost)
		{
			Text = "Opzioni SmsTrend";
			TopMost = topmost;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			StartPosition = FormStartPosition.CenterScreen;
			ClientSize = new Size(360, 275);

			passwordBox.UseSystemPasswordChar = true;
			qualityBox.DropDownStyle = ComboBoxStyle.DropDownList;
			foreach (SmsQuality quality in Enum.GetValues(typeof(SmsQuality)))
				qualityBox.Items.Add(quality);
			qualityBox.SelectedIndex = 0;

			AddRow(0, "Mittente:", fromBox);
			AddRow(1, "API ID:", apiIdBox);
			AddRow(2, "Utente:", userBox);
			AddRow(3, "Password:", passwordBox);
			AddRow(4, "Qualità:", qualityBox);

			Button balanceButton = AddButton("Verifica credito", 12, 165, DialogResult.None);
			balanceButton.Name = "balanceButton";
			balanceButton.Width = 120;
			balanceButton.Click += new EventHandler(balanceButton_Click);
			balanceLabel.Name = "balanceLabel";
			balanceLabel.SetBounds(12, 197, 336, 35);
			Controls.Add(balanceLabel);

			AcceptButton = AddButton("OK", 182, 240, DialogResult.OK);
			CancelButton = AddButton("Annulla", 270, 240, DialogResult.Cancel);
		}

		/// <summary>
		/// Gets the options built from the controls, or fills the controls with the given options.
		/// </summary>
		public Options Options
		{
			get
			{
				Options options = new Options();
				options.Credentials.Add("from", fromBox.Text);
				options.Credentials.Add("api_id", apiIdBox.Text);
				options.Credentials.Add("user", userBox.Text);
				options.Credentials.Add("password", passwordBox.Text);
				options.Quality = (SmsQuality)qualityBox.SelectedItem;
				return options;
			}
			set
			{
				fromBox.Text = value.Credentials["from"];
				apiIdBox.Text = value.Credentials["api_id"];
				userBox.Text = value.Credentials["user"];
				passwordBox.Text = value.Credentials["password"];
				qualityBox.SelectedItem = value.Quality;
			}
		}

		private void AddRow(int row, string caption, Control control)
		{
			Label label = new Label();
			label.Text = caption;
			label.SetBounds(12, 15 + row * 30, 90, 20);
			control.SetBounds(110, 12 + row * 30, 238, 20);
			Controls.Add(label);
			Controls.Add(control);
		}

		private Button AddButton(string text, int x, int y, DialogResult result)
		{
			Button button = new Button();
			button.Text = text;
			button.DialogResult = result;
			button.SetBounds(x, y, 80, 25);
			Controls.Add(button);
			return button;
		}

		private void balanceButton_Click(object sender, EventArgs e)
		{
			if (QueryBalance == null)
				return;
			try
			{
				balanceLabel.Text = QueryBalance(string.Empty).response;
			}
			catch (Exception ex)
			{
				balanceLabel.Text = "Errore: " + ex.Message;
			}
		}
	}
}
