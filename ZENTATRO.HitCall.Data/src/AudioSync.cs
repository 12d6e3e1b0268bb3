using System.Linq;
using System.Timers;
using ZENTATRO.HitCall.Database;
using System;

namespace ZENTATRO.HitCall.Data
{

    /// <summary>
    /// Collects per-packet peak levels of 16-bit PCM audio in groups of MAX_PACKETS and decides
    /// whether voice is active and whether silence may be written.
    /// </summary>
    public class AudioSync
    {
        // how many packets are collected before checking for silence
        private const int MAX_PACKETS = 10; 
        // how many silence packets allowed between voice sections
        private const int SILENCE_DENIER_COUNT = 6;
        // silence timeout time
        private const int TIMER_INTERVAL = 5000;
        // constant time for counter to reset 
        private const int MAX_FORCE_SILENCE_COUNT = 4;

        public float[] packetValues;
        private int _timerInterval;
        private int _forceSilenceCounter;
        public int _packetCount;
        public Timer TimerAudioSync { get; set; }

        public AudioSync() {
            _forceSilenceCounter = 0;
            this._timerInterval = TIMER_INTERVAL;
            InitializeSyncTimer();
        }

        public AudioSync(int timerIntervalTime)
        {
            _forceSilenceCounter = 0;
            this._timerInterval = timerIntervalTime;
            InitializeSyncTimer();
        }

        public long MissingBytes { get; set; }
        public bool VoiceActive { get; set; }
        public bool HasWriteSilence { get; set; }
        public int SilenceDenier { get; set; }
        /// <summary>
        /// Counts up to MAX_FORCE_SILENCE_COUNT (4); any value above that wraps back to 0, so the
        /// counter cycles 0..4.
        /// </summary>
        public int ForceSilenceCounter{ 
            get { return _forceSilenceCounter; }
            set { 
                if (value > MAX_FORCE_SILENCE_COUNT) { 
                    _forceSilenceCounter = 0; 
                } else { 
                    _forceSilenceCounter = value; 
                } 
            } 
        }
        /// <summary>
        /// Wraps to 0 at MAX_PACKETS, so the index into packetValues always stays within 0..9.
        /// </summary>
        public int PacketCount{
            get { return _packetCount; }
            set { if (value >= MAX_PACKETS) { _packetCount = 0; } else { _packetCount = value; } }
        }
        public void ResetSilenceDetection() {
            // start with voice inactive
            VoiceActive = false;
            // packetValues starts null, so this must run before VolumeDetection is first called.
            packetValues = new float[MAX_PACKETS];
            PacketCount = 0;
        }
        public void InitializeSyncTimer() {
            if (TimerAudioSync == null){
                TimerAudioSync = new System.Timers.Timer();
                TimerAudioSync.Interval = _timerInterval;
                TimerAudioSync.Elapsed += TimerAudioSync_Elapsed;
            }
        }
        public void StartSyncTimer() {
            InitializeSyncTimer();
            TimerAudioSync.Start();
        }
        public void StopSyncTimer() {
            if (TimerAudioSync != null && TimerAudioSync.Enabled) {
                TimerAudioSync.Stop();
            }
        }
        public void DisposeSyncTimer() {
            if (TimerAudioSync != null) {
                TimerAudioSync.Stop();
                TimerAudioSync.Dispose();
                TimerAudioSync = null;
            }
        }
        /// <summary>
        /// Runs on a thread-pool thread, so subscribers must marshal to the UI thread themselves.
        /// </summary>
        private void TimerAudioSync_Elapsed(object sender, System.EventArgs e) {
            // silence is not written recently, fire event
            HasWriteSilence = false;
            if (AudioSyncTickChanged != null){
                AudioSyncTickChanged(this, e);
            }
        }
        public event AudioSyncTick AudioSyncTickChanged;

        /// <summary>
        /// Returns the absolute sample value scaled by 1000, so a full-scale sample (1.0) gives
        /// 1000.
        /// </summary>
        private float ProcessSample(float sample32)
        {
            float ret = 0;
            float max = 0;
            float min = 0;
            max = Math.Max(max, sample32);
            min = Math.Min(min, sample32);
            ret = Math.Max(max, Math.Abs(min)) * 1000;
            return ret;
        }
        /// <summary>
        /// count must be even and no larger than data.Length; a count of 0 leaves x at 0 and the
        /// average becomes NaN.
        /// </summary>
        public void VolumeDetection(byte[] data, int count)
        {
            int x = 0;
            float average = 0;
            // read data in chunks of 2
            for (int i = 0; i < count; i += 2)
            {
                // convert 16bit little endian sample to float
                float sample32 = ((short)((data[i + 1] << 8) | data[i + 0])) / 32768f;
                // get highest level
                float proc = ProcessSample(sample32);
                // The first branch only seeds the sum; both branches give the same total.
                if (x == 0) { average = proc; } else { average += proc; }
                x++;
            }
            average = average / x;
            // Stored before PacketCount++ so that the tenth packet is in place when the group is
            // checked.
            packetValues[PacketCount] = average;
            // when we reach max packet count, check averages
            if (PacketCount == MAX_PACKETS - 1)
            {
                // After the check, the increment below wraps PacketCount back to 0 for the next
                // group.
                CheckMicPacketGroup();
            }
            PacketCount++;
        }

        /// <summary>
        /// Check silence limit and amount of samples by MAX_PACKETS
        /// if passes limits, silence granted otherwise we need to 
        /// delay it until next pass
        /// </summary>
        private void CheckMicPacketGroup()
        {
            // get all sample averages
            float total = 0;
            bool silenceDetection = true;
            // Voice starts when the group's mean level reaches 10 (1% of full scale); silence
            // needs every checked packet at or below 5.
            int high = MAX_PACKETS;
            int low = 5;
            for (int i = 0; i < packetValues.Count(); i++)
            {
                total += packetValues[i];
                if (packetValues[i] > low) { silenceDetection = false; }
            }
            // get average
            total = total / packetValues.Count();
            // if total reaches high limit, set voice detection as active
            if (!VoiceActive && total >= high)
            {
                VoiceActive = true;
                // reset denier
                SilenceDenier = 0;
            }
            // if all packets stay under low limit, check silence denial
            else if (VoiceActive & silenceDetection)
            {
                // With the limit at 6, voice ends on the 7th all-silent group in a row.
                if (SilenceDenier < SILENCE_DENIER_COUNT)
                {
                    // denier not reached, dont do anything
                    SilenceDenier++;
                } else {
                    // we hit counter limit without speaking, end voice detection
                    VoiceActive = false;
                }
            }
            // a group that is not silent starts the count again
            else if (VoiceActive)
            {
                SilenceDenier = 0;
            }
            // reset packets
            packetValues = new float[MAX_PACKETS];
        }
        /// <summary>
        /// True when bytes are missing, voice is inactive and silence was not written since the
        /// last timer tick. If voice stays active while bytes are missing, silence is forced on the
        /// call after four that increment the counter.
        /// </summary>
        public bool CanWriteSilence()
        {
            // HasWriteSilence is cleared only by the timer tick; setting it back after writing
            // silence is left to the caller.
            bool resetFlags = MissingBytes > 0 && !VoiceActive && !HasWriteSilence;
            if (!HasWriteSilence && !resetFlags){
                if (!resetFlags && MissingBytes > 0 && ForceSilenceCounter == MAX_FORCE_SILENCE_COUNT) {
                    Log.Instance.WriteLog("FORCE SILENCE ALLOWED");
                    resetFlags = true;
                } else if (!resetFlags && MissingBytes > 0){
                    ForceSilenceCounter++;
                } else { ForceSilenceCounter = 0; }
            } else { ForceSilenceCounter = 0; }
            return resetFlags;
        }
    }
}
