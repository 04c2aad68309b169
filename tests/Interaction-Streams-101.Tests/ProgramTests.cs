/*
 * Runs the built program, either as a child process given a gaze file through TOBII_GAZE_FILE or
 * in-process through Program.Main, and checks the JSON it serves on localhost port 3070. Child
 * processes are polled over HTTP, stopped by writing a line to their standard input, and killed on
 * disposal.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using Xunit;

namespace Interaction_Streams_101.Tests
{
    public class ProgramTests : IDisposable
    {
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

        private Process _program;

        private void Start(string gazeFile)
        {
            var start = new ProcessStartInfo("dotnet", typeof(Program).Assembly.Location) { RedirectStandardInput = true, RedirectStandardOutput = true };
            start.Environment["TOBII_GAZE_FILE"] = gazeFile;
            _program = Process.Start(start);
        }

        // Asks port 3070 until it answers with a wanted body, or the deadline passes.
        private static string GetWhen(Func<string, bool> wanted)
        {
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (true)
            {
                try
                {
                    // Connection failures come wrapped in an AggregateException from .Result. They
                    // are retried until the deadline, then propagate.
                    var body = Client.GetStringAsync("http://localhost:3070/").Result;
                    // After the deadline the last body is returned even if unwanted, so the
                    // assertion shows what arrived.
                    if (wanted(body) || DateTime.UtcNow > deadline)
                        return body;
                }
                catch (AggregateException) when (DateTime.UtcNow < deadline) { }
                Thread.Sleep(200);
            }
        }

        public void Dispose()
        {
            // Kill(true) also ends the child's descendants. _program stays null in the in-process
            // test.
            _program?.Kill(true);
            _program?.WaitForExit();
        }

        [Fact]
        public void ServesNullBeforeTheFirstGazePointThenTheNewestWithTheScreenBounds()
        {
            var gazeFile = Path.GetTempFileName();
            File.WriteAllText(gazeFile, "1920 1080\n100 200 4000\n300 400 5000\n");
            Start(gazeFile);

            // The first point is timed at 4000 ms, so the first answer comes before any gaze
            // point. The later wait picks the 5000 ms point (300, 400) with the 1920 by 1080
            // bounds from the first line.
            Assert.Equal("null", GetWhen(body => true));
            Assert.Equal("{\"Y\":400.0,\"X\":300.0,\"Timestamp\":5000.0,\"ViewportHeight\":1080.0,\"ViewportWidth\":1920.0}",
                GetWhen(body => body.Contains("5000")));
        }

        [Fact]
        public void ALineOnStandardInputStopsItWithoutGazeFile()
        {
            Start(null);
            Assert.Equal("null", GetWhen(body => true));

            _program.StandardInput.WriteLine();

            Assert.True(_program.WaitForExit(30000));
            var output = _program.StandardOutput.ReadToEnd();
            Assert.StartsWith("StartGazeListener\nListening. Press Enter to stop.\n", output);
            Assert.Matches(@"\n\w{3}, \d\d \w{3} \d{4} \d\d:\d\d:\d\d GMT: /\n", output);
            Assert.ThrowsAny<Exception>(() => Client.GetStringAsync("http://localhost:3070/").Result);
        }

        [Fact]
        public void StoppingDisconnectsTheTracker()
        {
            var gazeFile = Path.GetTempFileName();
            File.WriteAllText(gazeFile, "1920 1080\n100 200 2000\n");
            Environment.SetEnvironmentVariable("TOBII_GAZE_FILE", gazeFile);
            Console.SetIn(new StringReader("\n"));
            Program.Main(null);
            // Waits past the point's 2000 ms time, so a tracker still connected would have
            // delivered it.
            Thread.Sleep(3000);
            Assert.Equal("null", Program.GetLocation());
        }
    }
}
