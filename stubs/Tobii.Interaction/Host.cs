// Stand-in for the Tobii eye tracker and its Tobii.Interaction SDK: in place of the device it plays
// the gaze file named by TOBII_GAZE_FILE (its format is in the README); unset, it sees no one.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Tobii.Interaction.Framework;

namespace Tobii.Interaction.Framework
{
    public enum GazePointDataMode { LightlyFiltered }
}

namespace Tobii.Interaction
{
    public record struct Rectangle(double Width, double Height);

    public class Host
    {
        internal volatile bool Disabled;

        public Host() => Streams = new Streams(this);

        public Streams Streams { get; }
        public States States { get; } = new States();

        public void DisableConnection() => Disabled = true;

        // The gaze file's lines, each as its numbers; none when TOBII_GAZE_FILE is unset.
        internal static double[][] ReadGazeFile()
        {
            var path = Environment.GetEnvironmentVariable("TOBII_GAZE_FILE");
            return path == null ? [] : File.ReadLines(path).Where(line => line.Trim() != "")
                .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Select(value => double.Parse(value, CultureInfo.InvariantCulture)).ToArray()).ToArray();
        }
    }

    public class States
    {
        public Task<Rectangle?> GetScreenBoundsAsync() => Task.FromResult(
            Host.ReadGazeFile().FirstOrDefault() is { } bounds ? new Rectangle(bounds[0], bounds[1]) : (Rectangle?) null);
    }

    public class Streams(Host host)
    {
        public GazePointDataStream CreateGazePointDataStream(GazePointDataMode mode, bool autoSubscribe) => new(host);
    }

    public class GazePointDataStream(Host host)
    {
        private readonly Stopwatch _sinceStart = Stopwatch.StartNew();

        // Hands each gaze point's x, y and timestamp to the callback when its time comes.
        public void GazePoint(Action<double, double, double> callback) => Task.Run(async () =>
        {
            foreach (var point in Host.ReadGazeFile().Skip(1))
            {
                var wait = TimeSpan.FromMilliseconds(point[2]) - _sinceStart.Elapsed;
                if (wait > TimeSpan.Zero)
                    await Task.Delay(wait);
                if (host.Disabled)
                    return;
                callback(point[0], point[1], point[2]);
            }
        });
    }
}
