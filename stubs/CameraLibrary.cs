// Plain stand-in for the AForge.NET camera and motion library (namespaces AForge.Video,
// AForge.Video.DirectShow, AForge.Vision.Motion, AForge.Imaging.Filters). No camera here: the
// device list is empty and a capture device never produces a frame. Only the members the program
// calls exist.
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.Versioning;

namespace AForge.Video
{
    public sealed class NewFrameEventArgs(Bitmap frame) : EventArgs
    {
        public Bitmap Frame { get; } = frame;
    }
}

namespace AForge.Video.DirectShow
{
    using AForge.Video;

    public static class FilterCategory
    {
        public static readonly Guid VideoInputDevice = new("860BB310-5D01-11D0-BD3B-00A0C911CE86");
    }

    public sealed class FilterInfo(string name, string monikerString)
    {
        public string Name { get; } = name;
        public string MonikerString { get; } = monikerString;
    }

    /// <summary>Devices of a category; no device is attached here, so it is always empty.</summary>
    public sealed class FilterInfoCollection
    {
        public FilterInfoCollection(Guid category) { }

        public int Count => 0;
        public FilterInfo this[int index] => throw new ArgumentOutOfRangeException(nameof(index));
    }

    public sealed class VideoCapabilities(Size frameSize, int averageFrameRate)
    {
        public Size FrameSize { get; } = frameSize;
        public int AverageFrameRate { get; } = averageFrameRate;
    }

    public sealed class VideoCaptureDevice
    {
        public VideoCaptureDevice(string monikerString) { }

        public VideoCapabilities[] VideoCapabilities { get; } = [];
        public VideoCapabilities? VideoResolution { get; set; }
        public bool IsRunning { get; private set; }

#pragma warning disable CS0067 // no device here, so no frame is ever raised
        public event EventHandler<NewFrameEventArgs>? NewFrame;
#pragma warning restore CS0067

        public void Start() => IsRunning = true;
        public void SignalToStop() => IsRunning = false;
        public void WaitForStop() { }
        public void Stop() => IsRunning = false;
    }
}

namespace AForge.Imaging.Filters
{
    /// <summary>Weighted grayscale; returns a 24bpp copy whose channels all hold the gray value.</summary>
    [SupportedOSPlatform("windows")]
    public sealed class Grayscale(double cr, double cg, double cb)
    {
        public Bitmap Apply(Bitmap image)
        {
            var gray = new Bitmap(image.Width, image.Height, PixelFormat.Format24bppRgb);
            for (var y = 0; y < image.Height; y++)
            for (var x = 0; x < image.Width; x++)
            {
                var c = image.GetPixel(x, y);
                var v = (int)Math.Clamp(cr * c.R + cg * c.G + cb * c.B, 0, 255);
                gray.SetPixel(x, y, Color.FromArgb(v, v, v));
            }

            return gray;
        }
    }
}

namespace AForge.Vision.Motion
{
    /// <summary>Compares each frame with the one before and gives the fraction of changed pixels.</summary>
    [SupportedOSPlatform("windows")]
    public sealed class TwoFramesDifferenceDetector
    {
        private const int DifferenceThreshold = 15;
        private byte[]? _previous;

        public float ProcessFrame(Bitmap frame)
        {
            var current = new byte[frame.Width * frame.Height];
            for (var y = 0; y < frame.Height; y++)
            for (var x = 0; x < frame.Width; x++)
            {
                var c = frame.GetPixel(x, y);
                current[y * frame.Width + x] = (byte)((c.R + c.G + c.B) / 3);
            }

            var previous = _previous;
            _previous = current;
            if (previous is null || previous.Length != current.Length)
                return 0f;

            var changed = 0;
            for (var i = 0; i < current.Length; i++)
            {
                if (Math.Abs(current[i] - previous[i]) > DifferenceThreshold)
                    changed++;
            }

            return (float)changed / current.Length;
        }
    }

    /// <summary>Marks motion areas on the frame; the program never shows the frame, so it does nothing.</summary>
    public sealed class MotionAreaHighlighting;

    [SupportedOSPlatform("windows")]
    public sealed class MotionDetector
    {
        private readonly TwoFramesDifferenceDetector _detector;

        public MotionDetector(TwoFramesDifferenceDetector detector, MotionAreaHighlighting processing) =>
            _detector = detector;

        public float ProcessFrame(Bitmap frame) => _detector.ProcessFrame(frame);
    }
}
