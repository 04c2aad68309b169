/*
 * Holds one gaze sample (screen coordinates and timestamp) plus the screen size it was taken
 * against.
 */
namespace Interaction_Streams_101
{
    public class LocationInfo
    {
        public double Y { get; set; }
        public double X { get; set; }
        public double Timestamp { get; set; }
        public double ViewportHeight { get; set; }
        public double ViewportWidth { get; set; }


    }
}
