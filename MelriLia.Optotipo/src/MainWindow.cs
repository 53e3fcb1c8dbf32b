/*
 * Runs a full-screen, keyboard-driven eye-chart window. It loads saved settings, builds either a
 * Snellen or a logMAR list of acuity rows, and shows one screen at a time by replacing the
 * window's Content with a newly built grid. A single page index tracks position: -1 for the start
 * screens, 0 to Count-1 for acuity rows, then duochrome, astigmatism dial, Snellen dial, Maddox
 * cross and Worth screens at Count to Count+4. Each Show method sets that index and builds its
 * grid; the exam screens then pass it to ShowExamWithIndicators, which applies the mirror setting
 * and adds labels. Key presses and double clicks move the index forward or back, or jump straight
 * to a screen.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace MelriLia.Optotipo
{
    /// <summary>
    /// Physical sizes come from the settings' pixel-per-millimetre factors, converted to
    /// device-independent units through _fromDevice.
    /// </summary>
    internal sealed class MainWindow : Window
    {
        private readonly string _settingsPath;
        /// <summary>
        /// Loaded once in the constructor. Distance and mirror changes are written back through
        /// Save to _settingsPath.
        /// </summary>
        private readonly AppSettings _settings;
        /// <summary>
        /// Chart rows in display order. The page index points into this list, and its Count is the
        /// base for the indices of the screens that follow. Items are changed in place when letters
        /// are randomized.
        /// </summary>
        private readonly List<AcuityItem> _acuity;
        /// <summary>
        /// Letters that random rows are drawn from. The constructor picks the pool together with
        /// the chart type.
        /// </summary>
        private readonly string _letterPool;
        private readonly Random _random = new Random();
        /// <summary>
        /// Device-to-DIP transform of the window's presentation source. It stays identity until
        /// OnLoaded, so anything sized before loading is treated as 1:1.
        /// </summary>
        private Matrix _fromDevice = Matrix.Identity;
        /// <summary>
        /// Starts at Letters. Only SetOptotypeMode changes it, and that also returns to the first
        /// row.
        /// </summary>
        private OptotypeMode _optotypeMode = OptotypeMode.Letters;
        /// <summary>
        /// True only during the single ShowAcuity call inside RandomizeCurrent, so the symbol,
        /// number and direction pickers shuffle just that one render.
        /// </summary>
        private bool _randomizeCurrentView;
        /// <summary>
        /// -1 before the exam starts. The key handler treats any negative value as the start
        /// screen.
        /// </summary>
        private int _page = -1;

        public MainWindow()
        {
            Title = "Optotipo MelriLia";
            Background = Brushes.White;
            // Borderless, maximized and topmost, so the chart fills the screen without window
            // chrome.
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;
            Topmost = true;
            Focusable = true;
            // Runs before SettingsPath is read and loaded.
            SharedPaths.MigrateSettingsIfNeeded();
            _settingsPath = SharedPaths.SettingsPath;
            _settings = AppSettings.Load(_settingsPath);
            // LogMarMode chooses both the row list and the matching letter pool, so these two must
            // change together.
            if (_settings.LogMarMode)
            {
                _letterPool = "CDHKNORSVZ";
                _acuity = BuildLogMarChart();
            }
            else
            {
                _letterPool = "CDEFLOPTZ";
                _acuity = BuildSnellenChart();
            }
            // Randomizes every row once for the whole session. R can still re-randomize a single
            // row later.
            if (_settings.RandomLetters)
            {
                RandomizeAllAcuity();
            }
            // Focus and the DPI transform need a presentation source, so both wait for Loaded.
            Loaded += OnLoaded;
            PreviewKeyDown += OnPreviewKeyDown;
            // Also works on the start screen, because NextPage from index -1 shows row 0.
            MouseDoubleClick += delegate { NextPage(); };
        }

        /// <summary>
        /// Snellen rows from 20/400 down to 20/10, each with one to nine letters. The number is the
        /// denominator that LetterHeightMm uses for letter height.
        /// </summary>
        private static List<AcuityItem> BuildSnellenChart()
        {
            return new List<AcuityItem>
                {
                    new AcuityItem(400, "E"), new AcuityItem(300, "F"), new AcuityItem(200, "E"),
                    new AcuityItem(100, "FP"), new AcuityItem(70, "TZO"), new AcuityItem(50, "PLED"),
                    new AcuityItem(40, "CFPDE"), new AcuityItem(30, "FEDCPZ"), new AcuityItem(25, "LDPZEFC"),
                    new AcuityItem(20, "DTFOECLP"), new AcuityItem(15, "TELOZDCLF"), new AcuityItem(13, "FDPLTCEO"), new AcuityItem(10, "EPZTLCFD")
                };
        }

        /// <summary>
        /// Builds fourteen rows stepping 0.1 in logMAR from 1.0 to -0.3. groups and labels are both
        /// indexed by i, so they must keep the same length and order.
        /// </summary>
        private static List<AcuityItem> BuildLogMarChart()
        {
            var groups = new[]
            {
                "HVZDS", "NCVKD", "CZSHN", "ONVSR", "KDNRO", "ZKCSD", "DVORH",
                "OHCKC", "HRNVC", "SRHKD", "NVCKD", "VHZCO", "DNOCS", "SKNVH"
            };
            var labels = new[]
            {
                "20/200", "20/160", "20/125", "20/100", "20/80", "20/63", "20/50",
                "20/40", "20/32", "20/25", "20/20", "20/16", "20/12,5", "20/10"
            };
            var result = new List<AcuityItem>();
            for (int i = 0; i < groups.Length; i++)
            {
                double logMar = 1.0 - i * 0.1;
                // For example, i = 0 gives 200, i = 10 gives 20, and i = 13 gives about 10.02,
                // which is labelled "20/10".
                double denominator = 20 * Math.Pow(10, logMar);
                result.Add(new AcuityItem(denominator, groups[i], labels[i], logMar));
            }
            return result;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // TransformFromDevice scales device pixels to WPF units; at 144 DPI, M11 and M22 are
            // 0.5. Without a source the identity transform is kept.
            var source = PresentationSource.FromVisual(this);
            if (source != null && source.CompositionTarget != null)
            {
                _fromDevice = source.CompositionTarget.TransformFromDevice;
            }
            // Gives the window keyboard focus so key presses reach the preview handler without a
            // click first.
            Focus();
            ShowWelcome();
        }

        /// <summary>
        /// Converts a horizontal device-pixel length to WPF units; for example, 378 px at 144 DPI
        /// becomes 189. PxY does the same with the vertical scale.
        /// </summary>
        private double PxX(double pixels)
        {
            return pixels * _fromDevice.M11;
        }

        private double PxY(double pixels)
        {
            return pixels * _fromDevice.M22;
        }

        /// <summary>
        /// Every visible string passes through here, so UiText and the settings decide which of the
        /// two languages is shown.
        /// </summary>
        private string T(string portuguese, string english)
        {
            return UiText.Get(_settings, portuguese, english);
        }

        /// <summary>
        /// Height a letter needs to subtend the fixed angle at distanceMm times denominator/20: h =
        /// 2·d·(den/20)·tan(angle/2). At 6000 mm, den 20 gives about 8.73 mm and den 200 gives
        /// about 87.3 mm. Halving the distance halves every height.
        /// </summary>
        private static double LetterHeightMm(double distanceMm, double denominator)
        {
            double scaledDistanceMm = distanceMm * denominator / 20.0;
            double radians = 0.0014544410433286077;
            return 2.0 * scaledDistanceMm * Math.Tan(radians / 2.0);
        }

        /// <summary>
        /// Shared factory for centred Arial text. Callers override alignment and margins afterwards
        /// where they need to.
        /// </summary>
        private TextBlock MakeText(string text, double size, Brush color, FontWeight weight)
        {
            return new TextBlock
                {
                    Text = text, FontFamily = new FontFamily("Arial"), FontSize = size,
                    FontWeight = weight, Foreground = color, TextAlignment = TextAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
        }

        private void ShowWelcome()
        {
            // Resets the index so key presses take the start-screen branch of the handler.
            _page = -1;
            Grid grid = new Grid { Background = Brushes.White };
            var assembly = Assembly.GetExecutingAssembly();
            using (Stream logoStream = assembly.GetManifestResourceStream("MelriLia.Optotipo.logoinicial.png"))
            {
                // A missing resource returns null, and the screen is then shown without the logo.
                if (logoStream != null)
                {
                    BitmapImage logo = new BitmapImage();
                    logo.BeginInit();
                    // OnLoad reads the whole stream during EndInit, so the image still works after
                    // the using block disposes the stream. Freeze makes the bitmap immutable.
                    logo.CacheOption = BitmapCacheOption.OnLoad;
                    logo.StreamSource = logoStream;
                    logo.EndInit();
                    logo.Freeze();
                    grid.Children.Add(new Image { Source = logo, Stretch = Stretch.UniformToFill, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch });
                }
            }
            Border credit = new Border { Height = 54, Background = new SolidColorBrush(Color.FromArgb(220, 255, 255, 255)), VerticalAlignment = VerticalAlignment.Bottom };
            TextBlock creditText = new TextBlock
            {
                FontFamily = new FontFamily("Arial"), FontSize = 16,
                Foreground = new SolidColorBrush(Color.FromRgb(32, 45, 92)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            creditText.Inlines.Add(new Run(T("Desenvolvido por MelriLia | Marta Lima   •   ", "Developed by MelriLia | Marta Lima   •   ")));
            Hyperlink companyLink = new Hyperlink(new Run(T("Conheça a Horizonte Holding", "Discover Horizonte Holding"))) { NavigateUri = new Uri("https://www.horizonte.example/cards/"), Foreground = new SolidColorBrush(Color.FromRgb(0, 127, 190)), FontWeight = FontWeights.Bold, Cursor = Cursors.Hand };
            // Opens the link with the system's default handler. Topmost is dropped first so the
            // opened page can come in front of this window. Any exception from Process.Start is
            // swallowed and the screen stays as it is.
            companyLink.RequestNavigate += delegate
            {
                try
                {
                    Topmost = false;
                    Process.Start(new ProcessStartInfo(companyLink.NavigateUri.AbsoluteUri));
                }
                catch { }
            };
            creditText.Inlines.Add(companyLink);
            credit.Child = creditText;
            grid.Children.Add(credit);
            // The bottom margin of 76 keeps this hint above the 54-unit credit strip at the bottom
            // edge.
            Border startHint = new Border { Background = new SolidColorBrush(Color.FromArgb(190, 15, 55, 100)), CornerRadius = new CornerRadius(8), Padding = new Thickness(22, 12, 22, 12), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 38, 76) };
            startHint.Child = MakeText(T("ENTER, ESPAÇO OU AVANÇAR PARA INICIAR", "PRESS ENTER, SPACE OR NEXT TO START"), 14, Brushes.White, FontWeights.Bold);
            grid.Children.Add(startHint);
            Content = grid;
        }

        /// <summary>
        /// Draws a green cross whose arms are 100 mm long and 10 mm thick when the
        /// pixel-per-millimetre factors match the monitor. The screen also shows the current
        /// factors and the distance in use.
        /// </summary>
        private void ShowCalibration()
        {
            _page = -1;
            Grid grid = new Grid { Background = Brushes.White };
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            StackPanel header = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 24, 0, 0)
            };
            header.Children.Add(MakeText(T("CALIBRAÇÃO DO MONITOR — ", "MONITOR CALIBRATION — ") + (_settings.DistanceMm / 1000.0).ToString("0.#", UiText.Culture(_settings)) + " m",
                24, Brushes.Black, FontWeights.Bold));
            header.Children.Add(MakeText(T("A cruz deve medir exatamente 100 mm na horizontal e na vertical.", "The cross must measure exactly 100 mm horizontally and vertically."), 14, Brushes.DimGray, FontWeights.Normal));
            grid.Children.Add(header);
            // Millimetres become device pixels through the factor, then WPF units; for example,
            // 3.78 px/mm gives 378 px, which is 378 units at 96 DPI.
            double w = PxX(100 * _settings.HorizontalPxPerMm);
            double h = PxY(100 * _settings.VerticalPxPerMm);
            double thickH = PxX(10 * _settings.HorizontalPxPerMm);
            double thickV = PxY(10 * _settings.VerticalPxPerMm);
            Canvas cross = new Canvas { Width = w, Height = h, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            Rectangle horizontal = new Rectangle { Width = w, Height = thickV, Fill = new SolidColorBrush(Color.FromRgb(0, 157, 70)) };
            // Centres each bar inside the canvas: a top offset of (h − thickV)/2 for the
            // horizontal bar and a left offset of (w − thickH)/2 for the vertical one.
            Canvas.SetTop(horizontal, (h - thickV) / 2.0);
            cross.Children.Add(horizontal);
            Rectangle vertical = new Rectangle { Width = thickH, Height = h, Fill = new SolidColorBrush(Color.FromRgb(0, 157, 70)) };
            Canvas.SetLeft(vertical, (w - thickH) / 2.0);
            cross.Children.Add(vertical);
            grid.Children.Add(cross);
            StackPanel footer = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(44, 0, 0, 40)
            };
            // Shows both factors with two decimals in the UI culture, so they can be checked
            // against a physical measurement of the cross.
            footer.Children.Add(MakeText("V = " + _settings.VerticalPxPerMm.ToString("0.00", UiText.Culture(_settings)) + "     H = " + _settings.HorizontalPxPerMm.ToString("0.00", UiText.Culture(_settings)),
                17, Brushes.Silver, FontWeights.Bold));
            footer.Children.Add(MakeText(T("←/→ ajustam H   •   ↑/↓ ajustam V   •   Enter salva   •   Distâncias de 2,5 a 6 m", "←/→ adjust H   •   ↑/↓ adjust V   •   Enter saves   •   Distances from 2.5 to 6 m"), 12, Brushes.Gray, FontWeights.Normal));
            grid.Children.Add(footer);
            TextBlock credit = new TextBlock
            {
                FontFamily = new FontFamily("Arial"), FontSize = 12, Foreground = Brushes.Gray,
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 42, 42)
            };
            credit.Inlines.Add(new Run(T("Desenvolvido por MelriLia | Marta Lima — ", "Developed by MelriLia | Marta Lima — ")));
            Hyperlink link = new Hyperlink(new Run("melrilia.example")) { NavigateUri = new Uri("https://www.melrilia.example/") };
            // Same link handling as the start screen, except that Topmost is not changed here.
            link.RequestNavigate += delegate { try { Process.Start(new ProcessStartInfo(link.NavigateUri.AbsoluteUri)); } catch { } };
            credit.Inlines.Add(link);
            grid.Children.Add(credit);
            Content = grid;
        }

        /// <summary>
        /// Draws one acuity row. The row's denominator and the viewing distance give the letter
        /// height, and the optotype mode picks which view draws the row at that physical size.
        /// </summary>
        private void ShowAcuity(int index)
        {
            _page = index;
            AcuityItem item = _acuity[index];
            double heightMm = LetterHeightMm(_settings.DistanceMm, item.Denominator);
            // Normalized once. Symbols use 65% of it, and so do letters and numbers, except on the
            // logMAR chart, where letters and numbers use the full value.
            double spacing = AppSettings.NormalizeSpacing(_settings.OptotypeSpacing);

            Grid grid = new Grid { Background = Brushes.White };
            FrameworkElement content;
            if (_optotypeMode == OptotypeMode.ChildSymbols)
            {
                // Child symbols show at most four items, and fewer when the row is shorter; a
                // three-letter row shows three.
                int symbolCount = Math.Min(4, item.Letters.Length);
                content = new ChildSymbolView(
                    GetChildSymbols(index, symbolCount),
                    heightMm,
                    _settings.HorizontalPxPerMm,
                    _settings.VerticalPxPerMm,
                    _fromDevice,
                    0.65 * spacing);
            }
            else if (_optotypeMode == OptotypeMode.DirectionalE || _optotypeMode == OptotypeMode.LandoltC)
            {
                bool isLandoltC = _optotypeMode == OptotypeMode.LandoltC;
                char cueKind = isLandoltC ? 'C' : 'E';
                // Landolt C uses eight orientations 45° apart and E uses four 90° apart, so both
                // cover a full turn. A row shows up to eight cues.
                int orientationCount = isLandoltC ? 8 : 4;
                int symbolCount = Math.Min(8, item.Letters.Length);
                content = new DirectionalOptotypeView(
                    cueKind,
                    GetDirectionalDirections(index, symbolCount, orientationCount),
                    isLandoltC ? 45 : 90,
                    heightMm,
                    _settings.HorizontalPxPerMm,
                    _settings.VerticalPxPerMm,
                    _fromDevice,
                    0.65 * spacing);
            }
            else
            {
                string text = _optotypeMode == OptotypeMode.Numbers ? GetNumberText(index, Math.Min(4, item.Letters.Length)) : item.Letters;
                content = new OptotypeView(text, heightMm, _settings.HorizontalPxPerMm, _settings.VerticalPxPerMm, _fromDevice, (_settings.LogMarMode ? 1.0 : 0.65) * spacing);
            }
            grid.Children.Add(content);
            // On the Snellen chart only, the 20/40 row gets a green 65 × 3 mm bar and the 20/25
            // row a red one. The bar is shifted down by half the letter height plus 12 mm. For
            // example, at 6 m the den-40 letters are about 17.5 mm tall, so the bar moves down
            // about 20.7 mm.
            if (!_settings.LogMarMode && (item.Denominator == 40 || item.Denominator == 25))
            {
                Rectangle bar = new Rectangle { Width = PxX(65 * _settings.HorizontalPxPerMm), Height = PxY(3 * _settings.VerticalPxPerMm), Fill = item.Denominator == 40 ? new SolidColorBrush(Color.FromRgb(0, 157, 70)) : new SolidColorBrush(Color.FromRgb(226, 29, 47)), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, RenderTransform = new TranslateTransform(0, PxY((heightMm / 2.0 + 12.0) * _settings.VerticalPxPerMm)) };
                grid.Children.Add(bar);
            }
            string acuityLabel = item.Label;
            // Only logMAR items carry a value. Snellen items show only their label.
            if (item.LogMar.HasValue)
            {
                acuityLabel += "\nlogMAR " + item.LogMar.Value.ToString("0.0", UiText.Culture(_settings));
            }
            if (_optotypeMode != OptotypeMode.Letters)
            {
                TextBlock modeText = MakeText(_optotypeMode == OptotypeMode.ChildSymbols ? T("INFANTIL", "CHILDREN") : _optotypeMode == OptotypeMode.DirectionalE ? T("E DIRECIONAL", "DIRECTIONAL E") : _optotypeMode == OptotypeMode.LandoltC ? T("LANDOLT C", "LANDOLT C") : T("NÚMEROS", "NUMBERS"), 18, new SolidColorBrush(Color.FromRgb(191, 192, 194)), FontWeights.Bold);
                modeText.HorizontalAlignment = HorizontalAlignment.Right;
                modeText.VerticalAlignment = VerticalAlignment.Bottom;
                // Margins are proportional to the window size, so the mode tag stays near the
                // bottom-right corner at any resolution.
                modeText.Margin = new Thickness(0, 0, ActualWidth * 0.06, ActualHeight * 0.075);
                grid.Children.Add(modeText);
            }
            ShowExamWithIndicators(grid, acuityLabel);
        }

        /// <summary>
        /// Returns count distinct indices from 0 to 3. In random mode the list is shuffled;
        /// otherwise it is rotated by the page index, so page 5 gives 1, 2, 3, 0. A count below 1
        /// still returns one index, and a count above four returns four.
        /// </summary>
        private int[] GetChildSymbols(int pageIndex, int count)
        {
            List<int> symbols = new List<int> { 0, 1, 2, 3 };
            if (_settings.RandomLetters || _randomizeCurrentView)
            {
                symbols = symbols.OrderBy(value => _random.Next()).ToList();
            }
            else
            {
                symbols = symbols.Skip(pageIndex % symbols.Count).Concat(symbols.Take(pageIndex % symbols.Count)).ToList();
            }
            return symbols.Take(Math.Max(1, count)).ToArray();
        }

        /// <summary>
        /// Same rule applied to the digits 3, 5, 6 and 8. For example, page 2 with count 4 gives
        /// "6835".
        /// </summary>
        private string GetNumberText(int pageIndex, int count)
        {
            List<char> numbers = "3568".ToList();
            if (_settings.RandomLetters || _randomizeCurrentView)
            {
                numbers = numbers.OrderBy(value => _random.Next()).ToList();
            }
            else
            {
                numbers = numbers.Skip(pageIndex % numbers.Count).Concat(numbers.Take(pageIndex % numbers.Count)).ToList();
            }
            return new string(numbers.Take(Math.Max(1, count)).ToArray());
        }

        /// <summary>
        /// Returns orientation indices from 0 to orientationCount−1. Random mode draws each one
        /// independently, so repeats can occur. Otherwise the result is consecutive pattern entries
        /// starting at the page index and wrapping around.
        /// </summary>
        private int[] GetDirectionalDirections(int pageIndex, int count, int orientationCount)
        {
            int requested = Math.Max(1, count);
            if (_settings.RandomLetters || _randomizeCurrentView)
            {
                return Enumerable.Range(0, requested).Select(value => _random.Next(0, orientationCount)).ToArray();
            }

            // A reproducible set that exercises every orientation before repeating.
            int[] pattern = orientationCount == 8
                ? new[] { 0, 4, 2, 6, 1, 5, 3, 7 }
                : new[] { 0, 2, 3, 1 };
            // With eight orientations, page 3 and count 5 read positions 3 to 7: 6, 1, 5, 3, 7.
            // With four orientations, page 1 and count 4 give 2, 3, 1, 0.
            return Enumerable.Range(0, requested).Select(value => pattern[(pageIndex + value) % pattern.Length]).ToArray();
        }

        private void SetOptotypeMode(OptotypeMode mode)
        {
            _optotypeMode = mode;
            // Switching mode always restarts at the first row rather than redrawing the current
            // one.
            ShowAcuity(0);
        }

        /// <summary>
        /// Red and green halves show the same four Snellen rows, 20/50 to 20/20, whatever the chart
        /// mode. Each half has its own row grid, so the two sides line up row by row.
        /// </summary>
        private void ShowDuochrome()
        {
            _page = _acuity.Count;
            double spacing = AppSettings.NormalizeSpacing(_settings.OptotypeSpacing);
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            Border red = new Border { Background = new SolidColorBrush(Color.FromRgb(226, 29, 47)) };
            Grid.SetColumn(red, 0);
            grid.Children.Add(red);
            Border green = new Border { Background = new SolidColorBrush(Color.FromRgb(0, 166, 81)) };
            Grid.SetColumn(green, 1);
            grid.Children.Add(green);
            Grid leftRows = new Grid();
            Grid rightRows = new Grid();
            Grid.SetColumn(leftRows, 0);
            Grid.SetColumn(rightRows, 1);
            grid.Children.Add(leftRows);
            grid.Children.Add(rightRows);
            // These are new items, so the chart list is left untouched.
            AcuityItem[] selected = new[] { new AcuityItem(50, "PLED"), new AcuityItem(40, "CFPDE"), new AcuityItem(30, "FEDCPZ"), new AcuityItem(20, "DTFOECLP") };
            for (int index = 0; index < selected.Length; index++)
            {
                leftRows.RowDefinitions.Add(new RowDefinition());
                rightRows.RowDefinitions.Add(new RowDefinition());
                AcuityItem item = selected[index];
                // With RandomLetters, each row gets fresh letters from the pool, but both halves
                // show the same text.
                string text = _settings.RandomLetters ? RandomLetters(item.Letters.Length) : item.Letters;
                double heightMm = LetterHeightMm(_settings.DistanceMm, item.Denominator);
                OptotypeView leftOptotype = new OptotypeView(text, heightMm, _settings.HorizontalPxPerMm, _settings.VerticalPxPerMm, _fromDevice, 0.65 * spacing);
                Grid.SetRow(leftOptotype, index);
                leftRows.Children.Add(leftOptotype);
                OptotypeView rightOptotype = new OptotypeView(text, heightMm, _settings.HorizontalPxPerMm, _settings.VerticalPxPerMm, _fromDevice, 0.65 * spacing);
                Grid.SetRow(rightOptotype, index);
                rightRows.Children.Add(rightOptotype);

                TextBlock leftLabel = MakeDuochromeLabel(item.Denominator, HorizontalAlignment.Left);
                Grid.SetRow(leftLabel, index);
                leftRows.Children.Add(leftLabel);
                TextBlock rightLabel = MakeDuochromeLabel(item.Denominator, HorizontalAlignment.Right);
                Grid.SetRow(rightLabel, index);
                rightRows.Children.Add(rightLabel);
            }

            ShowExamWithIndicators(grid, null);
        }

        /// <summary>
        /// Dim "20/den" tag at the outer edge of each half. The invariant culture and the "0.#"
        /// format give "20/50".
        /// </summary>
        private TextBlock MakeDuochromeLabel(double denominator, HorizontalAlignment alignment)
        {
            return new TextBlock
            {
                Text = "20/" + denominator.ToString("0.#", CultureInfo.InvariantCulture),
                FontFamily = new FontFamily("Arial"),
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromArgb(105, 0, 0, 0)),
                HorizontalAlignment = alignment,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(18, 0, 18, 0)
            };
        }

        private void ShowDial()
        {
            // Each extra screen takes a fixed index after the rows. This order must match
            // NextPage, PreviousPage and RenderCurrent, so changing one of them means changing all
            // four.
            _page = _acuity.Count + 1;
            Grid grid = new Grid { Background = Brushes.White };
            grid.Children.Add(new AstigmatismDialView());
            ShowExamWithIndicators(grid, null);
        }

        private void ShowSnellenDial()
        {
            _page = _acuity.Count + 2;
            Grid grid = new Grid { Background = Brushes.White };
            grid.Children.Add(new SnellenDialView());
            ShowExamWithIndicators(grid, T("DIAL DE SNELLEN", "SNELLEN DIAL"));
        }

        private void ShowMaddoxCross()
        {
            _page = _acuity.Count + 3;
            string note = T("Tela de apoio: usar com lente/bastão de Maddox físico.", "Support screen: use with a physical Maddox lens/rod.");
            Grid grid = new Grid { Background = Brushes.White };
            grid.Children.Add(new MaddoxCrossView(note));
            ShowExamWithIndicators(grid, T("CRUZ DE MADDOX", "MADDOX CROSS"));
        }

        private void ShowWorth()
        {
            _page = _acuity.Count + 4;
            Grid grid = new Grid { Background = Brushes.Black };
            grid.Children.Add(new WorthFourDotView());
            // The dark background switches the bottom labels to light colours.
            ShowExamWithIndicators(grid, T("LUZES DE WORTH", "WORTH 4 DOT TEST"), darkBackground: true);
        }

        /// <summary>
        /// Places an exam grid on a white stage, with the optional acuity label bottom-left and the
        /// distance bottom-right. The mirror is applied to the exam only, so the labels stay
        /// readable.
        /// </summary>
        private void ShowExamWithIndicators(Grid exam, string acuityLabel, bool darkBackground = false)
        {
            ApplyMirror(exam);
            Grid stage = new Grid { Background = Brushes.White };
            stage.Children.Add(exam);
            if (!string.IsNullOrEmpty(acuityLabel))
            {
                TextBlock acuity = MakeText(acuityLabel, 26, darkBackground ? new SolidColorBrush(Color.FromRgb(210, 210, 210)) : new SolidColorBrush(Color.FromRgb(175, 177, 181)), FontWeights.Bold);
                acuity.HorizontalAlignment = HorizontalAlignment.Left;
                acuity.VerticalAlignment = VerticalAlignment.Bottom;
                acuity.TextAlignment = TextAlignment.Left;
                acuity.Margin = new Thickness(24, 0, 0, 12);
                stage.Children.Add(acuity);
            }
            TextBlock distance = new TextBlock { Text = T("DISTÂNCIA EM USO: ", "DISTANCE IN USE: ") + (_settings.DistanceMm / 1000.0).ToString("0.#", UiText.Culture(_settings)) + " m", FontFamily = new FontFamily("Arial"), FontSize = 14, FontWeight = FontWeights.Bold, Foreground = darkBackground ? Brushes.White : new SolidColorBrush(Color.FromRgb(24, 55, 105)), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 24, 12) };
            stage.Children.Add(distance);
            Content = stage;
        }

        private void ApplyMirror(UIElement element)
        {
            if (_settings.Mirror)
            {
                // Flips horizontally around the window centre taken from ActualWidth and
                // ActualHeight, so it relies on the window already being laid out. When Mirror is
                // off nothing is set, and since grids are rebuilt each time, no flip is left over.
                element.RenderTransform = new ScaleTransform(-1, 1, ActualWidth / 2.0, ActualHeight / 2.0);
            }
        }

        /// <summary>
        /// Redraws whichever screen the index names after a setting changes. A negative index draws
        /// row 0.
        /// </summary>
        private void RenderCurrent()
        {
            if (_page < _acuity.Count)
            {
                ShowAcuity(Math.Max(0, _page));
            }
            else if (_page == _acuity.Count)
            {
                ShowDuochrome();
            }
            else if (_page == _acuity.Count + 1)
            {
                ShowDial();
            }
            else if (_page == _acuity.Count + 2)
            {
                ShowSnellenDial();
            }
            else if (_page == _acuity.Count + 3)
            {
                ShowMaddoxCross();
            }
            else
            {
                ShowWorth();
            }
        }

        /// <summary>
        /// Moves forward one screen. After the Worth screen it wraps to row 0, and from -1 it also
        /// goes to row 0.
        /// </summary>
        private void NextPage()
        {
            if (_page < _acuity.Count - 1)
            {
                ShowAcuity(_page + 1);
            }
            else if (_page == _acuity.Count - 1)
            {
                ShowDuochrome();
            }
            else if (_page == _acuity.Count)
            {
                ShowDial();
            }
            else if (_page == _acuity.Count + 1)
            {
                ShowSnellenDial();
            }
            else if (_page == _acuity.Count + 2)
            {
                ShowMaddoxCross();
            }
            else if (_page == _acuity.Count + 3)
            {
                ShowWorth();
            }
            else
            {
                ShowAcuity(0);
            }
        }

        /// <summary>
        /// Moves back one screen. Row 0 and the start screen both lead to row 0, and duochrome goes
        /// back to the last row.
        /// </summary>
        private void PreviousPage()
        {
            if (_page <= 0)
            {
                ShowAcuity(0);
            }
            else if (_page <= _acuity.Count - 1)
            {
                ShowAcuity(_page - 1);
            }
            else if (_page == _acuity.Count)
            {
                ShowAcuity(_acuity.Count - 1);
            }
            else if (_page == _acuity.Count + 1)
            {
                ShowDuochrome();
            }
            else if (_page == _acuity.Count + 2)
            {
                ShowDial();
            }
            else if (_page == _acuity.Count + 3)
            {
                ShowSnellenDial();
            }
            else
            {
                ShowMaddoxCross();
            }
        }

        private void RandomizeCurrent()
        {
            // Acts only on acuity rows.
            if (_page >= 0 && _page < _acuity.Count)
            {
                // In Letters mode the new letters are stored in the item, so they are still there
                // when the row is shown again. In other modes the flag makes the pickers shuffle
                // this one render only.
                if (_optotypeMode == OptotypeMode.Letters)
                {
                    _acuity[_page].Letters = RandomLetters(_acuity[_page].Letters.Length);
                }
                else
                {
                    _randomizeCurrentView = true;
                }
                try
                {
                    ShowAcuity(_page);
                }
                finally
                {
                    _randomizeCurrentView = false;
                }
            }
        }

        private void RandomizeAllAcuity()
        {
            foreach (AcuityItem item in _acuity)
            {
                item.Letters = RandomLetters(item.Letters.Length);
            }
        }

        private string RandomLetters(int count)
        {
            // Shuffles the pool and takes count letters, so a row never repeats a letter. The
            // result is never longer than the pool: nine letters for Snellen, ten for logMAR.
            return new string(_letterPool.OrderBy(c => _random.Next()).Take(count).ToArray());
        }

        private void SetDistance(double mm)
        {
            // Saved immediately, then redrawn so letter sizes follow the new distance.
            _settings.DistanceMm = mm;
            _settings.Save(_settingsPath);
            RenderCurrent();
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // On the start screen only Escape and the start keys are handled; any other key
            // returns unhandled and keeps routing. Key.Next and Key.Prior are Page Down and Page
            // Up, and Key.Back is Backspace.
            if (_page < 0)
            {
                if (e.Key == Key.Escape)
                {
                    Close();
                }
                else if (e.Key == Key.Return || e.Key == Key.Space || e.Key == Key.Right || e.Key == Key.Down || e.Key == Key.Next)
                {
                    ShowAcuity(0);
                }
                else
                {
                    return;
                }
                e.Handled = true;
                return;
            }
            // Most commands have letter and digit aliases, on both the main row and the keypad.
            // Jump keys go straight to their screen from any exam page.
            if (e.Key == Key.Right || e.Key == Key.Next || e.Key == Key.Space || e.Key == Key.Down) { NextPage(); }
            else if (e.Key == Key.Left || e.Key == Key.Prior || e.Key == Key.Back || e.Key == Key.Up) { PreviousPage(); }
            else if (e.Key == Key.R || e.Key == Key.D8 || e.Key == Key.NumPad8) { RandomizeCurrent(); }
            else if (e.Key == Key.B || e.Key == Key.V || e.Key == Key.D6 || e.Key == Key.NumPad6) { ShowDuochrome(); }
            else if (e.Key == Key.A || e.Key == Key.D5 || e.Key == Key.NumPad5) { ShowDial(); }
            else if (e.Key == Key.S) { ShowSnellenDial(); }
            else if (e.Key == Key.X) { ShowMaddoxCross(); }
            else if (e.Key == Key.W || e.Key == Key.D9 || e.Key == Key.NumPad9) { ShowWorth(); }
            else if (e.Key == Key.D1 || e.Key == Key.NumPad1 || e.Key == Key.L) { SetOptotypeMode(OptotypeMode.Letters); }
            else if (e.Key == Key.D2 || e.Key == Key.NumPad2 || e.Key == Key.D) { SetOptotypeMode(OptotypeMode.ChildSymbols); }
            else if (e.Key == Key.D3 || e.Key == Key.NumPad3 || e.Key == Key.N) { SetOptotypeMode(OptotypeMode.Numbers); }
            else if (e.Key == Key.D4 || e.Key == Key.NumPad4 || e.Key == Key.E) { SetOptotypeMode(OptotypeMode.DirectionalE); }
            else if (e.Key == Key.D0 || e.Key == Key.NumPad0 || e.Key == Key.C) { SetOptotypeMode(OptotypeMode.LandoltC); }
            else if (e.Key == Key.M || e.Key == Key.D7 || e.Key == Key.NumPad7)
            {
                // Toggled, saved at once, and redrawn so the flip takes effect on the current
                // screen.
                _settings.Mirror = !_settings.Mirror;
                _settings.Save(_settingsPath);
                RenderCurrent();
            }
            else if (e.Key == Key.Escape) { Close(); }
            else { return; }
            // Marking the key handled stops further routing. Unrecognized keys returned earlier
            // and stay unhandled.
            e.Handled = true;
        }
    }
}
