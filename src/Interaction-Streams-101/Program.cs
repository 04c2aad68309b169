/*
 * Runs a background gaze stream that keeps replacing a shared LocationInfo snapshot with the
 * latest gaze point and screen bounds, and answers every HTTP request on port 3070 with that
 * snapshot as JSON. Main starts the gaze task first, then opens the listener; each request
 * callback queues the next accept, so requests keep being served until shutdown. Pressing Enter
 * completes Stopped, which lets the gaze task disconnect the host, and then the listener is
 * stopped.
 */
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Tobii.Interaction;
using Tobii.Interaction.Framework;
using Rectangle = Tobii.Interaction.Rectangle;

namespace Interaction_Streams_101
{
    public class Program
    {
        private static Host host = new Host();

        /// <summary>
        /// Replaced as a whole on each gaze sample and read by the request callbacks; null until
        /// the first sample arrives.
        /// </summary>
        private static LocationInfo _locationInfo;

        /// <summary>
        /// Completed by Main when Enter is pressed; the gaze task awaits it before disconnecting
        /// the host.
        /// </summary>
        private static readonly TaskCompletionSource<bool> Stopped = new TaskCompletionSource<bool>();

        // We create a global HttpListener ( a simple HTTP protocol listener ) 
        // https://msdn.microsoft.com/en-us/library/system.net.httplistener%28v=vs.112%29.aspx
        private static HttpListener Listener = null;
        private static int RequestNumber = 0;
        private static readonly DateTime StartupDate = DateTime.UtcNow;

        // Set up a listening prefix
        private const string Prefix = "http://+:3070/";

        // Main method is called when the .exe starts 
        public static void Main(string[] args)
        {
            // Returns at once because the work runs inside Task.Run.
            StartGazeListener();

            if (!HttpListener.IsSupported)
            {
                Console.WriteLine("HttpListener is not supported on this platform.");
                return;
            }

            // Create listener.
            using (Listener = new HttpListener())
            {
                // Add the prefix.
                Listener.Prefixes.Add(Prefix);
                Listener.Start();
                // Only one accept is pending at a time, and each callback queues the next one.
                Listener.BeginGetContext(GetContextCallback, null);
                Console.WriteLine("Listening. Press Enter to stop.");
                Console.ReadLine();
                // Lets the gaze task disconnect the host before the listener is stopped.
                Stopped.SetResult(true);
                // Stop the listener.
                Listener.Stop();
            }
        }

        private static void GetContextCallback(IAsyncResult ar)
        {
            RequestNumber += 1;

            var context = Listener.EndGetContext(ar);
            // Queued before this response is written, so the next request can be accepted while
            // this one is handled.
            Listener.BeginGetContext(GetContextCallback, null);

            Console.WriteLine("{0}: {1}", DateTime.UtcNow.ToString("R"), context.Request.RawUrl);
            // Serialized fresh for each request; before any gaze sample arrives, the body is the
            // JSON text null.
            var data = Encoding.UTF8.GetBytes(GetLocation());
            var res = context.Response;
            res.ContentType = "text/html";
            res.ContentLength64 = data.Length;
            res.StatusCode = (int) HttpStatusCode.OK;
            res.OutputStream.Write(data, 0, data.Length);
            res.OutputStream.Close();
        }


        //Used when listening for Eye Tracking 
        private static void StartGazeListener()
        {
            Task.Run(async () =>
            {
                Console.WriteLine("StartGazeListener");
                var gazePointDataStream = host.Streams.CreateGazePointDataStream(GazePointDataMode.LightlyFiltered, true);
                // Screen bounds are read only once, so every snapshot carries the same viewport
                // size.
                var size = await host.States.GetScreenBoundsAsync();

                gazePointDataStream.GazePoint((x, y, ts) =>
                {
                    // A new object is built for each sample, so a reader gets one sample's values
                    // together instead of a mix of old and new fields.
                    _locationInfo = new LocationInfo
                    {
                        Timestamp = ts,
                        X = x,
                        Y = y,
                        ViewportHeight = size.Value.Height,
                        ViewportWidth = size.Value.Width
                    };

                });

                // Wait for the program to stop
                await Stopped.Task;
                // Make sure you disconnect.
                host.DisableConnection();
            });
        }


            public static string GetLocation()
        {
            return JsonConvert.SerializeObject(_locationInfo);
        }
    }
}
