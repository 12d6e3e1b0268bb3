/*
 * Declares the handler signature for progress events that carry ProgressEventArgs.
 */
namespace ZENTATRO.HitCall.Data
{
    public delegate void ProgressEventHandler(object sender, ProgressEventArgs e);
}
