using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace Sylavo.Core.Ocr;

/// <summary>
/// PP-OCRv5 on ONNX Runtime: DB text detection, box extraction, 0/180° line orientation, then CTC
/// recognition with each language's model. Boxes come back in the source image's pixels.
/// </summary>
public sealed class OcrEngine : IOcrTextReader
{
    // DB post-processing, as PP-OCR ships it.
    private const float DetThreshold = 0.3f;
    private const float BoxThreshold = 0.5f;
    private const float UnclipRatio = 1.6f;
    private const int MaxCandidates = 1000;
    private const int MinBoxSide = 3;
    // Line orientation (PP-LCNet textline_ori): 160×80 input, flip only when sure.
    private const int ClsWidth = 160, ClsHeight = 80;
    private const float ClsThreshold = 0.9f;
    // Recognition: 48 px high lines, at least 320 wide; lines scoring below this are noise.
    private const int RecHeight = 48, RecMinWidth = 320;
    private const float TextScoreThreshold = 0.5f;

    private static readonly float[] ImageNetMean = [0.485f, 0.456f, 0.406f];
    private static readonly float[] ImageNetStd = [0.229f, 0.224f, 0.225f];
    private static readonly float[] HalfMean = [0.5f, 0.5f, 0.5f];

    private readonly OcrLanguage _languages;
    private readonly string _modelDirectory;
    private InferenceSession? _det, _cls;
    private readonly List<(InferenceSession Session, string[] Chars)> _recognizers = [];

    /// <summary>None means the CJK model, the same as OcrCache.ModelId.</summary>
    public OcrEngine(OcrLanguage languages) : this(languages, OcrModels.DefaultDirectory) { }

    internal OcrEngine(OcrLanguage languages, string modelDirectory)
    {
        _languages = languages == OcrLanguage.None ? OcrLanguage.Cjk : languages;
        _modelDirectory = modelDirectory;
    }

    private IEnumerable<(OcrModels.ModelFile Rec, OcrModels.ModelFile Dict)> RecognizerFiles()
    {
        if (_languages.HasFlag(OcrLanguage.Cjk)) yield return (OcrModels.RecCjk, OcrModels.DictCjk);
        if (_languages.HasFlag(OcrLanguage.Korean)) yield return (OcrModels.RecKorean, OcrModels.DictKorean);
    }

    public void Load()
    {
        if (_det is not null) return;
        var files = new List<OcrModels.ModelFile> { OcrModels.Det, OcrModels.Cls };
        foreach (var (rec, dict) in RecognizerFiles()) { files.Add(rec); files.Add(dict); }
        // Missing or damaged files fail here, before any session is built on them.
        var bad = OcrModels.Verify(_modelDirectory, files);
        if (bad is not null) throw new OcrUnavailableException("OCR model missing or damaged: " + bad);
        try
        {
            _det = Open(OcrModels.Det);
            _cls = Open(OcrModels.Cls);
            foreach (var (rec, dict) in RecognizerFiles())
            {
                // The recogniser's classes: 0 is the CTC blank, then the dictionary, then a space.
                var chars = File.ReadAllLines(Path.Combine(_modelDirectory, dict.Name)).Append(" ").ToArray();
                _recognizers.Add((Open(rec), chars));
            }
        }
        catch (Exception ex)
        {
            Dispose();
            throw new OcrUnavailableException("OCR engine failed to load: " + ex.GetType().Name, ex);
        }
    }

    private InferenceSession Open(OcrModels.ModelFile file) => new(Path.Combine(_modelDirectory, file.Name));

    /// <summary>One model run on a [1, 3, H, W] tensor; a run stopped by the token surfaces as a cancellation.</summary>
    private static float[] Run(InferenceSession session, DenseTensor<float> input, RunOptions run, CancellationToken token, out int[] dimensions)
    {
        try
        {
            using var output = session.Run([NamedOnnxValue.CreateFromTensor(session.InputMetadata.Keys.First(), input)],
                session.OutputMetadata.Keys.ToList(), run);
            var tensor = output.First().AsTensor<float>();
            dimensions = tensor.Dimensions.ToArray();
            return tensor.ToArray();
        }
        catch (OnnxRuntimeException) when (token.IsCancellationRequested)
        {
            throw new OperationCanceledException(token);
        }
    }

    public IReadOnlyList<OcrLine> Read(OcrImage image, CancellationToken token)
    {
        if (_det is null || _cls is null) throw new InvalidOperationException("Load first");
        using var run = new RunOptions();
        // ONNX Runtime checks the flag between kernels, so a timeout stops a long detection too.
        using var stop = token.Register(() => run.Terminate = true);

        var work = WorkImage(image, out var workScale);
        token.ThrowIfCancellationRequested();
        var boxes = Detect(work, run, token);
        var lines = new List<(OcrLine Line, float Y, float X)>();
        foreach (var box in boxes)
        {
            token.ThrowIfCancellationRequested();
            var crop = Crop(work, box);
            if (IsUpsideDown(crop, run, token)) crop = crop.Rotate180();
            var (text, score) = Recognize(crop, run, token);
            text = text.Trim();
            if (text.Length == 0 || score < TextScoreThreshold) continue;
            var (l, t, r, b) = box.Bounds();
            lines.Add((new OcrLine(text,
                Clamp((int)Math.Floor(l / workScale), image.Width), Clamp((int)Math.Floor(t / workScale), image.Height),
                Clamp((int)Math.Ceiling(r / workScale), image.Width), Clamp((int)Math.Ceiling(b / workScale), image.Height)),
                t, l));
        }
        token.ThrowIfCancellationRequested();
        // Reading order: top to bottom, then one pass that puts neighbours whose tops lie within
        // 10 px (one row) left to right.
        var ordered = lines.OrderBy(x => x.Y).ThenBy(x => x.X).ToList();
        for (var i = 0; i + 1 < ordered.Count; i++)
            if (Math.Abs(ordered[i + 1].Y - ordered[i].Y) < 10 && ordered[i + 1].X < ordered[i].X)
                (ordered[i], ordered[i + 1]) = (ordered[i + 1], ordered[i]);
        return ordered.Select(x => x.Line).ToList();
    }

    private static int Clamp(int v, int max) => Math.Max(0, Math.Min(max, v));

    /// <summary>Small pictures are enlarged to OcrUpscaleBelowLongSidePx; none gets more than OcrWorkMaxPixels.</summary>
    private static Pixels WorkImage(OcrImage image, out double scale)
    {
        var src = new Pixels(image.Width, image.Height, image.Bgr);
        var longSide = Math.Max(image.Width, image.Height);
        scale = longSide < Limits.OcrUpscaleBelowLongSidePx ? (double)Limits.OcrUpscaleBelowLongSidePx / longSide : 1.0;
        var pixels = (double)image.Width * image.Height * scale * scale;
        if (pixels > Limits.OcrWorkMaxPixels) scale *= Math.Sqrt(Limits.OcrWorkMaxPixels / pixels);
        if (Math.Abs(scale - 1.0) < 1e-9) return src;
        return src.Resize(Math.Max(1, (int)Math.Round(image.Width * scale)), Math.Max(1, (int)Math.Round(image.Height * scale)));
    }

    // ---- detection ----

    private List<RotatedBox> Detect(Pixels work, RunOptions run, CancellationToken token)
    {
        // The detector wants sides that are multiples of 32, the longer one at most OcrDetMaxSidePx.
        var ratio = Math.Min(1.0, (double)Limits.OcrDetMaxSidePx / Math.Max(work.Width, work.Height));
        var dw = Math.Max(32, (int)Math.Round(work.Width * ratio / 32) * 32);
        var dh = Math.Max(32, (int)Math.Round(work.Height * ratio / 32) * 32);
        var input = work.Resize(dw, dh).ToTensor(dw, ImageNetMean, ImageNetStd);
        var map = Run(_det!, input, run, token, out _);

        var sx = (double)work.Width / dw;
        var sy = (double)work.Height / dh;
        var boxes = new List<RotatedBox>();
        var seen = new bool[map.Length];
        var queue = new Queue<int>();
        for (var start = 0; start < map.Length && boxes.Count < MaxCandidates; start++)
        {
            if (seen[start] || map[start] <= DetThreshold) continue;
            // One text region: the 8-connected pixels above the threshold.
            // Per row the leftmost and rightmost pixel: all the hull needs.
            var rows = new Dictionary<int, (int Min, int Max)>();
            var count = 0;
            double sum = 0;
            seen[start] = true;
            queue.Enqueue(start);
            while (queue.Count > 0)
            {
                var p = queue.Dequeue();
                int x = p % dw, y = p / dw;
                rows[y] = rows.TryGetValue(y, out var row) ? (Math.Min(row.Min, x), Math.Max(row.Max, x)) : (x, x);
                count++;
                sum += map[p];
                for (var ny = Math.Max(0, y - 1); ny <= Math.Min(dh - 1, y + 1); ny++)
                    for (var nx = Math.Max(0, x - 1); nx <= Math.Min(dw - 1, x + 1); nx++)
                    {
                        var q = ny * dw + nx;
                        if (!seen[q] && map[q] > DetThreshold) { seen[q] = true; queue.Enqueue(q); }
                    }
            }
            if (sum / count < BoxThreshold) continue;
            // Pixel centres span one pixel less than the region: the hull of the pixel squares is used.
            var corners = rows.SelectMany(r => new (double X, double Y)[]
                { (r.Value.Min, r.Key), (r.Value.Min, r.Key + 1), (r.Value.Max + 1, r.Key), (r.Value.Max + 1, r.Key + 1) });
            var box = RotatedBox.MinArea(ConvexHull(corners));
            if (Math.Min(box.W, box.H) < MinBoxSide) continue;
            // Unclip: the detector marks a shrunk core of each line; grow it back by area·ratio/perimeter.
            var d = box.W * box.H * UnclipRatio / (2 * (box.W + box.H));
            box = box.Grow(d);
            if (Math.Min(box.W, box.H) < MinBoxSide + 2) continue;
            boxes.Add(box.Scale(sx, sy));
        }
        return boxes;
    }

    private static List<(double X, double Y)> ConvexHull(IEnumerable<(double X, double Y)> source)
    {
        var pts = source.Distinct().OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
        if (pts.Count < 3) return pts;
        static double Cross((double X, double Y) o, (double X, double Y) a, (double X, double Y) b)
            => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        var hull = new List<(double X, double Y)>();
        foreach (var pass in new[] { pts, Enumerable.Reverse(pts).ToList() })
        {
            var start = hull.Count;
            foreach (var p in pass)
            {
                while (hull.Count >= start + 2 && Cross(hull[^2], hull[^1], p) <= 0) hull.RemoveAt(hull.Count - 1);
                hull.Add(p);
            }
            hull.RemoveAt(hull.Count - 1);
        }
        return hull;
    }

    /// <summary>The line cut out along its own axes; a crop much taller than wide is vertical text, turned to lie flat.</summary>
    private static Pixels Crop(Pixels work, RotatedBox box)
    {
        int w = Math.Max(1, (int)Math.Round(box.W)), h = Math.Max(1, (int)Math.Round(box.H));
        var crop = new Pixels(w, h, new byte[w * h * 3]);
        double ox = box.Cx - box.Ux * box.W / 2 - box.Vx * box.H / 2;
        double oy = box.Cy - box.Uy * box.W / 2 - box.Vy * box.H / 2;
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                double u = (x + 0.5) * box.W / w, v = (y + 0.5) * box.H / h;
                work.Sample(ox + u * box.Ux + v * box.Vx - 0.5, oy + u * box.Uy + v * box.Vy - 0.5, crop.Data, (y * w + x) * 3);
            }
        return h >= w * 1.5 ? crop.RotateLeft() : crop;
    }

    private bool IsUpsideDown(Pixels crop, RunOptions run, CancellationToken token)
    {
        var input = crop.Resize(ClsWidth, ClsHeight).ToTensor(ClsWidth, ImageNetMean, ImageNetStd);
        var p = Run(_cls!, input, run, token, out _);
        return p.Length >= 2 && p[1] > p[0] && p[1] > ClsThreshold;
    }

    /// <summary>Greedy CTC decoding; with two languages the recogniser that is surer of the line wins.</summary>
    private (string Text, float Score) Recognize(Pixels crop, RunOptions run, CancellationToken token)
    {
        var width = Math.Max(1, (int)Math.Ceiling(RecHeight * (double)crop.Width / crop.Height));
        var input = crop.Resize(width, RecHeight).ToTensor(Math.Max(RecMinWidth, width), HalfMean, HalfMean);
        (string, float) best = ("", 0f);
        foreach (var (session, chars) in _recognizers)
        {
            var flat = Run(session, input, run, token, out var dims);
            int steps = dims[1], classes = dims[2];
            var text = new System.Text.StringBuilder();
            float total = 0;
            int count = 0, last = 0;
            for (var t = 0; t < steps; t++)
            {
                int arg = 0;
                for (var c = 1; c < classes; c++)
                    if (flat[t * classes + c] > flat[t * classes + arg]) arg = c;
                if (arg != 0 && arg != last && arg - 1 < chars.Length)
                {
                    text.Append(chars[arg - 1]);
                    total += flat[t * classes + arg];
                    count++;
                }
                last = arg;
            }
            var score = count == 0 ? 0 : total / count;
            if (score > best.Item2) best = (text.ToString(), score);
        }
        return best;
    }

    public void Dispose()
    {
        _det?.Dispose();
        _cls?.Dispose();
        foreach (var (session, _) in _recognizers) session.Dispose();
        _recognizers.Clear();
        (_det, _cls) = (null, null);
    }

    /// <summary>A rectangle at any angle: centre, size and unit axes (U along W, V along H).</summary>
    private readonly record struct RotatedBox(double Cx, double Cy, double W, double H, double Ux, double Uy, double Vx, double Vy)
    {
        /// <summary>Rotating calipers over the hull: the smallest rectangle has a side on a hull edge.</summary>
        public static RotatedBox MinArea(List<(double X, double Y)> hull)
        {
            RotatedBox best = default;
            var bestArea = double.MaxValue;
            for (var i = 0; i < hull.Count; i++)
            {
                var a = hull[i];
                var b = hull[(i + 1) % hull.Count];
                var len = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                if (len < 1e-9) continue;
                double ux = (b.X - a.X) / len, uy = (b.Y - a.Y) / len, vx = -uy, vy = ux;
                double minU = double.MaxValue, maxU = double.MinValue, minV = double.MaxValue, maxV = double.MinValue;
                foreach (var p in hull)
                {
                    var u = p.X * ux + p.Y * uy;
                    var v = p.X * vx + p.Y * vy;
                    minU = Math.Min(minU, u); maxU = Math.Max(maxU, u);
                    minV = Math.Min(minV, v); maxV = Math.Max(maxV, v);
                }
                var area = (maxU - minU) * (maxV - minV);
                if (area >= bestArea) continue;
                bestArea = area;
                double cu = (minU + maxU) / 2, cv = (minV + maxV) / 2;
                best = new RotatedBox(cu * ux + cv * vx, cu * uy + cv * vy, maxU - minU, maxV - minV, ux, uy, vx, vy);
            }
            return best.Normalized();
        }

        /// <summary>U is turned to point rightwards and lie within 45° of the x axis, so W is the reading direction of a flat line.</summary>
        private RotatedBox Normalized()
        {
            var box = this;
            if (Math.Abs(box.Ux) < Math.Abs(box.Uy)) box = box with { W = H, H = W, Ux = Vx, Uy = Vy, Vx = Ux, Vy = Uy };
            if (box.Ux < 0) box = box with { Ux = -box.Ux, Uy = -box.Uy };
            // V points down, right of U in image coordinates.
            return box with { Vx = -box.Uy, Vy = box.Ux };
        }

        public RotatedBox Grow(double d) => this with { W = W + 2 * d, H = H + 2 * d };

        /// <summary>Non-uniform scale of the corners, refitted as a rectangle.</summary>
        public RotatedBox Scale(double sx, double sy)
        {
            double ux = Ux * sx, uy = Uy * sy, vx = Vx * sx, vy = Vy * sy;
            double lu = Math.Sqrt(ux * ux + uy * uy), lv = Math.Sqrt(vx * vx + vy * vy);
            ux /= lu; uy /= lu;
            return new RotatedBox(Cx * sx, Cy * sy, W * lu, H * lv, ux, uy, -uy, ux);
        }

        public (float L, float T, float R, float B) Bounds()
        {
            double hx = Math.Abs(Ux) * W / 2 + Math.Abs(Vx) * H / 2, hy = Math.Abs(Uy) * W / 2 + Math.Abs(Vy) * H / 2;
            return ((float)(Cx - hx), (float)(Cy - hy), (float)(Cx + hx), (float)(Cy + hy));
        }
    }

    /// <summary>BGR pixels with the few operations the pipeline needs.</summary>
    private sealed class Pixels(int width, int height, byte[] data)
    {
        public int Width { get; } = width;
        public int Height { get; } = height;
        public byte[] Data { get; } = data;

        /// <summary>Bilinear sample at (x, y) in pixel-centre coordinates, clamped at the edges.</summary>
        public void Sample(double x, double y, byte[] dest, int offset)
        {
            x = Math.Max(0, Math.Min(Width - 1, x));
            y = Math.Max(0, Math.Min(Height - 1, y));
            int x0 = (int)x, y0 = (int)y, x1 = Math.Min(Width - 1, x0 + 1), y1 = Math.Min(Height - 1, y0 + 1);
            double fx = x - x0, fy = y - y0;
            for (var c = 0; c < 3; c++)
            {
                var top = Data[(y0 * Width + x0) * 3 + c] * (1 - fx) + Data[(y0 * Width + x1) * 3 + c] * fx;
                var bottom = Data[(y1 * Width + x0) * 3 + c] * (1 - fx) + Data[(y1 * Width + x1) * 3 + c] * fx;
                dest[offset + c] = (byte)Math.Round(top * (1 - fy) + bottom * fy);
            }
        }

        public Pixels Resize(int w, int h)
        {
            if (w == Width && h == Height) return this;
            var result = new Pixels(w, h, new byte[(long)w * h * 3]);
            double sx = (double)Width / w, sy = (double)Height / h;
            for (var y = 0; y < h; y++)
                for (var x = 0; x < w; x++)
                    Sample((x + 0.5) * sx - 0.5, (y + 0.5) * sy - 0.5, result.Data, (y * w + x) * 3);
            return result;
        }

        public Pixels Rotate180()
        {
            var result = new Pixels(Width, Height, new byte[Data.Length]);
            for (var i = 0; i < Width * Height; i++)
                Array.Copy(Data, i * 3, result.Data, (Width * Height - 1 - i) * 3, 3);
            return result;
        }

        /// <summary>90° counter-clockwise: a top-to-bottom column becomes a left-to-right row.</summary>
        public Pixels RotateLeft()
        {
            var result = new Pixels(Height, Width, new byte[Data.Length]);
            for (var y = 0; y < Height; y++)
                for (var x = 0; x < Width; x++)
                    Array.Copy(Data, (y * Width + x) * 3, result.Data, ((Width - 1 - x) * Height + y) * 3, 3);
            return result;
        }

        /// <summary>[1, 3, H, paddedWidth] in BGR channel order, (v/255 − mean)/std; the padding stays 0.</summary>
        public DenseTensor<float> ToTensor(int paddedWidth, float[] mean, float[] std)
        {
            var tensor = new DenseTensor<float>([1, 3, Height, paddedWidth]);
            var buffer = tensor.Buffer.Span;
            for (var c = 0; c < 3; c++)
                for (var y = 0; y < Height; y++)
                    for (var x = 0; x < Width; x++)
                        buffer[(c * Height + y) * paddedWidth + x] = (Data[(y * Width + x) * 3 + c] / 255f - mean[c]) / std[c];
            return tensor;
        }
    }
}
