/*
 * Builds, in code, a dialog where the customer enters a name, an email and a WhatsApp number
 * beside a read-only computer code. From there the customer can post the details to a license
 * server, import a license file, continue a trial run, or open a purchase page. Every visible
 * string goes through T, which picks the Portuguese or English text using settings loaded once in
 * the constructor. Sending validates the fields, disables the send button, posts a form
 * asynchronously and restores the button when the upload ends; on any failure a plain-text request
 * is copied to the clipboard instead. A successful trial run or import ends by setting
 * DialogResult, and ContinueTrial tells the caller which of the two happened.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace MelriLia.Optotipo
{
    internal sealed class ActivationWindow : Window
    {
        /// <summary>
        /// Form POST target; the completion handler treats the reply as success only when its body
        /// contains the ok marker checked below.
        /// </summary>
        const string ActivationEndpoint = "https://licencas.example/api/solicitar-licenca.php";
        /// <summary>
        /// Opened in the default browser by the buy button, and copied to the clipboard if that
        /// fails.
        /// </summary>
        const string PurchaseUrl = "https://licencas.example/pagamento.html";
        readonly TextBox _code;
        readonly TextBox _customerName;
        readonly TextBox _customerEmail;
        readonly TextBox _customerWhatsapp;
        readonly TextBlock _status;
        readonly Button _sendButton;
        readonly AppSettings _settings;
        /// <summary>
        /// Set only by ContinueEvaluation after a trial run is consumed. It stays false when a
        /// license is imported or the window is closed with Escape, so a caller can tell a trial
        /// session from a licensed one.
        /// </summary>
        public bool ContinueTrial { get; private set; }

        public ActivationWindow()
        {
            // Settings must load before the first T call, because T reads _settings; moving this
            // line down would run the T calls above it with _settings still null.
            _settings = UiText.LoadCurrent();
            Title = T("Ativação — MelriLia", "Activation — MelriLia");
            Width = 700;
            Height = 650;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize;
            Background = Brushes.White;

            var root = new StackPanel { Margin = new Thickness(42) };
            root.Children.Add(new TextBlock
            {
                Text = T("ATIVAÇÃO DO OPTOTIPO", "OPTOTYPE ACTIVATION"),
                FontFamily = new FontFamily("Arial"),
                FontSize = 24,
                FontWeight = FontWeights.Bold
            });
            root.Children.Add(new TextBlock
            {
                Text = T(
                    "Informe seus dados e envie a solicitação. A MelriLia responderá com o arquivo de licença.",
                    "Enter your details and submit the request. MelriLia will reply with the license file."),
                FontFamily = new FontFamily("Arial"),
                FontSize = 14,
                Foreground = Brushes.DimGray,
                Margin = new Thickness(0, 12, 0, 12),
                TextWrapping = TextWrapping.Wrap
            });
            root.Children.Add(MakeFieldLabel(T("Nome completo ou empresa", "Full name or company")));
            _customerName = new TextBox
            {
                FontFamily = new FontFamily("Arial"),
                FontSize = 14,
                Height = 32,
                Padding = new Thickness(7, 4, 7, 4),
                Margin = new Thickness(0, 4, 0, 10),
                MaxLength = 120
            };
            root.Children.Add(_customerName);
            var contactGrid = new Grid();
            contactGrid.ColumnDefinitions.Add(new ColumnDefinition());
            contactGrid.ColumnDefinitions.Add(new ColumnDefinition());
            var emailPanel = new StackPanel { Margin = new Thickness(0, 0, 6, 0) };
            emailPanel.Children.Add(MakeFieldLabel(T("E-mail para retorno", "Reply email")));
            _customerEmail = new TextBox
            {
                FontFamily = new FontFamily("Arial"),
                FontSize = 14,
                Height = 32,
                Padding = new Thickness(7, 4, 7, 4),
                Margin = new Thickness(0, 4, 0, 10),
                MaxLength = 160
            };
            emailPanel.Children.Add(_customerEmail);
            Grid.SetColumn(emailPanel, 0);
            contactGrid.Children.Add(emailPanel);
            var whatsappPanel = new StackPanel { Margin = new Thickness(6, 0, 0, 0) };
            whatsappPanel.Children.Add(MakeFieldLabel(T("WhatsApp com DDD", "WhatsApp with area code")));
            _customerWhatsapp = new TextBox
            {
                FontFamily = new FontFamily("Arial"),
                FontSize = 14,
                Height = 32,
                Padding = new Thickness(7, 4, 7, 4),
                Margin = new Thickness(0, 4, 0, 10),
                MaxLength = 30
            };
            whatsappPanel.Children.Add(_customerWhatsapp);
            Grid.SetColumn(whatsappPanel, 1);
            contactGrid.Children.Add(whatsappPanel);
            root.Children.Add(contactGrid);
            root.Children.Add(MakeFieldLabel(T("Código deste computador", "This computer's code")));
            // Read-only and monospaced; its text is sent as the codigo field, included in the
            // clipboard fallback and copied as is by the copy button.
            _code = new TextBox
            {
                Text = MachineIdentity.GetRequestCode(),
                FontFamily = new FontFamily("Consolas"),
                FontSize = 13,
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                Height = 72,
                Padding = new Thickness(8),
                Margin = new Thickness(0, 4, 0, 0)
            };
            root.Children.Add(_code);

            var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 10) };
            var copy = new Button { Content = T("Copiar código", "Copy code"), Width = 130, Height = 34 };
            // _status is assigned further down the constructor, but this handler only runs on a
            // click after construction has finished, so it is set by then.
            copy.Click += delegate
            {
                Clipboard.SetText(_code.Text);
                _status.Text = T("Código copiado.", "Code copied.");
            };
            actions.Children.Add(copy);
            _sendButton = new Button
            {
                Content = T("Enviar solicitação", "Send request"),
                Width = 165,
                Height = 34,
                Margin = new Thickness(10, 0, 0, 0),
                Background = new SolidColorBrush(Color.FromRgb(28, 105, 180)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(20, 82, 145)),
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold
            };
            _sendButton.Click += SendActivationRequest;
            actions.Children.Add(_sendButton);
            var import = new Button { Content = T("Importar licença…", "Import license…"), Width = 150, Height = 34, Margin = new Thickness(10, 0, 0, 0) };
            import.Click += ImportLicense;
            actions.Children.Add(import);
            root.Children.Add(actions);

            // The remaining count decides both the extra button and the first status text. Above
            // zero, a trial button labelled with the count appears, for example "Continue trial
            // (3)"; at zero or below, a buy button appears instead.
            int remaining = TrialService.GetRemainingRuns();
            if (remaining > 0)
            {
                var trial = new Button
                {
                    Content = T("Continuar avaliação", "Continue trial") + " (" + remaining + ")",
                    Width = 210,
                    Height = 34,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Background = new SolidColorBrush(Color.FromRgb(0, 157, 70)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(0, 120, 54)),
                    Foreground = Brushes.White,
                    FontWeight = FontWeights.Bold
                };
                trial.Click += ContinueEvaluation;
                root.Children.Add(trial);
            }
            else
            {
                var buyNow = new Button
                {
                    Content = T("COMPRAR AGORA!", "BUY NOW!"),
                    Width = 210,
                    Height = 40,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Background = new SolidColorBrush(Color.FromRgb(232, 126, 24)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(190, 91, 8)),
                    Foreground = Brushes.White,
                    FontSize = 14,
                    FontWeight = FontWeights.Bold,
                    Cursor = Cursors.Hand
                };
                buyNow.Click += delegate
                {
                    // If the shell cannot open the address, it is copied to the clipboard and the
                    // status turns red so the user can paste it by hand.
                    try
                    {
                        Process.Start(new ProcessStartInfo(PurchaseUrl));
                    }
                    catch
                    {
                        Clipboard.SetText(PurchaseUrl);
                        _status.Text = T(
                            "Não foi possível abrir a página. O endereço de compra foi copiado.",
                            "Could not open the page. The purchase address was copied.");
                        _status.Foreground = Brushes.Firebrick;
                    }
                };
                root.Children.Add(buyNow);
            }

            _status = new TextBlock
            {
                Text = remaining > 0
                    ? T("Avaliação disponível por mais ", "Trial available for ") + remaining + T(" execução(ões).", " more run(s).")
                    : T("Avaliação encerrada. Importe uma licença para continuar.", "Trial ended. Import a license to continue."),
                FontFamily = new FontFamily("Arial"),
                FontSize = 13,
                Foreground = Brushes.Gray,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 9, 0, 0)
            };
            root.Children.Add(_status);
            root.Children.Add(new TextBlock
            {
                Text = T(
                    "Nome, e-mail, WhatsApp e código serão enviados com segurança para registros@licencas.example exclusivamente para emissão e controle da licença.",
                    "Name, email, WhatsApp and computer code will be securely sent to registros@licencas.example solely to issue and manage the license."),
                FontFamily = new FontFamily("Arial"),
                FontSize = 11,
                Foreground = Brushes.Gray,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 7, 0, 0)
            });

            Content = root;
            // Escape closes without setting DialogResult, so ShowDialog returns false and
            // ContinueTrial stays false.
            KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.Key == Key.Escape) Close();
            };
        }

        /// <summary>
        /// Returns whichever of the two texts UiText.Get selects for the settings loaded at
        /// construction; labels, messages and the clipboard request text all pass through here.
        /// </summary>
        string T(string portuguese, string english)
        {
            return UiText.Get(_settings, portuguese, english);
        }

        /// <summary>
        /// Shared bold grey style for the caption above each input box.
        /// </summary>
        static TextBlock MakeFieldLabel(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontFamily = new FontFamily("Arial"),
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.DimGray
            };
        }

        /// <summary>
        /// Checks name, then email, then phone, and stops at the first failure. It focuses the
        /// failing box and returns its localized message in error; error is null only on success.
        /// The computer code is not checked.
        /// </summary>
        bool ValidateCustomerData(out string error)
        {
            string name = _customerName.Text.Trim();
            string email = _customerEmail.Text.Trim();
            // Names shorter than three characters after trimming, including an empty box, are
            // rejected.
            if (name.Length < 3)
            {
                error = T("Informe o nome completo ou a empresa.", "Enter your full name or company.");
                _customerName.Focus();
                return false;
            }

            // MailAddress also parses a display name followed by an address in angle brackets, and
            // its Address then differs from the input. The case-insensitive comparison rejects
            // that form, so only a bare address passes, and any parse exception lands in the same
            // catch.
            try
            {
                var address = new MailAddress(email);
                if (!string.Equals(address.Address, email, StringComparison.OrdinalIgnoreCase))
                    throw new FormatException();
            }
            catch
            {
                error = T("Informe um endereço de e-mail válido.", "Enter a valid email address.");
                _customerEmail.Focus();
                return false;
            }

            // Only digits count, so spaces and punctuation are ignored: "(12) 3456-7890" gives 10
            // digits and passes, while 9 or 16 digits fail. The raw trimmed text, not these
            // digits, is what gets posted.
            string phoneDigits = new string(_customerWhatsapp.Text.Where(char.IsDigit).ToArray());
            if (phoneDigits.Length < 10 || phoneDigits.Length > 15)
            {
                error = T("Informe um WhatsApp válido, incluindo o DDD.", "Enter a valid WhatsApp number, including the area code.");
                _customerWhatsapp.Focus();
                return false;
            }

            error = null;
            return true;
        }

        /// <summary>
        /// Click handler for the send button: after validation it switches the UI to a sending
        /// state and starts a non-blocking form POST. The button is re-enabled on every path,
        /// either in the completion handler or in the catch below if the upload cannot start.
        /// </summary>
        void SendActivationRequest(object sender, RoutedEventArgs e)
        {
            string validationError;
            if (!ValidateCustomerData(out validationError))
            {
                _status.Text = validationError;
                _status.Foreground = Brushes.Firebrick;
                return;
            }

            // Disabled so a second click cannot start a parallel upload while one is pending.
            _sendButton.IsEnabled = false;
            _sendButton.Content = T("Enviando…", "Sending…");
            _status.Text = T("Enviando solicitação ao servidor da MelriLia…", "Sending request to the MelriLia server…");
            _status.Foreground = new SolidColorBrush(Color.FromRgb(28, 105, 180));

            // This static setting applies to the whole process, limiting HTTPS connections made
            // after it to TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            var client = new WebClient();
            client.Encoding = Encoding.UTF8;
            // Name, email and WhatsApp are posted trimmed but otherwise as typed, with fixed
            // product and version values that BuildActivationRequestText repeats.
            var form = new System.Collections.Specialized.NameValueCollection
            {
                { "nome", _customerName.Text.Trim() },
                { "email", _customerEmail.Text.Trim() },
                { "whatsapp", _customerWhatsapp.Text.Trim() },
                { "codigo", _code.Text.Trim() },
                { "produto", "Tabela Optométrica para Refração — Windows" },
                { "versao", "1.0.0" }
            };
            // The completion work is queued through the window's Dispatcher, so button and status
            // updates run on the UI thread; the client is disposed in finally only after the
            // result has been read.
            client.UploadValuesCompleted += delegate(object completedSender, UploadValuesCompletedEventArgs args)
            {
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    _sendButton.IsEnabled = true;
                    _sendButton.Content = T("Enviar solicitação", "Send request");
                    try
                    {
                        // Cancellation, transport errors and a reply without the ok marker are all
                        // turned into exceptions, so one catch reports them.
                        if (args.Cancelled)
                            throw new InvalidOperationException(T("Envio cancelado.", "Request cancelled."));
                        if (args.Error != null)
                            throw args.Error;
                        string responseText = Encoding.UTF8.GetString(args.Result);
                        // Success needs the exact text "ok":true somewhere in the body, ignoring
                        // case; a reply without it is reported as unconfirmed even when the HTTP
                        // call itself succeeded.
                        if (responseText.IndexOf("\"ok\":true", StringComparison.OrdinalIgnoreCase) < 0)
                            throw new InvalidOperationException(T("O servidor não confirmou o recebimento.", "The server did not confirm receipt."));
                        _status.Text = T("Solicitação enviada! Aguarde a licença no e-mail informado.", "Request sent! The license will be delivered to the email provided.");
                        _status.Foreground = new SolidColorBrush(Color.FromRgb(0, 130, 65));
                    }
                    catch (Exception ex)
                    {
                        // On any failure the full request text is copied, so the user can forward
                        // it another way, and the exception message is shown in the status.
                        Clipboard.SetText(BuildActivationRequestText());
                        _status.Text = T("Não foi possível enviar: ", "Could not send: ") + ex.Message + T(" Os dados foram copiados para a área de transferência.", " The details were copied to the clipboard.");
                        _status.Foreground = Brushes.Firebrick;
                    }
                    finally
                    {
                        client.Dispose();
                    }
                }));
            };
            // Catches only errors raised while starting the upload; errors during the transfer
            // arrive through args.Error instead. Here the completion handler never runs, so this
            // block disposes the client and restores the button itself.
            try
            {
                client.UploadValuesAsync(new Uri(ActivationEndpoint), "POST", form);
            }
            catch (Exception ex)
            {
                client.Dispose();
                _sendButton.IsEnabled = true;
                _sendButton.Content = T("Enviar solicitação", "Send request");
                Clipboard.SetText(BuildActivationRequestText());
                _status.Text = T("Não foi possível iniciar o envio: ", "Could not start sending: ") + ex.Message + T(" Os dados foram copiados.", " The details were copied.");
                _status.Foreground = Brushes.Firebrick;
            }
        }

        /// <summary>
        /// Builds both language versions of the request and returns the one T selects; TrimEnd
        /// drops the trailing newline left by the last AppendLine.
        /// </summary>
        string BuildActivationRequestText()
        {
            var portuguese = new StringBuilder();
            portuguese.AppendLine("SOLICITAÇÃO DE LICENÇA — TABELA OPTOMÉTRICA");
            portuguese.AppendLine();
            portuguese.AppendLine("Nome: " + _customerName.Text.Trim());
            portuguese.AppendLine("E-mail: " + _customerEmail.Text.Trim());
            portuguese.AppendLine("WhatsApp: " + _customerWhatsapp.Text.Trim());
            portuguese.AppendLine("Produto: Tabela Optométrica para Refração — Windows");
            portuguese.AppendLine("Versão: 1.0.0");
            portuguese.AppendLine();
            portuguese.AppendLine("Código do computador:");
            portuguese.AppendLine(_code.Text.Trim());

            var english = new StringBuilder();
            english.AppendLine("LICENSE REQUEST — OPTOTYPE CHART");
            english.AppendLine();
            english.AppendLine("Name: " + _customerName.Text.Trim());
            english.AppendLine("Email: " + _customerEmail.Text.Trim());
            english.AppendLine("WhatsApp: " + _customerWhatsapp.Text.Trim());
            english.AppendLine("Product: Optotype Chart for Refraction — Windows");
            english.AppendLine("Version: 1.0.0");
            english.AppendLine();
            english.AppendLine("Computer code:");
            english.AppendLine(_code.Text.Trim());

            return T(portuguese.ToString().TrimEnd(), english.ToString().TrimEnd());
        }

        /// <summary>
        /// TryConsumeRun both checks for a trial run and uses one up. On failure its message is
        /// shown and the window stays open; on success, setting DialogResult closes the window with
        /// a true result.
        /// </summary>
        void ContinueEvaluation(object sender, RoutedEventArgs e)
        {
            int remaining;
            string error;
            if (!TrialService.TryConsumeRun(out remaining, out error))
            {
                _status.Text = error;
                _status.Foreground = Brushes.Firebrick;
                return;
            }
            ContinueTrial = true;
            DialogResult = true;
        }

        /// <summary>
        /// A cancelled file dialog returns quietly. On success the chosen path is installed, a
        /// confirmation is shown and the window closes with a true result while ContinueTrial stays
        /// false. Any exception from Install keeps the window open with its message in red.
        /// </summary>
        void ImportLicense(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = T("Selecionar licença", "Select license"),
                Filter = T("Licença MelriLia (*.lic)|*.lic|Todos os arquivos (*.*)|*.*", "MelriLia license (*.lic)|*.lic|All files (*.*)|*.*")
            };
            if (dialog.ShowDialog(this) != true)
                return;
            try
            {
                LicenseService.Install(dialog.FileName);
                MessageBox.Show(this, T("Licença instalada com sucesso.", "License installed successfully."), "MelriLia", MessageBoxButton.OK, MessageBoxImage.Information);
                DialogResult = true;
            }
            catch (Exception ex)
            {
                _status.Text = ex.Message;
                _status.Foreground = Brushes.Firebrick;
            }
        }
    }
}
