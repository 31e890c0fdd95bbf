// Stand-in for MTFO (the rundown loader): the path API the plug-in reads to know about a custom rundown.
namespace MTFO.API
{
    public static class MTFOPathAPI
    {
        /// <summary>Set by the host when it registers MTFO with a custom rundown.</summary>
        public static bool HasRundownPath { get; set; }

        public static string RundownPath { get; set; }
    }
}
