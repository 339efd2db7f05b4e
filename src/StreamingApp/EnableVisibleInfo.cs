/*
 * Holds an Enable flag and a Visible flag as a settable pair.
 */
namespace StreamingApp
{
    public class EnableVisibleInfo
    {
        public bool Enable { get; set; }
        public bool Visible { get; set; }
    }
}
