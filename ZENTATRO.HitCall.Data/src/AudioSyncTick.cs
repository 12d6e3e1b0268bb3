/*
 * Declares the handler signature for audio sync tick events, carrying plain EventArgs.
 */
using System;
 
namespace ZENTATRO.HitCall.Data
{
    public delegate void AudioSyncTick(object sender, EventArgs e);
}
