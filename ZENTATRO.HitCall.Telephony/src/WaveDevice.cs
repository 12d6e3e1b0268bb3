/*
 * Holds chosen input and output audio devices by name, id and number, numbers -1 until set, and
 * resolves the output to an NAudio endpoint.
 */
using System;
using NAudio.CoreAudioApi;
using ZENTATRO.HitCall.Data;
using SIPVoipSDK;

namespace ZENTATRO.HitCall.Telephony
{
  public class WaveDevice
  {
    public string OutDeviceName;
    public string InDeviceName;
    public string FriendlyName;

    public string OutDeviceId;
    public string InDeviceId;
    public int InDeviceNumber = -1;
    public int OutDeviceNumber = -1;

    /// <summary>
    /// Returns the active render endpoint whose ID equals OutDeviceId, or the default multimedia
    /// render endpoint when OutDeviceId is empty or matches none.
    /// </summary>
    public MMDevice getWaveMMDevice()
    {
        var deviceEnumerator = new MMDeviceEnumerator();

        var devices = deviceEnumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
        if (!string.IsNullOrEmpty(OutDeviceId))
        {
            foreach (var dev in devices)
            {
                if (dev.ID.Equals(OutDeviceId)) return dev;
            }
        }
        return deviceEnumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
    }
  }
}
