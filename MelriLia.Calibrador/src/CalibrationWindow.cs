/*
 * Shows a full-screen, always-on-top calibration screen that draws a green cross meant to measure
 * 100 × 100 mm, and lets the user adjust the horizontal and vertical pixels-per-millimetre
 * factors, the viewing distance, the letter mode, the spacing, the chart type and the language.
 * Settings are loaded once in the constructor into a single AppSettings instance that every
 * handler mutates. Each change made from the side panel or the keyboard is written to disk at once
 * through TrySaveSettings, which reloads the file to check it. Only if that succeeds is
 * RenderCalibration called, and it rebuilds the whole window content from the current settings.
 * OnLoaded must run before the first render so the device-to-DIP matrix is known.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace MelriLia.Optotipo
{
    /// <summary>
    /// Borderless, maximized and topmost, so the cross can be measured against the physical screen
    /// without window chrome shifting it.
    /// </summary>
    internal sealed class CalibrationWindow : Window
    {
        /// <summary>
        /// The one settings object shared by all handlers; button and key handlers change it in
        /// place before saving and redrawing.
        /// </summary>
        private readonly AppSettings _settings;
        /// <summary>
        /// Maps device pixels to WPF device-independent units; it stays at identity, a 1:1 mapping,
        /// until OnLoaded can read the real transform.
        /// </summary>
        private Matrix _fromDevice = Matrix.Identity;

        /// <summary>
        /// Settings are read here, before any visual exists, so RenderCalibration in OnLoaded
        /// already has the values it draws.
        /// </summary>
        public CalibrationWindow()
        {
            Title = "Calibrador Lumen Labs";
            Background = Brushes.White;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;
            Topmost = true;
            Focusable = true;

            // Runs before Load so that whatever the migration does to the settings file is already
            // in place when the file is read.
            SharedPaths.MigrateSettingsIfNeeded();
            _settings = AppSettings.Load(SharedPaths.SettingsPath);

            // The first render waits for Loaded because the composition target, and with it the
            // DPI transform, exists only once the window is shown.
            Loaded += OnLoaded;
            PreviewKeyDown += OnPreviewKeyDown;
        }

        /// <summary>
        /// Captures the DPI transform, takes keyboard focus and draws the first layout.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // PresentationSource can be null before the window is connected to a display; in that
            // case _fromDevice keeps its identity value.
            PresentationSource source = PresentationSource.FromVisual(this);
            if (source != null && source.CompositionTarget != null)
            {
                _fromDevice = source.CompositionTarget.TransformFromDevice;
            }

            // Focus is needed so PreviewKeyDown receives the arrow and shortcut keys without a
            // click first.
            Focus();
            RenderCalibration();
        }

        /// <summary>
        /// Converts a length in physical pixels to DIPs for horizontal sizes. At 150 % scaling M11
        /// is 1/1.5, so 378 device pixels become 252 DIPs, which WPF draws back as 378 real pixels.
        /// </summary>
        private double PxX(double pixels)
        {
            return pixels * _fromDevice.M11;
        }

        /// <summary>
        /// Vertical counterpart of PxX, using the Y scale M22 so that unequal X and Y DPI are
        /// handled separately.
        /// </summary>
        private double PxY(double pixels)
        {
            return pixels * _fromDevice.M22;
        }

        /// <summary>
        /// Picks the Portuguese or English text through UiText according to the current settings;
        /// because it is called during each render, a language change shows after the next
        /// RenderCalibration.
        /// </summary>
        private string T(string portuguese, string english)
        {
            return UiText.Get(_settings, portuguese, english);
        }

        /// <summary>
        /// Maps the normalized spacing onto three labels: below 0.95 is compact, above 1.10 is
        /// wide, anything from 0.95 to 1.10 inclusive is normal. A stored 0.85 that normalizes to
        /// itself reads COMPACT, and 1.25 reads WIDE.
        /// </summary>
        private string SpacingLabel()
        {
            double spacing = AppSettings.NormalizeSpacing(_settings.OptotypeSpacing);
            if (spacing < 0.95) return T("COMPACTO", "COMPACT");
            if (spacing > 1.10) return T("AMPLO", "WIDE");
            return T("NORMAL", "NORMAL");
        }

        /// <summary>
        /// Marks a spacing button as selected when the normalized value is within 0.01 of the
        /// button's preset, so small floating-point drift such as 0.8500001 still matches 0.85.
        /// </summary>
        private bool IsSpacing(double expected)
        {
            return Math.Abs(AppSettings.NormalizeSpacing(_settings.OptotypeSpacing) - expected) < 0.01;
        }

        private static TextBlock MakeText(string text, double size, Brush color, FontWeight weight)
        {
            return new TextBlock
            {
                Text = text,
                FontFamily = new FontFamily("Arial"),
                FontSize = size,
                FontWeight = weight,
                Foreground = color,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// Rebuilds the entire visual tree from _settings and replaces Content. It runs on load and
        /// after every successful save, so all labels and button highlights always reflect the
        /// saved state rather than being updated one by one.
        /// </summary>
        private void RenderCalibration()
        {
            Grid root = new Grid { Background = Brushes.White };

            StackPanel top = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 24, 0, 0)
            };
            // The distance is stored in millimetres and shown in metres with at most one decimal
            // in the UI culture, for example 2500 becomes 2.5 or 2,5 and 3000 becomes 3.
            top.Children.Add(MakeText(T("CALIBRAÇÃO DO MONITOR — ", "MONITOR CALIBRATION — ") + (_settings.DistanceMm / 1000.0).ToString("0.#", UiText.Culture(_settings)) + " m", 24, Brushes.Black, FontWeights.Bold));
            top.Children.Add(MakeText(T("A cruz deve medir exatamente 100 mm na horizontal e na vertical.", "The cross must measure exactly 100 mm horizontally and vertically."), 14, Brushes.DimGray, FontWeights.Normal));
            root.Children.Add(top);

            // The cross size is 100 mm times the px-per-mm factor, in device pixels, then
            // converted to DIPs. With H = 3.78 and 100 % scaling the cross is 378 DIPs wide.
            double crossW = PxX(100.0 * _settings.HorizontalPxPerMm);
            double crossH = PxY(100.0 * _settings.VerticalPxPerMm);

            // Centered in the grid, but the 350 right margin shrinks its slot, which moves the
            // centre 175 DIPs to the left and away from the 320-wide panel on the right.
            Canvas cross = new Canvas
            {
                Width = crossW,
                Height = crossH,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 350, 0)
            };

            // Horizontal bar of the cross: the full cross width and 10 mm thick, using the
            // vertical factor for its height.
            System.Windows.Shapes.Rectangle h = new System.Windows.Shapes.Rectangle
            {
                Width = crossW,
                Height = PxY(10.0 * _settings.VerticalPxPerMm),
                Fill = new SolidColorBrush(Color.FromRgb(0, 157, 70))
            };
            // Centres the bar vertically inside the canvas; with crossH = 378 and a bar height of
            // 37.8 the top is (378 − 37.8) / 2 = 170.1.
            Canvas.SetTop(h, (crossH - h.Height) / 2.0);
            cross.Children.Add(h);

            System.Windows.Shapes.Rectangle v = new System.Windows.Shapes.Rectangle
            {
                Width = PxX(10.0 * _settings.HorizontalPxPerMm),
                Height = crossH,
                Fill = new SolidColorBrush(Color.FromRgb(0, 157, 70))
            };
            // Centres the vertical bar horizontally in the same way, so the two bars overlap in
            // the middle to form the cross.
            Canvas.SetLeft(v, (crossW - v.Width) / 2.0);
            cross.Children.Add(v);
            root.Children.Add(cross);

            StackPanel info = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(44, 0, 0, 40)
            };
            // Shows the raw factors with two decimals so the effect of each 0.01 step is visible.
            info.Children.Add(MakeText("V = " + _settings.VerticalPxPerMm.ToString("0.00", UiText.Culture(_settings)) + "     H = " + _settings.HorizontalPxPerMm.ToString("0.00", UiText.Culture(_settings)), 17, Brushes.Silver, FontWeights.Bold));
            // The letter-mode line is drawn in orange for random letters and in green for the
            // chart default, so the two modes can be told apart at a glance.
            info.Children.Add(MakeText(T("LETRAS = ", "LETTERS = ") + (_settings.RandomLetters ? T("ALEATÓRIAS", "RANDOM") : T("PADRÃO DA TABELA", "CHART DEFAULT")), 15, _settings.RandomLetters ? new SolidColorBrush(Color.FromRgb(220, 120, 0)) : new SolidColorBrush(Color.FromRgb(0, 130, 65)), FontWeights.Bold));
            info.Children.Add(MakeText(T("ESPAÇAMENTO = ", "SPACING = ") + SpacingLabel(), 15, new SolidColorBrush(Color.FromRgb(95, 90, 180)), FontWeights.Bold));
            info.Children.Add(MakeText(T("TABELA = ", "CHART = ") + (_settings.LogMarMode ? T("LOGMAR — 5 LETRAS", "LOGMAR — 5 LETTERS") : T("SNELLEN — REFERÊNCIA", "SNELLEN — REFERENCE")), 15, new SolidColorBrush(Color.FromRgb(0, 110, 170)), FontWeights.Bold));
            info.Children.Add(MakeText(T("←/→ ajustam H   •   ↑/↓ ajustam V   •   R alterna as letras   •   T alterna a tabela   •   Enter salva e fecha", "←/→ adjust H   •   ↑/↓ adjust V   •   R changes letters   •   T changes chart   •   Enter saves and closes"), 12, Brushes.Gray, FontWeights.Normal));
            root.Children.Add(info);

            TextBlock credits = new TextBlock
            {
                FontFamily = new FontFamily("Arial"),
                FontSize = 12,
                Foreground = Brushes.Gray,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 42, 42)
            };
            credits.Inlines.Add(new Run(T("Desenvolvido por Lumen Labs | Equipe Lumen — ", "Developed by Lumen Labs | Lumen Team — ")));
            // A Hyperlink outside a navigation host does not open anything by itself, so the
            // RequestNavigate handler below launches the address.
            Hyperlink link = new Hyperlink(new Run("lumenlabs.example")) { NavigateUri = new Uri("https://www.lumenlabs.example/") };
            link.RequestNavigate += delegate(object s, System.Windows.Navigation.RequestNavigateEventArgs ev)
            {
                // Opens the address through the shell; any exception from the launch is ignored
                // and the window stays as it is.
                try { Process.Start(new ProcessStartInfo(link.NavigateUri.AbsoluteUri)); } catch { }
            };
            credits.Inlines.Add(link);
            root.Children.Add(credits);

            // Added last, so the side panel sits above the other grid children where they overlap.
            root.Children.Add(BuildQuickPanel());
            Content = root;
        }

        /// <summary>
        /// Builds the right-hand panel of preset buttons. Each button's selected state is computed
        /// from _settings at build time, which is correct because every click re-renders the whole
        /// window.
        /// </summary>
        private Border BuildQuickPanel()
        {
            StackPanel panel = new StackPanel();

            TextBlock title = MakeText(T("MODO DE USAR", "HOW TO USE"), 20, new SolidColorBrush(Color.FromRgb(24, 55, 105)), FontWeights.Bold);
            title.HorizontalAlignment = HorizontalAlignment.Left;
            panel.Children.Add(title);

            TextBlock instructions = MakeText(
                T("1. Encoste uma régua física na tela.\n2. Ajuste H e V até a cruz medir 100 × 100 mm.\n3. Escolha distância, tabela e tipo de letras.\n4. Clique em Salvar e fechar.", "1. Place a physical ruler on the screen.\n2. Adjust H and V until the cross is 100 × 100 mm.\n3. Choose distance, chart and letter type.\n4. Click Save and close."),
                13,
                Brushes.DimGray,
                FontWeights.Normal);
            instructions.TextAlignment = TextAlignment.Left;
            instructions.TextWrapping = TextWrapping.Wrap;
            instructions.HorizontalAlignment = HorizontalAlignment.Stretch;
            instructions.Margin = new Thickness(0, 10, 0, 14);
            panel.Children.Add(instructions);

            // The minus buttons clamp the factor at 0.1 px/mm; the plus buttons have no upper
            // bound.
            panel.Children.Add(MakeButtonRow("Horizontal (H)",
                MakeActionButton("−", delegate { _settings.HorizontalPxPerMm = Math.Max(0.1, _settings.HorizontalPxPerMm - 0.01); }, false, 132),
                MakeActionButton("+", delegate { _settings.HorizontalPxPerMm += 0.01; }, false, 132)));

            panel.Children.Add(MakeButtonRow("Vertical (V)",
                MakeActionButton("−", delegate { _settings.VerticalPxPerMm = Math.Max(0.1, _settings.VerticalPxPerMm - 0.01); }, false, 132),
                MakeActionButton("+", delegate { _settings.VerticalPxPerMm += 0.01; }, false, 132)));

            // Presets are exact millimetre values, so the equality checks highlight a button only
            // when the stored distance is exactly that preset; any other stored distance
            // highlights none.
            panel.Children.Add(MakeButtonRow(T("Distância", "Distance"),
                MakeActionButton(T("2,5 m", "2.5 m"), delegate { _settings.DistanceMm = 2500; }, _settings.DistanceMm == 2500, 50),
                MakeActionButton("3 m", delegate { _settings.DistanceMm = 3000; }, _settings.DistanceMm == 3000, 50),
                MakeActionButton("4 m", delegate { _settings.DistanceMm = 4000; }, _settings.DistanceMm == 4000, 50),
                MakeActionButton("5 m", delegate { _settings.DistanceMm = 5000; }, _settings.DistanceMm == 5000, 50),
                MakeActionButton("6 m", delegate { _settings.DistanceMm = 6000; }, _settings.DistanceMm == 6000, 50)));

            panel.Children.Add(MakeButtonRow(T("Letras", "Letters"),
                MakeActionButton(T("Padrão", "Default"), delegate { _settings.RandomLetters = false; }, !_settings.RandomLetters, 132),
                MakeActionButton(T("Aleatórias", "Random"), delegate { _settings.RandomLetters = true; }, _settings.RandomLetters, 132)));


            // The spacing presets 0.85, 1.00 and 1.25 fall on the compact, normal and wide sides
            // of SpacingLabel's thresholds.
            panel.Children.Add(MakeButtonRow(T("Espaçamento", "Spacing"),
                MakeActionButton(T("Compacto", "Compact"), delegate { _settings.OptotypeSpacing = 0.85; }, IsSpacing(0.85), 86),
                MakeActionButton("Normal", delegate { _settings.OptotypeSpacing = 1.00; }, IsSpacing(1.00), 86),
                MakeActionButton(T("Amplo", "Wide"), delegate { _settings.OptotypeSpacing = 1.25; }, IsSpacing(1.25), 86)));

            panel.Children.Add(MakeButtonRow(T("Tabela", "Chart"),
                MakeActionButton("Snellen", delegate { _settings.LogMarMode = false; }, !_settings.LogMarMode, 132),
                MakeActionButton("logMAR", delegate { _settings.LogMarMode = true; }, _settings.LogMarMode, 132)));

            // Any language value other than en-US, compared case-insensitively, counts as
            // Portuguese for the highlight.
            panel.Children.Add(MakeButtonRow(T("Idioma", "Language"),
                MakeActionButton("Português", delegate { _settings.Language = "pt-BR"; }, !_settings.Language.Equals("en-US", StringComparison.OrdinalIgnoreCase), 132),
                MakeActionButton("English", delegate { _settings.Language = "en-US"; }, _settings.Language.Equals("en-US", StringComparison.OrdinalIgnoreCase), 132)));

            Button help = new Button
            {
                Content = T("AJUDA — TECLAS DE ATALHO", "HELP — KEYBOARD SHORTCUTS"),
                Height = 36,
                Margin = new Thickness(0, 4, 0, 0),
                Background = new SolidColorBrush(Color.FromRgb(28, 105, 180)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(20, 82, 145)),
                Foreground = Brushes.White,
                FontFamily = new FontFamily("Arial"),
                FontWeight = FontWeights.Bold,
                Cursor = Cursors.Hand
            };
            help.Click += delegate { ShowShortcutHelp(); };
            panel.Children.Add(help);

            Button save = new Button
            {
                Content = new TextBlock
                {
                    Text = T("SALVAR E FECHAR", "SAVE AND CLOSE"),
                    FontFamily = new FontFamily("Arial"),
                    FontSize = 14,
                    FontWeight = FontWeights.Bold,
                    TextAlignment = TextAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, -2, 0, 0)
                },
                Height = 38,
                Margin = new Thickness(0, 10, 0, 6),
                Padding = new Thickness(0, 0, 0, 2),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = new SolidColorBrush(Color.FromRgb(0, 157, 70)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0, 120, 54)),
                Foreground = Brushes.White,
                Cursor = Cursors.Hand
            };
            save.Click += delegate { SaveAndClose(); };
            panel.Children.Add(save);

            // The fixed 320 width is what the cross's 350 right margin makes room for.
            return new Border
            {
                Width = 320,
                Padding = new Thickness(20),
                Background = new SolidColorBrush(Color.FromArgb(242, 245, 248, 252)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(205, 217, 230)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 50, 30, 80),
                Child = panel
            };
        }

        /// <summary>
        /// Stacks a left-aligned caption above one horizontal row holding the given buttons in
        /// argument order.
        /// </summary>
        private StackPanel MakeButtonRow(string title, params Button[] buttons)
        {
            StackPanel group = new StackPanel { Margin = new Thickness(0, 0, 0, 9) };
            TextBlock label = MakeText(title, 12, Brushes.DimGray, FontWeights.Bold);
            label.HorizontalAlignment = HorizontalAlignment.Left;
            label.TextAlignment = TextAlignment.Left;
            group.Children.Add(label);

            StackPanel row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 4, 0, 0)
            };

            foreach (Button b in buttons)
            {
                row.Children.Add(b);
            }

            group.Children.Add(row);
            return group;
        }

        /// <summary>
        /// Creates a preset button whose look shows whether it is selected; a click runs the
        /// change, saves, and only then redraws.
        /// </summary>
        private Button MakeActionButton(string text, Action change, bool selected, double width = 132)
        {
            Button button = new Button
            {
                Content = text,
                Width = width,
                Height = 32,
                Margin = new Thickness(0, 0, 6, 0),
                Background = selected ? new SolidColorBrush(Color.FromRgb(28, 105, 180)) : new SolidColorBrush(Color.FromRgb(238, 242, 247)),
                BorderBrush = selected ? new SolidColorBrush(Color.FromRgb(20, 82, 145)) : new SolidColorBrush(Color.FromRgb(190, 202, 215)),
                Foreground = selected ? Brushes.White : Brushes.Black,
                FontFamily = new FontFamily("Arial"),
                FontWeight = selected ? FontWeights.Bold : FontWeights.Normal,
                Cursor = Cursors.Hand
            };
            // If the save fails, the handler returns after the error dialog without redrawing, so
            // the screen keeps showing the last layout that was drawn.
            button.Click += delegate
            {
                change();
                if (!TrySaveSettings(false)) return;
                RenderCalibration();
            };
            return button;
        }

        /// <summary>
        /// Shows a modal shortcut list owned by this window; ShowDialog blocks the caller until the
        /// dialog closes.
        /// </summary>
        private void ShowShortcutHelp()
        {
            // Topmost is set because the owner window is itself topmost.
            Window help = new Window
            {
                Title = T("Ajuda — Teclas de atalho", "Help — Keyboard shortcuts"),
                Width = 700,
                Height = 720,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                Background = Brushes.White,
                Owner = this,
                Topmost = true
            };

            StackPanel content = new StackPanel { Margin = new Thickness(34) };
            TextBlock title = MakeHelpTitle(T("TECLAS DE ATALHO", "KEYBOARD SHORTCUTS"));
            content.Children.Add(title);
            content.Children.Add(MakeHelpSection("OPTOTYPE",
                T("Enter, Espaço, → ou Page Down  —  iniciar / avançar\n←, Page Up ou Backspace  —  voltar\n0 ou C  —  Landolt C direcional\n1 ou L  —  letras\n2 ou D  —  desenhos infantis\n3 ou N  —  números 3, 5, 6 e 8\n4 ou E  —  E direcional\n5 ou A  —  dial de astigmatismo\n6 ou V (também B)  —  teste vermelho/verde\n7 ou M  —  espelhar a tela\n8 ou R  —  randomizar a linha atual\n9 ou W  —  teste das Luzes de Worth\nS  —  Dial de Snellen\nX  —  Cruz de Maddox\nObs.: a Cruz de Maddox é tela de apoio e deve ser usada com lente/bastão de Maddox físico.\nEsc  —  sair",
                  "Enter, Space, → or Page Down  —  start / next\n←, Page Up or Backspace  —  previous\n0 or C  —  directional Landolt C\n1 or L  —  letters\n2 or D  —  children's drawings\n3 or N  —  numbers 3, 5, 6 and 8\n4 or E  —  directional E\n5 or A  —  astigmatism dial\n6 or V (also B)  —  red/green test\n7 or M  —  mirror the screen\n8 or R  —  randomize the current line\n9 or W  —  Worth 4 Dot test\nS  —  Snellen Dial\nX  —  Maddox Cross\nNote: the Maddox Cross is a support screen and must be used with a physical Maddox lens/rod.\nEsc  —  exit")));
            content.Children.Add(MakeHelpSection(T("CALIBRADOR", "CALIBRATOR"),
                T("← / →  —  diminuir / aumentar horizontal (H)\n↓ / ↑  —  diminuir / aumentar vertical (V)\nCtrl + setas  —  ajuste maior de 0,10\n2 / 3 / 4 / 5 / 6  —  selecionar 2,5 / 3 / 4 / 5 / 6 metros\nR  —  letras padrão ou aleatórias\nT  —  tabela Snellen ou logMAR\nEnter  —  salvar e fechar\nF1  —  abrir esta ajuda\nEsc  —  fechar",
                  "← / →  —  decrease / increase horizontal (H)\n↓ / ↑  —  decrease / increase vertical (V)\nCtrl + arrows  —  larger 0.10 adjustment\n2 / 3 / 4 / 5 / 6  —  select 2.5 / 3 / 4 / 5 / 6 meters\nR  —  default or random letters\nT  —  Snellen or logMAR chart\nEnter  —  save and close\nF1  —  open this help\nEsc  —  close")));

            Button close = new Button
            {
                Content = T("FECHAR", "CLOSE"),
                Width = 140,
                Height = 38,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 12, 0, 0),
                Background = new SolidColorBrush(Color.FromRgb(0, 157, 70)),
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
                Cursor = Cursors.Hand
            };
            close.Click += delegate { help.Close(); };
            content.Children.Add(close);

            help.Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = content };
            // Modal, so key presses reach this dialog and not the calibration window's
            // PreviewKeyDown until it closes.
            help.ShowDialog();
        }

        private static TextBlock MakeHelpTitle(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontFamily = new FontFamily("Arial"),
                FontSize = 24,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(24, 55, 105)),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 18)
            };
        }

        /// <summary>
        /// Builds a bordered card with a bold title above a wrapping multiline command list.
        /// </summary>
        private static Border MakeHelpSection(string title, string commands)
        {
            StackPanel section = new StackPanel();
            section.Children.Add(new TextBlock
            {
                Text = title,
                FontFamily = new FontFamily("Arial"),
                FontSize = 17,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(28, 105, 180)),
                Margin = new Thickness(0, 0, 0, 8)
            });
            section.Children.Add(new TextBlock
            {
                Text = commands,
                FontFamily = new FontFamily("Arial"),
                FontSize = 14,
                LineHeight = 24,
                Foreground = Brushes.Black,
                TextWrapping = TextWrapping.Wrap
            });

            return new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(246, 249, 252)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(215, 225, 235)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(18),
                Margin = new Thickness(0, 0, 0, 14),
                Child = section
            };
        }

        /// <summary>
        /// Closes only after a successful save with confirmation; on failure the error dialog has
        /// already been shown and the window stays open.
        /// </summary>
        private void SaveAndClose()
        {
            if (!TrySaveSettings(true)) return;
            Close();
        }

        /// <summary>
        /// Writes the settings, reads them back, and compares the distance as a round-trip check.
        /// Any exception, including the mismatch thrown below, goes to the catch, which shows the
        /// message with the file path and returns false. Callers redraw or close only on true.
        /// </summary>
        private bool TrySaveSettings(bool showConfirmation)
        {
            try
            {
                _settings.Save(SharedPaths.SettingsPath);

                // A second, separate instance is loaded so the comparison is against what is
                // actually in the file, not against the object that was just saved.
                AppSettings verification = AppSettings.Load(SharedPaths.SettingsPath);
                // Only the distance is compared, within 0.01 mm; the other fields are not read
                // back and checked.
                if (Math.Abs(verification.DistanceMm - _settings.DistanceMm) > 0.01)
                {
                    throw new InvalidOperationException(T(
                        "A distância gravada não corresponde à distância selecionada.",
                        "The saved distance does not match the selected distance."));
                }

                // Per-change saves pass false so that each click or key press does not raise a
                // dialog; only Save and close confirms.
                if (showConfirmation)
                {
                    MessageBox.Show(
                        this,
                        T("Configurações salvas com sucesso.\n\nDistância: ",
                          "Settings saved successfully.\n\nDistance: ") + (_settings.DistanceMm / 1000.0).ToString("0.#", UiText.Culture(_settings)) + " m\n" +
                        T("Arquivo: ", "File: ") + SharedPaths.SettingsPath,
                        T("Calibrador — Configurações salvas",
                          "Calibrator — Settings saved"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }

                return true;
            }
            catch (Exception ex)
            {
                // The exception message and the settings path are shown together so the user can
                // see which file could not be written.
                MessageBox.Show(
                    this,
                    T("Não foi possível salvar as configurações:\n\n",
                      "Could not save the settings:\n\n") + ex.Message + "\n\n" + SharedPaths.SettingsPath,
                    T("Erro ao salvar",
                      "Save error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return false;
            }
        }


        /// <summary>
        /// Handles keys in the preview phase so they are seen before any focused child control.
        /// Recognised keys change _settings, then save and redraw, while unrecognised keys return
        /// unhandled.
        /// </summary>
        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // F1 opens help without changing or saving anything.
            if (e.Key == Key.F1)
            {
                ShowShortcutHelp();
                e.Handled = true;
                return;
            }

            // Ctrl makes each arrow press ten times larger, 0.10 instead of 0.01 px/mm; for
            // example H = 3.78 with Ctrl+Right becomes 3.88.
            double step = (Keyboard.Modifiers & ModifierKeys.Control) != 0 ? 0.1 : 0.01;

            // The decreasing arrows clamp at 0.1 just as the panel buttons do. Number keys on both
            // rows set the distance presets, R and T toggle their flags, Enter saves with
            // confirmation and closes, and Escape closes at once. Escape discards nothing, because
            // every earlier change was already saved as it was made. Any other key falls to the
            // final return and is left unhandled.
            if (e.Key == Key.Left) _settings.HorizontalPxPerMm = Math.Max(0.1, _settings.HorizontalPxPerMm - step);
            else if (e.Key == Key.Right) _settings.HorizontalPxPerMm += step;
            else if (e.Key == Key.Down) _settings.VerticalPxPerMm = Math.Max(0.1, _settings.VerticalPxPerMm - step);
            else if (e.Key == Key.Up) _settings.VerticalPxPerMm += step;
            else if (e.Key == Key.D2 || e.Key == Key.NumPad2) _settings.DistanceMm = 2500;
            else if (e.Key == Key.D3 || e.Key == Key.NumPad3) _settings.DistanceMm = 3000;
            else if (e.Key == Key.D4 || e.Key == Key.NumPad4) _settings.DistanceMm = 4000;
            else if (e.Key == Key.D5 || e.Key == Key.NumPad5) _settings.DistanceMm = 5000;
            else if (e.Key == Key.D6 || e.Key == Key.NumPad6) _settings.DistanceMm = 6000;

            else if (e.Key == Key.R) _settings.RandomLetters = !_settings.RandomLetters;
            else if (e.Key == Key.T) _settings.LogMarMode = !_settings.LogMarMode;
            else if (e.Key == Key.Return) { SaveAndClose(); return; }
            else if (e.Key == Key.Escape) { Close(); return; }
            else return;

            // If the save fails the key stays unhandled and nothing is redrawn; otherwise the
            // window is rebuilt to show the new values.
            if (!TrySaveSettings(false)) return;
            RenderCalibration();
            e.Handled = true;
        }
    }
}
