/*
 * Paints the updater's surfaces as WPF brushes. Each public method draws layered gradients, glows
 * and top highlights into a clipped DrawingGroup sized w by h, then wraps it in a DrawingBrush
 * stretched over the element. Linear and Circle reproduce CSS gradient geometry in absolute
 * coordinates. Button brushes stay unfrozen and are registered in a weak table so SetMotion can
 * animate their gradient. The panel's launch glow is a blurred bitmap computed once and cached.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace UpdaterInterface {
  public static class SitePaint {
    static BitmapSource launchGlow;
    /// <summary>
    /// Keyed weakly by the returned brush, so an entry disappears with its brush and never needs
    /// manual removal.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Brush, ButtonMotion> motions = new System.Runtime.CompilerServices.ConditionalWeakTable<Brush, ButtonMotion>();

    /// <summary>
    /// Start and End hold the resting gradient points restored when motion stops. Travel is the
    /// horizontal shift of one sweep, and Enabled prevents restarting an animation that is already
    /// running.
    /// </summary>
    sealed class ButtonMotion {
      public LinearGradientBrush Gradient;
      public Point Start;
      public Point End;
      public double Travel;
      public bool Enabled;
    }

    /// <summary>
    /// Alpha is given as 0..1 and rounded to a byte, so .78 becomes 199.
    /// </summary>
    static Color Rgba(int r, int g, int b, double a) {
      return Color.FromArgb((byte)Math.Round(a * 255), (byte)r, (byte)g, (byte)b);
    }

    static Color Rgb(int r, int g, int b) {
      return Rgba(r, g, b, 1);
    }

    static Color Clear(Color c) {
      return Color.FromArgb(0, c.R, c.G, c.B);
    }

    static GradientStop Stop(Color color, double position) {
      return new GradientStop(color, position);
    }

    /// <summary>
    /// Follows the CSS angle convention: 0° points up, 90° right, 180° down. The gradient line runs
    /// through the box centre with length |w·sin| + |h·cos|. For example, 180° on a 100×40 box
    /// gives dx 0, dy 1, length 40, from (50,0) to (50,40). The brush is frozen, so callers that
    /// animate it must clone it.
    /// </summary>
    static LinearGradientBrush Linear(Rect box, double degrees, params GradientStop[] stops) {
      double a = degrees * Math.PI / 180d;
      double dx = Math.Sin(a);
      double dy = -Math.Cos(a);
      double line = Math.Abs(box.Width * dx) + Math.Abs(box.Height * dy);
      double cx = box.X + box.Width / 2;
      double cy = box.Y + box.Height / 2;
      var brush = new LinearGradientBrush {
        MappingMode = BrushMappingMode.Absolute,
        StartPoint = new Point(cx - dx * line / 2, cy - dy * line / 2),
        EndPoint = new Point(cx + dx * line / 2, cy + dy * line / 2),
        ColorInterpolationMode = ColorInterpolationMode.SRgbLinearInterpolation,
        SpreadMethod = GradientSpreadMethod.Pad
      };
      foreach (GradientStop stop in stops) brush.GradientStops.Add(stop);
      brush.Freeze();
      return brush;
    }

    /// <summary>
    /// The x and y values are fractions of the box locating the centre. The radius reaches the
    /// farthest corner. For example, centre (.5,.5) on a 100×40 box gives a radius of √(50²+20²) ≈
    /// 53.9.
    /// </summary>
    static RadialGradientBrush Circle(Rect box, double x, double y, params GradientStop[] stops) {
      double cx = box.X + x * box.Width;
      double cy = box.Y + y * box.Height;
      // Match CSS radial-gradient(circle at x% y%), which uses the farthest corner, not the farthest element edge.
      double right = Math.Max(Math.Abs(cx - box.Left), Math.Abs(cx - box.Right));
      double bottom = Math.Max(Math.Abs(cy - box.Top), Math.Abs(cy - box.Bottom));
      double radius = Math.Sqrt(right * right + bottom * bottom);
      var brush = new RadialGradientBrush {
        MappingMode = BrushMappingMode.Absolute,
        Center = new Point(cx, cy),
        GradientOrigin = new Point(cx, cy),
        RadiusX = radius,
        RadiusY = radius,
        ColorInterpolationMode = ColorInterpolationMode.SRgbLinearInterpolation,
        SpreadMethod = GradientSpreadMethod.Pad
      };
      foreach (GradientStop stop in stops) brush.GradientStops.Add(stop);
      brush.Freeze();
      return brush;
    }

    /// <summary>
    /// Fades from the colour at the centre to the same RGB at zero alpha by the end fraction of the
    /// radius, so the fade does not drift toward another hue.
    /// </summary>
    static RadialGradientBrush Glow(Rect box, double x, double y, Color color, double end) {
      return Circle(box, x, y, Stop(color, 0), Stop(Clear(color), end));
    }

    static void Fill(DrawingContext dc, Brush brush, Rect box) {
      dc.DrawRectangle(brush, null, box);
    }

    /// <summary>
    /// Draws a one-pixel white line along the top edge at the given opacity.
    /// </summary>
    static void Highlight(DrawingContext dc, Rect box, double alpha) {
      Fill(dc, new SolidColorBrush(Rgba(255, 255, 255, alpha)), new Rect(box.X, box.Y, box.Width, 1));
    }

    /// <summary>
    /// Maps the w×h drawing onto whatever bounds the brush fills. The freeze argument is false only
    /// for buttons, whose inner gradient must stay animatable.
    /// </summary>
    static Brush Finish(DrawingGroup group, double w, double h, bool freeze = true) {
      var brush = new DrawingBrush(group) {
        ViewboxUnits = BrushMappingMode.Absolute,
        Viewbox = new Rect(0, 0, w, h),
        ViewportUnits = BrushMappingMode.RelativeToBoundingBox,
        Viewport = new Rect(0, 0, 1, 1),
        Stretch = Stretch.Fill,
        AlignmentX = AlignmentX.Left,
        AlignmentY = AlignmentY.Top,
        TileMode = TileMode.None
      };
      if (freeze) brush.Freeze();
      return brush;
    }

    static Rect Box(double w, double h) {
      if (w <= 0 || h <= 0) throw new ArgumentOutOfRangeException("w", "Surface dimensions must be positive.");
      return new Rect(0, 0, w, h);
    }

    public static Brush Header(double w, double h) {
      Rect box = Box(w, h);
      var group = new DrawingGroup();
      using (DrawingContext dc = group.Open()) {
        dc.PushClip(new RectangleGeometry(box));
        Fill(dc, Linear(box, 180, Stop(Rgba(39, 21, 23, .78), 0), Stop(Rgba(17, 10, 14, .64), 1)), box);
        Highlight(dc, box, .08);
        dc.Pop();
      }
      return Finish(group, w, h);
    }

    /// <summary>
    /// The glow bitmap is placed relative to 76% of the width minus 260 and drawn from y = -198, so
    /// most of it lies above the box and is clipped away.
    /// </summary>
    public static Brush Panel(double w, double h) {
      Rect box = Box(w, h);
      var group = new DrawingGroup();
      using (DrawingContext dc = group.Open()) {
        dc.PushClip(new RectangleGeometry(box));
        Fill(dc, Linear(box, 135, Stop(Rgba(39, 19, 22, .78), 0), Stop(Rgba(15, 8, 12, .62), 1)), box);
        Fill(dc, Glow(box, .82, .82, Rgba(255, 77, 46, .16), .38), box);
        Fill(dc, Glow(box, .09, .12, Rgba(255, 206, 98, .15), .34), box);
        Highlight(dc, box, .07);
        double rightEdge = w * .76 - 260;
        dc.DrawImage(LaunchGlow(), new Rect(rightEdge - 18, -198, 296, 296));
        dc.Pop();
      }
      return Finish(group, w, h);
    }

    /// <summary>
    /// The first Pop ends the opacity layer around the inner sheen, and the last Pop removes the
    /// clip. The corner glow box extends past the top-right edge and is clipped too.
    /// </summary>
    public static Brush Footer(double w, double h) {
      Rect box = Box(w, h);
      var group = new DrawingGroup();
      using (DrawingContext dc = group.Open()) {
        dc.PushClip(new RectangleGeometry(box));
        Fill(dc, Linear(box, 145, Stop(Rgba(50, 28, 27, .70), 0), Stop(Rgba(22, 11, 15, .78), 1)), box);
        Fill(dc, Glow(box, .24, 0, Rgba(255, 247, 232, .10), .34), box);
        Highlight(dc, box, .055);
        Rect inner = new Rect(1, 1, Math.Max(0, w - 2), Math.Max(0, h - 2));
        dc.PushOpacity(.72);
        Fill(dc, Linear(inner, 135,
          Stop(Rgba(255, 255, 255, .055), 0),
          Stop(Rgba(0, 0, 0, 0), .42),
          Stop(Rgba(248, 200, 90, .035), 1)), inner);
        dc.Pop();
        Rect cornerBox = new Rect(w - 82, -34, 110, 110);
        Fill(dc, Glow(cornerBox, .5, .5, Rgba(248, 200, 90, .11), .66), cornerBox);
        dc.Pop();
      }
      return Finish(group, w, h);
    }

    public static Brush Button(double w, double h, bool primary) {
      return Button(w, h, primary, 0);
    }

    /// <summary>
    /// The flow position is clamped to 0..1 and shifts a 1.8× oversized gradient box left by
    /// 0.8·w·flowPosition. Travel is set to that same -0.8·w, so an animated sweep covers the range
    /// without exposing the padded ends. Clone gives an unfrozen copy whose points can be animated.
    /// </summary>
    public static Brush Button(double w, double h, bool primary, double flowPosition) {
      Rect box = Box(w, h);
      var group = new DrawingGroup();
      flowPosition = Math.Max(0, Math.Min(1, flowPosition));
      // Keep an off-surface interval so the pattern can glide from standstill.
      Rect gradientBox = new Rect(-0.8 * w * flowPosition, -0.4 * h, w * 1.8, h * 1.8);
      LinearGradientBrush gradient = primary
        ? Linear(gradientBox, 135,
            Stop(Rgb(75, 23, 22), 0), Stop(Rgb(148, 60, 32), .48), Stop(Rgb(217, 120, 46), 1)).Clone()
        : Linear(gradientBox, 135,
            Stop(Rgba(94, 59, 42, .94), 0),
            Stop(Rgba(53, 35, 32, .92), .48),
            Stop(Rgba(20, 12, 14, .96), 1)).Clone();
      using (DrawingContext dc = group.Open()) {
        dc.PushClip(new RectangleGeometry(box));
        Fill(dc, gradient, box);
        Highlight(dc, box, primary ? .22 : .10);
        dc.PushOpacity(.36);
        Fill(dc, Linear(box, 180, Stop(Rgba(255, 255, 255, .07), 0), Stop(Rgba(255, 255, 255, 0), .54)), box);
        Fill(dc, Glow(box, .24, .08, Rgba(255, 226, 154, .18), .32), box);
        dc.Pop();
        // The two Pops remove the opacity layer and then the clip, in reverse order of pushing.
        dc.Pop();
      }
      Brush brush = Finish(group, w, h, false);
      motions.Add(brush, new ButtonMotion { Gradient = gradient, Start = gradient.StartPoint, End = gradient.EndPoint, Travel = -0.8 * w });
      return brush;
    }

    /// <summary>
    /// Does nothing for null, unregistered brushes, or no change of state. Turning motion off
    /// removes both animations and writes back the resting points, so the button stops exactly
    /// where it started.
    /// </summary>
    public static void SetMotion(Brush brush, bool enabled) {
      if (brush == null) return;
      ButtonMotion motion;
      if (!motions.TryGetValue(brush, out motion) || motion.Enabled == enabled) return;
      motion.Enabled = enabled;
      if (enabled) {
        motion.Gradient.BeginAnimation(LinearGradientBrush.StartPointProperty, Flow(motion.Start, motion.Travel));
        motion.Gradient.BeginAnimation(LinearGradientBrush.EndPointProperty, Flow(motion.End, motion.Travel));
      } else {
        motion.Gradient.BeginAnimation(LinearGradientBrush.StartPointProperty, null);
        motion.Gradient.BeginAnimation(LinearGradientBrush.EndPointProperty, null);
        motion.Gradient.StartPoint = motion.Start;
        motion.Gradient.EndPoint = motion.End;
      }
    }

    /// <summary>
    /// Moves a point by dx over 3.25 s with an ease-in-out spline, then auto-reverses forever,
    /// giving a 6.5 s round trip.
    /// </summary>
    static PointAnimationUsingKeyFrames Flow(Point from, double dx) {
      var animation = new PointAnimationUsingKeyFrames {
        Duration = TimeSpan.FromSeconds(3.25),
        AutoReverse = true,
        RepeatBehavior = RepeatBehavior.Forever
      };
      animation.KeyFrames.Add(new LinearPointKeyFrame(from, KeyTime.FromTimeSpan(TimeSpan.Zero)));
      animation.KeyFrames.Add(new SplinePointKeyFrame(new Point(from.X + dx, from.Y),
        KeyTime.FromTimeSpan(TimeSpan.FromSeconds(3.25)), new KeySpline(0.42, 0, 0.58, 1)));
      return animation;
    }

    /// <summary>
    /// A left-to-right gradient that is frozen and not registered for motion.
    /// </summary>
    public static Brush Progress(double w, double h) {
      return Linear(Box(w, h), 90,
        Stop(Rgb(168, 72, 37), 0), Stop(Rgb(255, 142, 37), .68), Stop(Rgb(248, 200, 90), 1));
    }

    /// <summary>
    /// Renders a 260 px glow with an 18 px margin into a 296×296 premultiplied bitmap. It then
    /// applies a separable Gaussian blur of radius 18 and sigma 6, since exp(-i²/72) equals
    /// exp(-i²/(2·6²)). Weights are normalized to sum to 1, and taps outside the bitmap are
    /// skipped, so they count as transparent. The result is frozen and cached in the static field.
    /// </summary>
    static BitmapSource LaunchGlow() {
      if (launchGlow != null) return launchGlow;
      var visual = new DrawingVisual();
      using (DrawingContext dc = visual.RenderOpen()) {
        Rect box = new Rect(18, 18, 260, 260);
        Fill(dc, Glow(box, .5, .5, Rgba(248, 200, 90, .22), .64), box);
      }
      var raw = new RenderTargetBitmap(296, 296, 96, 96, PixelFormats.Pbgra32);
      raw.Render(visual);
      byte[] source = new byte[296 * 296 * 4];
      raw.CopyPixels(source, 296 * 4, 0);
      double[] weights = new double[37];
      double sum = 0;
      for (int i = -18; i <= 18; i++) { double g = Math.Exp(-(i * i) / 72d); weights[i + 18] = g; sum += g; }
      for (int i = 0; i < weights.Length; i++) weights[i] /= sum;
      var horizontal = new double[source.Length];
      var blurred = new byte[source.Length];
      for (int y = 0; y < 296; y++) for (int x = 0; x < 296; x++) {
        for (int c = 0; c < 4; c++) {
          double total = 0;
          for (int d = -18; d <= 18; d++) {
            int xx = x + d; if (xx < 0 || xx >= 296) continue;
            total += source[(y * 296 + xx) * 4 + c] * weights[d + 18];
          }
          horizontal[(y * 296 + x) * 4 + c] = total;
        }
      }
      // The vertical pass reads the horizontal results held as doubles, rounding and clamping to
      // 0..255 only at the end.
      for (int y = 0; y < 296; y++) for (int x = 0; x < 296; x++) {
        for (int c = 0; c < 4; c++) {
          double total = 0;
          for (int d = -18; d <= 18; d++) {
            int yy = y + d; if (yy < 0 || yy >= 296) continue;
            total += horizontal[(yy * 296 + x) * 4 + c] * weights[d + 18];
          }
          blurred[(y * 296 + x) * 4 + c] = (byte)Math.Max(0, Math.Min(255, Math.Round(total)));
        }
      }
      launchGlow = BitmapSource.Create(296, 296, 96, 96, PixelFormats.Pbgra32, null, blurred, 296 * 4);
      launchGlow.Freeze();
      return launchGlow;
    }
  }
}
