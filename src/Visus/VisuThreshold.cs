/*
 * A numeric threshold value with the colour and label tied to it.
 */
using Newtonsoft.Json;

namespace TalroTix.Visus
{
    public class VisuThreshold
    {
        public double Value { get; set; }
        public string Color { get; set; }
        public string Label { get; set; }
    }
}
