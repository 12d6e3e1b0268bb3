using System.IO;

namespace ZENTATRO.HitCall.UI.Properties
{
    /// <summary>
    /// The sounds the program plays: the ringtones and the call signals, embedded from
    /// Resources/sounds. The files there are placeholders (a short silence).
    /// </summary>
    internal static class Resources
    {
        internal static UnmanagedMemoryStream classic { get { return Sound("classic"); } }
        internal static UnmanagedMemoryStream office { get { return Sound("office"); } }
        internal static UnmanagedMemoryStream office2 { get { return Sound("office2"); } }
        internal static UnmanagedMemoryStream simple { get { return Sound("simple"); } }
        internal static UnmanagedMemoryStream tone { get { return Sound("tone"); } }
        internal static UnmanagedMemoryStream connected { get { return Sound("connected"); } }
        internal static UnmanagedMemoryStream beep { get { return Sound("beep"); } }
        internal static UnmanagedMemoryStream beep_long { get { return Sound("beep_long"); } }

        /// <summary>
        /// A new stream on each call, so each player reads the sound from its start.
        /// </summary>
        private static UnmanagedMemoryStream Sound(string name)
        {
            return (UnmanagedMemoryStream)typeof(Resources).Assembly.GetManifestResourceStream("ZENTATRO.HitCall.UI.Resources.sounds." + name + ".wav");
        }
    }
}
