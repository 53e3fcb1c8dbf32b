/*
 * Renders rows of chart optotypes as WPF elements that draw their own geometry in OnRender.
 * OptotypeView draws a string of letters, and DirectionalOptotypeView draws one symbol repeated at
 * several rotations, with a ring that has a gap when the symbol is 'C'. Both size each symbol from
 * _heightMm times _v, scaled by the diagonal of the fromDevice matrix, and stretch it horizontally
 * by _h/_v. Items are separated by a gap proportional to the height, and the whole row is centred
 * in the element's actual size. AcuityItem pairs a denominator with its letters, label and
 * optional LogMar value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace MelriLia.Optotipo
{
    internal sealed class AcuityItem
    {
        public double Denominator;
        public string Letters;
        public string Label;
        public double? LogMar;

        public AcuityItem(double denominator, string letters, string label = null, double? logMar = null)
        {
            Denominator = denominator;
            Letters = letters;
            // The default label is "20/" plus the denominator with at most one decimal, formatted
            // with the invariant culture so the separator is always a dot: 40 gives "20/40" and
            // 12.5 gives "20/12.5".
            Label = label ?? "20/" + denominator.ToString("0.#", CultureInfo.InvariantCulture);
            LogMar = logMar;
        }
    }

    internal sealed class OptotypeView : FrameworkElement
    {
        readonly string _letters;
        readonly double _heightMm;
        readonly double _h;
        readonly double _v;
        readonly double _gapFactor;
        readonly Matrix _fromDevice;

        public OptotypeView(string letters, double heightMm, double h, double v, Matrix fromDevice, double gapFactor = 0.65)
        {
            _letters = letters;
            _heightMm = heightMm;
            _h = h;
            _v = v;
            _gapFactor = gapFactor;
            _fromDevice = fromDevice;
            SnapsToDevicePixels = true;
        }

        /// <summary>
        /// Uses only the matrix's horizontal and vertical scale factors; its translation and skew
        /// parts are ignored.
        /// </summary>
        double PxX(double pixels) { return pixels * _fromDevice.M11; }
        double PxY(double pixels) { return pixels * _fromDevice.M22; }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            // Nothing is drawn for empty text or before layout has given the element a size.
            if (string.IsNullOrEmpty(_letters) || ActualWidth <= 0 || ActualHeight <= 0)
                return;

            FontFamily family;
            // The font is looked up in the application folder; if building the family throws,
            // Arial is used instead.
            try
            {
                family = new FontFamily(new Uri(AppDomain.CurrentDomain.BaseDirectory, UriKind.Absolute), "./#Optician Sans");
            }
            catch
            {
                family = new FontFamily("Arial");
            }
            var typeface = new Typeface(family, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            double targetHeight = PxY(_heightMm * _v);
            GlyphTypeface gtf;
            // CapsHeight is a fraction of the em size, so dividing by it makes capital letters
            // reach targetHeight: with capsHeight 0.7 and targetHeight 50, fontEm is about 71.4. A
            // fixed fraction is used when no glyph typeface is available.
            double capsHeight = typeface.TryGetGlyphTypeface(out gtf) ? gtf.CapsHeight : 0.71630859375;
            double fontEm = targetHeight / capsHeight;
            // A zero _v would make the ratio undefined, so in that case no horizontal stretch is
            // applied.
            double scaleX = _v == 0 ? 1.0 : (_h / _v);
            var letterGap = PxX(_heightMm * _h * _gapFactor);

            var geometries = new List<Geometry>();
            var bounds = new List<Rect>();
            var advances = new List<double>();
            double totalWidth = 0;
            foreach (char c in _letters)
            {
                var ft = new FormattedText(
                    c.ToString(),
                    CultureInfo.GetCultureInfo("pt-BR"),
                    FlowDirection.LeftToRight,
                    typeface,
                    fontEm,
                    Brushes.Black);
                var g = ft.BuildGeometry(new Point(0, 0));
                var b = g.Bounds;
                geometries.Add(g);
                bounds.Add(b);
                // Spacing uses each glyph's ink bounds rather than the font's advance width, so
                // the gap is measured between visible strokes.
                double advance = b.Width * scaleX;
                advances.Add(advance);
                totalWidth += advance;
            }
            // n letters have n - 1 gaps, so five letters add four gaps.
            totalWidth += Math.Max(0, geometries.Count - 1) * letterGap;

            double x = (ActualWidth - totalWidth) / 2.0;
            for (int i = 0; i < geometries.Count; i++)
            {
                var g = geometries[i];
                var b = bounds[i];
                // Centres each glyph's ink box vertically; subtracting b.Y cancels the offset of
                // geometry built at origin (0,0).
                double y = (ActualHeight - b.Height) / 2.0 - b.Y;

                Matrix transform = Matrix.Identity;
                transform.Scale(scaleX, 1.0);
                // Scaling first and then translating by x - b.X*scaleX puts the stretched glyph's
                // left ink edge exactly at x.
                transform.Translate((x - b.X * scaleX), y);
                dc.PushTransform(new MatrixTransform(transform));
                dc.DrawGeometry(Brushes.Black, null, g);
                dc.Pop();
                x += advances[i] + letterGap;
            }
        }
    }

    internal sealed class DirectionalOptotypeView : FrameworkElement
    {
        readonly char _symbol;
        readonly int[] _directions;
        readonly double _angleStep;
        readonly double _heightMm;
        readonly double _h;
        readonly double _v;
        readonly double _gapFactor;
        readonly Matrix _fromDevice;

        public DirectionalOptotypeView(char symbol, int[] directions, double angleStep, double heightMm, double h, double v, Matrix fromDevice, double gapFactor = 0.65)
        {
            _symbol = symbol;
            _directions = directions;
            _angleStep = angleStep;
            _heightMm = heightMm;
            _h = h;
            _v = v;
            _gapFactor = gapFactor;
            _fromDevice = fromDevice;
            SnapsToDevicePixels = true;
        }

        double PxX(double pixels) { return pixels * _fromDevice.M11; }
        double PxY(double pixels) { return pixels * _fromDevice.M22; }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            if (_directions == null || _directions.Length == 0 || ActualWidth <= 0 || ActualHeight <= 0)
                return;

            FontFamily family;
            try
            {
                family = new FontFamily(new Uri(AppDomain.CurrentDomain.BaseDirectory, UriKind.Absolute), "./#Optician Sans");
            }
            catch
            {
                family = new FontFamily("Arial");
            }
            var typeface = new Typeface(family, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            double targetHeight = PxY(_heightMm * _v);
            GlyphTypeface gtf;
            double capsHeight = typeface.TryGetGlyphTypeface(out gtf) ? gtf.CapsHeight : 0.71630859375;
            double fontEm = targetHeight / capsHeight;
            double scaleX = _v == 0 ? 1.0 : (_h / _v);
            var gapPx = PxX(_heightMm * _h * _gapFactor);

            Geometry symbolGeometry;
            double baseScale;

            // The C is built with unit height, so baseScale alone brings it to targetHeight; other
            // symbols are already built at fontEm and need no extra scale.
            if (_symbol == 'C')
            {
                symbolGeometry = CreateLandoltCGeometry();
                baseScale = targetHeight / symbolGeometry.Bounds.Height;
            }
            else
            {
                var ft = new FormattedText(
                    _symbol.ToString(),
                    CultureInfo.GetCultureInfo("pt-BR"),
                    FlowDirection.LeftToRight,
                    typeface,
                    fontEm,
                    Brushes.Black);
                symbolGeometry = ft.BuildGeometry(new Point(0, 0));
                baseScale = 1.0;
            }

            var bounds = symbolGeometry.Bounds;
            var geometries = new List<Geometry>();
            var geometryBounds = new List<Rect>();
            double totalWidth = 0;

            // Each direction moves the symbol's centre to the origin, rotates it by dir *
            // _angleStep degrees, then stretches it. Matrix calls append, so the stretch follows
            // the screen axes rather than the rotated shape. With _angleStep 90 and dir 1, the C's
            // right-hand opening turns to face down.
            foreach (int dir in _directions)
            {
                Matrix transform = Matrix.Identity;
                transform.Translate(-bounds.X - bounds.Width / 2.0, -bounds.Y - bounds.Height / 2.0);
                transform.Rotate(dir * _angleStep);
                transform.Scale(baseScale * scaleX, baseScale);

                // Each direction gets its own clone, because one geometry holds only one
                // Transform.
                Geometry geometry = symbolGeometry.Clone();
                geometry.Transform = new MatrixTransform(transform);

                Rect geometryBound = geometry.Bounds;
                geometries.Add(geometry);
                geometryBounds.Add(geometryBound);
                // Width is taken after rotation, so each symbol reserves its rotated extent in the
                // row.
                totalWidth += geometryBound.Width;
            }

            totalWidth += Math.Max(0, geometries.Count - 1) * gapPx;
            double x = (ActualWidth - totalWidth) / 2.0;
            for (int i = 0; i < geometries.Count; i++)
            {
                Rect geometryBound = geometryBounds[i];
                // Centres on the midpoint of the transformed bounds, which need not be symmetric
                // about zero.
                double y = ActualHeight / 2.0 - (geometryBound.Top + geometryBound.Bottom) / 2.0;
                dc.PushTransform(new TranslateTransform(x - geometryBound.Left, y));
                dc.DrawGeometry(Brushes.Black, null, geometries[i]);
                dc.Pop();
                x += geometryBound.Width + gapPx;
            }
        }

        /// <summary>
        /// A ring of outer diameter 1 and stroke 0.2, with a slot 0.2 high cut through its right
        /// side from x 0.29 to 0.51, so the opening is as wide as the stroke. The slot leaves the
        /// overall height at 1.
        /// </summary>
        static Geometry CreateLandoltCGeometry()
        {
            var outer = new EllipseGeometry(new Point(0, 0), 0.5, 0.5);
            var inner = new EllipseGeometry(new Point(0, 0), 0.3, 0.3);
            var ring = new CombinedGeometry(GeometryCombineMode.Exclude, outer, inner);
            var opening = new RectangleGeometry(new Rect(0.29, -0.1, 0.22, 0.2));
            return new CombinedGeometry(GeometryCombineMode.Exclude, ring, opening);
        }
    }
}
