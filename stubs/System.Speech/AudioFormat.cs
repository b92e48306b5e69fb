// Stand-in for Windows' System.Speech.AudioFormat: only the members Text2Audio uses.
namespace System.Speech.AudioFormat
{
    public enum AudioBitsPerSample
    {
        Eight = 8,
        Sixteen = 16
    }

    public enum AudioChannel
    {
        Mono = 1,
        Stereo = 2
    }

    public class SpeechAudioFormatInfo
    {
        /// <summary>
        /// Internal in this stub; in System.Speech these properties are public.
        /// </summary>
        internal int SamplesPerSecond { get; }
        internal int BitsPerSample { get; }
        internal int ChannelCount { get; }

        public SpeechAudioFormatInfo(int samplesPerSecond, AudioBitsPerSample bitsPerSample, AudioChannel channel)
        {
            SamplesPerSecond = samplesPerSecond;
            BitsPerSample = (int)bitsPerSample;
            ChannelCount = (int)channel;
        }
    }
}
