/*
 * Custom WPF elements paint eye-exam charts directly in OnRender: a row of picture symbols sized
 * from a millimetre height, a twelve-spoke clock dial, a cross with graduated arms, a four-dot
 * pattern on black, and a fifteen-degree astigmatism dial with axis labels. Each element draws
 * from its own ActualWidth and ActualHeight and centres its figure there, so layout must give it a
 * size first. The elements share no state. Only the symbol row and the cross take constructor
 * input, and only the symbol row converts device pixels to layout units, through the matrix it is
 * given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace MelriLia.Optotipo
{
    /// <summary>
    /// Draws a centred horizontal row of symbols: each is defined in a unit square, then stretched
    /// to its cell on screen.
    /// </summary>
    internal sealed class ChildSymbolView : FrameworkElement
    {
        /// <summary>
        /// The product _heightMm * _h (or * _v) is passed to PxX/PxY as a pixel count, and
        /// _gapFactor sets the space between symbols as a fraction of symbol width.
        /// </summary>
        private readonly int[] _symbols; private readonly double _heightMm; private readonly double _h, _v, _gapFactor; private readonly Matrix _fromDevice;
        public ChildSymbolView(int[] symbols, double heightMm, double h, double v, Matrix fromDevice, double gapFactor = 0.65)
        {
            _symbols = symbols; _heightMm = heightMm; _h = h; _v = v; _gapFactor = gapFactor; _fromDevice = fromDevice; SnapsToDevicePixels = true;
        }
        /// <summary>
        /// Only the matrix diagonal is used, so any rotation, skew or offset in _fromDevice has no
        /// effect on sizes.
        /// </summary>
        private double PxX(double pixels) => pixels * _fromDevice.M11;
        private double PxY(double pixels) => pixels * _fromDevice.M22;
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            // Null or empty input draws nothing, which also keeps the (Length - 1) gap term below
            // from going negative.
            if (_symbols == null || _symbols.Length == 0) return;
            double symbolW = PxX(_heightMm * _h);
            double symbolH = PxY(_heightMm * _v);
            double gap = symbolW * _gapFactor;
            // Example: three symbols 40 wide with factor 0.65 give gap 26 and total 3*40 + 2*26 =
            // 172, so the row starts 86 units left of centre.
            double totalWidth = _symbols.Length * symbolW + (_symbols.Length - 1) * gap;
            // A row wider than the element gets a negative left and overflows both edges equally.
            double left = (ActualWidth - totalWidth) / 2.0;
            double top = (ActualHeight - symbolH) / 2.0;
            foreach (int symbol in _symbols)
            {
                // Maps the unit square onto this cell (x scaled by symbolW, y by symbolH, then
                // moved to left, top) so DrawSymbol can use 0 to 1 coordinates; the Pop keeps
                // transforms from compounding across cells.
                dc.PushTransform(new MatrixTransform(new Matrix(symbolW, 0, 0, symbolH, left, top)));
                DrawSymbol(dc, symbol);
                dc.Pop();
                left += symbolW + gap;
            }
        }
        /// <summary>
        /// Any code other than 0, 1 or 2 falls through to the last shape, so out-of-range values
        /// still draw something.
        /// </summary>
        private static void DrawSymbol(DrawingContext dc, int symbol)
        {
            if (symbol == 0)
            {
                // Casa (house)
                var house = GeometryFromPoints(new Point[]{
                    new Point(.04,.43),new Point(.50,.03),new Point(.96,.43),new Point(.84,.43),new Point(.84,.96),new Point(.16,.96),new Point(.16,.43)
                });
                dc.DrawGeometry(Brushes.Black, null, house);
                // The white rectangle is painted over the filled outline to cut an opening out of
                // it.
                dc.DrawRectangle(Brushes.White, null, new Rect(.42, .62, .16, .34)); return;
            }
            if (symbol == 1) // Estrela
            {
                var star = new List<Point>();
                // Ten points alternate between radius .48 at even i and .21 at odd i, 36 degrees
                // apart, starting straight up, which gives five points.
                for (int i = 0; i < 10; i++)
                {
                    double angle = -Math.PI / 2 + i * Math.PI / 5;
                    double radius = i % 2 == 0 ? .48 : .21;
                    star.Add(new Point(.5 + radius * Math.Cos(angle), .5 + radius * Math.Sin(angle)));
                }
                dc.DrawGeometry(Brushes.Black, null, GeometryFromPoints(star)); return;
            }
            if (symbol == 2) // Coração
            {
                var heart = new StreamGeometry();
                using (var c = heart.Open())
                {
                    // The filled, closed figure starts at the bottom tip; four cubic curves run up
                    // the left lobe, dip to (.5, .23), cross the right lobe and return to the tip.
                    c.BeginFigure(new Point(.5, .94), true, true);
                    c.BezierTo(new Point(.42, .83), new Point(.06, .59), new Point(.06, .31), true, false);
                    c.BezierTo(new Point(.06, .06), new Point(.37, 0), new Point(.50, .23), true, false);
                    c.BezierTo(new Point(.63, 0), new Point(.94, .06), new Point(.94, .31), true, false);
                    c.BezierTo(new Point(.94, .59), new Point(.58, .83), new Point(.50, .94), true, false);
                }
                heart.Freeze();
                dc.DrawGeometry(Brushes.Black, null, heart); return;
            }
            // Aviãozinho
            dc.DrawEllipse(Brushes.Black, null, new Point(.48, .50), .36, .28);
            // The triangle extends from the right edge of the ellipse; the small white dot is
            // drawn last so it shows on top of the black.
            var wing = GeometryFromPoints(new Point[] { new Point(.76, .50), new Point(.98, .22), new Point(.98, .78) });
            dc.DrawGeometry(Brushes.Black, null, wing);
            dc.DrawEllipse(Brushes.White, null, new Point(.31, .43), .045, .045);
        }
        /// <summary>
        /// Builds one filled, closed polygon from the first point through the rest; at least one
        /// point is needed because p[0] is read unchecked.
        /// </summary>
        private static StreamGeometry GeometryFromPoints(IEnumerable<Point> points)
        {
            var p = points.ToList();
            var g = new StreamGeometry();
            using (var c = g.Open())
            {
                c.BeginFigure(p[0], true, true);
                c.PolyLineTo(p.Skip(1).ToList(), true, false);
            }
            g.Freeze();
            return g;
        }
    }

    /// <summary>
    /// Paints a white background and twelve spokes at clock positions, every third spoke heavier,
    /// numbered just outside their ends.
    /// </summary>
    internal sealed class SnellenDialView : FrameworkElement
    {
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, ActualWidth, ActualHeight));
            // The spoke radius is 34% of the shorter side, and the hour numbers sit at 1.14 times
            // that radius.
            double outer = Math.Min(ActualWidth, ActualHeight) * 0.34;
            Point c = new Point(ActualWidth / 2, ActualHeight / 2);
            double inner = outer * 0.10;
            Pen major = new Pen(new SolidColorBrush(Color.FromRgb(26,30,34)), 3);
            Pen minor = new Pen(new SolidColorBrush(Color.FromRgb(26,30,34)), 1.4);
            Typeface tf = new Typeface(new FontFamily("Arial"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
            for (int i=0;i<12;i++)
            {
                // i = 0 points straight up and is labelled 12; each step turns 30 degrees
                // clockwise because screen y grows downward.
                double angle = -90 + i * 30; double rad = angle*Math.PI/180;
                Point a = new Point(c.X + inner*Math.Cos(rad), c.Y + inner*Math.Sin(rad));
                Point b = new Point(c.X + outer*Math.Cos(rad), c.Y + outer*Math.Sin(rad));
                dc.DrawLine(i%3==0?major:minor,a,b);
                int hour = i==0?12:i;
                var text = new FormattedText(hour.ToString(CultureInfo.InvariantCulture),CultureInfo.InvariantCulture,FlowDirection.LeftToRight,tf,28,Brushes.Black);
                double tr = outer*1.14;
                dc.DrawText(text,new Point(c.X + tr*Math.Cos(rad)-text.Width/2, c.Y + tr*Math.Sin(rad)-text.Height/2));
            }
            // The disc has radius outer * .16, larger than the spokes' inner end at outer * .10,
            // so it covers the spokes' centre ends before the two title lines go on top.
            dc.DrawEllipse(Brushes.White, new Pen(Brushes.Gray,1.2), c, outer*.16,outer*.16);
            DrawCenteredText(dc,"DIAL",c.X,c.Y-15,13,Brushes.Gray,FontWeights.Bold);
            DrawCenteredText(dc,"SNELLEN",c.X,c.Y+8,18,Brushes.Black,FontWeights.Bold);
        }
        /// <summary>
        /// Subtracts half the measured width and height so the text box is centred on (x, y).
        /// </summary>
        private static void DrawCenteredText(DrawingContext dc,string text,double x,double y,double size,Brush brush,FontWeight weight)
        {
            var t=new FormattedText(text,CultureInfo.GetCultureInfo("pt-BR"),FlowDirection.LeftToRight,new Typeface(new FontFamily("Arial"),FontStyles.Normal,weight,FontStretches.Normal),size,brush);
            dc.DrawText(t,new Point(x-t.Width/2,y-t.Height/2));
        }
    }

    internal sealed class MaddoxCrossView : FrameworkElement
    {
        private readonly string _note; public MaddoxCrossView(string note) { _note=note; }
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            dc.DrawRectangle(Brushes.White,null,new Rect(0,0,ActualWidth,ActualHeight));
            Point c = new Point(ActualWidth/2,ActualHeight/2);
            // The cross spans 70% of the shorter side; each arm of length radius is split into six
            // steps.
            double size=Math.Min(ActualWidth,ActualHeight)*0.70; double radius=size/2;
            Pen dark=new Pen(new SolidColorBrush(Color.FromRgb(28,31,36)),3), light=new Pen(new SolidColorBrush(Color.FromRgb(28,31,36)),2),ruler=new Pen(new SolidColorBrush(Color.FromRgb(120,125,130)),1);
            dc.DrawLine(dark,new Point(c.X-radius,c.Y),new Point(c.X+radius,c.Y));
            dc.DrawLine(dark,new Point(c.X,c.Y-radius),new Point(c.X,c.Y+radius));
            double step=radius/6;
            for (int i=-6;i<=6;i++)
            {
                // Ticks run from -6 to 6 skipping the centre; even steps get the taller, heavier
                // tick and a label showing the distance from centre. Example: radius 210 gives
                // step 35, so i = -4 sits 140 left of centre and is labelled 4.
                if(i==0)continue; double x=c.X+i*step, y=c.Y+i*step; bool major=i%2==0; double hh=major?18:10;
                dc.DrawLine(major?light:ruler,new Point(x,c.Y-hh),new Point(x,c.Y+hh));
                dc.DrawLine(major?light:ruler,new Point(c.X-hh,y),new Point(c.X+hh,y));
                if(major)
                {
                    // Labels go 36 units below the horizontal arm and 36 units right of the
                    // vertical arm, clear of the 18-unit major ticks.
                    DrawCenteredText(dc,Math.Abs(i).ToString(CultureInfo.InvariantCulture),x,c.Y+36,15,Brushes.DimGray,FontWeights.Bold);
                    DrawCenteredText(dc,Math.Abs(i).ToString(CultureInfo.InvariantCulture),c.X+36,y,15,Brushes.DimGray,FontWeights.Bold);
                }
            }
            // A red disc with a white centre, drawn after the arms, marks the crossing.
            dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(226,29,47)),null,c,11,11);
            dc.DrawEllipse(Brushes.White,null,c,3.8,3.8);
            // The title sits 48 units above the top of the vertical arm and the note 42 units
            // below its bottom.
            DrawCenteredText(dc,"CRUZ DE MADDOX",c.X,c.Y-radius-48,28,Brushes.Black,FontWeights.Bold);
            DrawCenteredText(dc,_note,c.X,c.Y+radius+42,16,new SolidColorBrush(Color.FromRgb(105,110,118)),FontWeights.Bold);
        }
        /// <summary>
        /// Same centring as the dial's helper: the text box is centred on (x, y).
        /// </summary>
        private static void DrawCenteredText(DrawingContext dc,string text,double x,double y,double size,Brush brush,FontWeight weight)
        {
            var t=new FormattedText(text,CultureInfo.GetCultureInfo("pt-BR"),FlowDirection.LeftToRight,new Typeface(new FontFamily("Arial"),FontStyles.Normal,weight,FontStretches.Normal),size,brush);
            dc.DrawText(t,new Point(x-t.Width/2,y-t.Height/2));
        }
    }

    internal sealed class WorthFourDotView : FrameworkElement
    {
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            // The black fill is painted first so the four dots stand out against it.
            dc.DrawRectangle(Brushes.Black,null,new Rect(0,0,ActualWidth,ActualHeight));
            // Dots have radius r / 2 and sit r * 1.45 from centre. Example: a shorter side of 400
            // gives r = 42, dot radius 21 and offset about 61.
            double r=Math.Min(ActualWidth,ActualHeight)*0.105; double d=r/2; double off=r*1.45;
            Point c=new Point(ActualWidth/2,ActualHeight/2);
            // Vermelho em cima; verdes lateralmente; branco embaixo.
            dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(235,28,36)),null,new Point(c.X,c.Y-off),d,d);
            dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(0,190,90)),null,new Point(c.X-off,c.Y),d,d);
            dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(0,190,90)),null,new Point(c.X+off,c.Y),d,d);
            dc.DrawEllipse(Brushes.White,null,new Point(c.X,c.Y+off),d,d);
        }
    }

    internal sealed class AstigmatismDialView : FrameworkElement
    {
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            // inner at 22% of outer leaves a clear centre that the white disc drawn last covers.
            double outer=Math.Min(ActualWidth,ActualHeight)*0.34;
            Point c=new Point(ActualWidth/2,ActualHeight/2);
            double inner=outer*0.22;
            Pen pen=new Pen(new SolidColorBrush(Color.FromRgb(36,40,43)),1.4);
            Typeface tf=new Typeface("Arial");
            // Twenty-four spokes, one every 15 degrees, starting at 3 o'clock on the positive x
            // axis and turning clockwise.
            for(int deg=0;deg<360;deg+=15)
            {
                double rad=deg*Math.PI/180;
                Point a=new Point(c.X+inner*Math.Cos(rad),c.Y+inner*Math.Sin(rad));
                Point b=new Point(c.X+outer*Math.Cos(rad),c.Y+outer*Math.Sin(rad));
                dc.DrawLine(pen,a,b);
                // Maps screen angle to the minus-cylinder axis for that spoke in TABO notation (read
                // by the examiner facing the patient): its clock hour times 30, with 0 shown as 180.
                // Example: deg 0 (3 o'clock) gives 90, deg 90 (6 o'clock) gives 180 and deg 300
                // (1 o'clock) gives 30.
                int axis=(90+deg)%180; if(axis==0)axis=180;
                var t=new FormattedText(axis.ToString(CultureInfo.InvariantCulture)+"°",CultureInfo.GetCultureInfo("pt-BR"),FlowDirection.LeftToRight,tf,12,new SolidColorBrush(Color.FromRgb(0,169,157)));
                // Axis labels sit at 1.27 times outer, outside the hour numbers at 1.08, so the
                // two rings of text do not overlap.
                double lr=outer*1.27;
                dc.DrawText(t,new Point(c.X+lr*Math.Cos(rad)-t.Width/2,c.Y+lr*Math.Sin(rad)-t.Height/2));
            }
            for(int h=1;h<=12;h++)
            {
                // h = 3 gives angle 0, to the right, and h = 12 gives 270 degrees, straight up.
                double ang=(-90+h*30)*Math.PI/180;
                var t=new FormattedText(h.ToString(CultureInfo.InvariantCulture),CultureInfo.InvariantCulture,FlowDirection.LeftToRight,new Typeface(new FontFamily("Arial"),FontStyles.Normal,FontWeights.Bold,FontStretches.Normal),19,Brushes.Black);
                double lr=outer*1.08;
                dc.DrawText(t,new Point(c.X+lr*Math.Cos(ang)-t.Width/2,c.Y+lr*Math.Sin(ang)-t.Height/2));
            }
            // Drawn after the spokes, the white disc hides their inner ends; the two title lines
            // are then written over it.
            dc.DrawEllipse(Brushes.White,new Pen(Brushes.LightGray,1),c,inner,inner);
            var dial=new FormattedText("DIAL",CultureInfo.InvariantCulture,FlowDirection.LeftToRight,new Typeface(new FontFamily("Arial"),FontStyles.Normal,FontWeights.Bold,FontStretches.Normal),10,Brushes.Gray);
            var ast=new FormattedText("ASTIGMATA",CultureInfo.InvariantCulture,FlowDirection.LeftToRight,new Typeface(new FontFamily("Arial"),FontStyles.Normal,FontWeights.Bold,FontStretches.Normal),13,Brushes.Black);
            dc.DrawText(dial,new Point(c.X-dial.Width/2,c.Y-13)); dc.DrawText(ast,new Point(c.X-ast.Width/2,c.Y+1));
        }
    }
}
