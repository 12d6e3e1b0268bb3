/*
 * Call-control contract: dial, answer, hang up, disconnect, DTMF, audio check, signal level.
 */
namespace ZENTATRO.HitCall.Telephony
{
    interface IPhone
    {
        void Call(string phone, bool hideNumber);
        void Answer();
        void HangUp();
        void Disconnect();

        void GetSignalLevel();
        bool CheckAudioDevice();
        void SendDTMFKey(string keyData);
    }
}
