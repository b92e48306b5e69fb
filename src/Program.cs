/*
 * Turns text into a WAV file with System.Speech. Main first parses the command-line arguments into
 * the static fields, then checks those fields and runs one synthesis pass. Arguments with '=' are
 * key/value settings, and arguments without it are bare words. Arguments are handled in order, so
 * a later setting replaces an earlier one. Each failure stage returns its own exit code.
 */
using System;
using System.Speech.Synthesis;
using System.Speech.AudioFormat;
using System.IO;

namespace Text2Audio
{
    class Program
    {
        /// <summary>
        /// Holds the file named by source/txt; Main reads it only if no text was loaded.
        /// </summary>
        private static string path = string.Empty;
        /// <summary>
        /// Full output path; an empty value makes Main return 16.
        /// </summary>
        private static string save = string.Empty;
        private static int volume = 100;
        private static string plainText;
        public static VoiceGender voiceGender = VoiceGender.NotSet;
        private static string voiceName;
        private static VoiceAge voiceAge = VoiceAge.NotSet;
        /// <summary>
        /// Default sample rate is 32000 Hz.
        /// </summary>
        private static int SPS = 32 * 1000;
        private static AudioBitsPerSample ABPS = AudioBitsPerSample.Sixteen;
        private static AudioChannel Channel = AudioChannel.Mono;
        /// <summary>
        /// Exit codes: the count of failed arguments, 1, 16, 17, 18, -243, -240, -241, or 0 on
        /// success.
        /// </summary>
        static int Main(string[] args)
        {
            try
            {
                // A nonzero code is the number of arguments whose handling threw. For example, two
                // bad arguments return 2.
                if (CantHandleArgs(args, out int code))
                {
                    return code;
                }
            }
            catch
            {
                return 1;
            }
            // Output must be checked before text, so a missing save= returns 16 even when no text
            // was given.
            if (string.IsNullOrEmpty(save)) { return 16; }
            if (!string.IsNullOrEmpty(path) && string.IsNullOrEmpty(plainText))
            {
                // ReadTxtFile already loaded an existing file, so this read is reached when the
                // file was absent and no text was given; its failure returns 17.
                try { plainText = File.ReadAllText(path); } catch { return 17; }
            }
            if (string.IsNullOrEmpty(plainText)) { return 18; }
            try
            {
                using (var speaker = new SpeechSynthesizer())
                {
                    // Returning from inside the using block still disposes the synthesizer.
                    speaker.SetOutputToWaveFile(save, GetAudioFormatInfo());
                    try
                    {
                        // Keeps Volume within 1 to 100.
                        if (volume < 1) { volume = 1; }
                        if (volume > 100) { volume = 100; }
                        speaker.Volume = volume;
                        if (!string.IsNullOrEmpty(voiceName))
                        {
                            speaker.SelectVoice(voiceName);
                        }
                        else
                        {
                            // Used only when no voice= name was given.
                            speaker.SelectVoiceByHints(voiceGender, voiceAge);
                        }
                    }
                    catch { return -243; }
                    try
                    {
                        var promptBuilder = new PromptBuilder();
                        promptBuilder.AppendText(plainText);
                        speaker.Speak(promptBuilder);
                    }
                    catch
                    {
                        return -240;
                    }
                }
            }
            catch { return -241; }
            return 0;
        }

        private static SpeechAudioFormatInfo GetAudioFormatInfo()
        {
            return new SpeechAudioFormatInfo(SPS, ABPS, Channel);
        }

        /// <summary>
        /// Each argument is tried separately, so one bad argument does not stop the others from
        /// being applied.
        /// </summary>
        private static bool CantHandleArgs(string[] args, out int code)
        {
            code = 0;
            foreach (var parm in args)
            {
                try
                {
                    if (parm.Contains("="))
                    {
                        HandleParmKVP(parm);
                    }
                    else
                    {
                        TryHandleAttr(parm);
                    }
                }
                catch
                {
                    code++;
                }
            }
            return code > 0;
        }

        /// <summary>
        /// Matching is case-sensitive, and unknown words are ignored without error.
        /// </summary>
        private static void TryHandleAttr(string parm)
        {
            if (string.IsNullOrEmpty(parm))
            {
                return;
            }
            switch (parm)
            {
                case "Mono":
                    Channel = AudioChannel.Mono;
                    break;

                case "Stereo":
                    Channel = AudioChannel.Stereo;
                    break;

                default:
                    break;
            }
        }

        private static void HandleParmKVP(string parm)
        {
            // Splits at the first '=' only, so a value may hold '='.
            var KVP = parm.Split('=', 2);
            if (KVP.Length == 2)
            {
                // Only the key is lowercased; the value keeps its case. Unknown keys are dropped
                // silently.
                switch (KVP[0].ToLower())
                {
                    case "source":
                    case "txt":
                        ReadTxtFile(KVP[1]);
                        break;

                    case "text":
                    case "plaintext":
                        TrySetPlainText(KVP[1]); break;

                    case "save":
                    case "output":
                        SetOutputFileName(KVP[1]); break;

                    case "voice":
                        TrySetVoiceName(KVP[1]); break;

                    case "volume":
                    case "v":
                        TrySetVoiceVolume(KVP[1]); break;

                    case "sps":
                    case "samplespersecond":
                    case "samplepersecond":
                        TrySetSamplesPerSecond(KVP[1]); break;
                    case "abps":
                    case "audiobitspersample":
                        TrySetABPS(KVP[1]); break;
                    case "hint":
                        TrySetVoiceHint(KVP[1]); break;

                    case "age":
                        TrySetVoiceAge(KVP[1]); break;
                }
            }
        }

        /// <summary>
        /// A number is cast without a range check. For example, "16" gives Sixteen. Otherwise an
        /// enum name such as "Eight" is parsed; any other value leaves ABPS unchanged.
        /// </summary>
        private static void TrySetABPS(string v)
        {
            if (int.TryParse(v, out int val))
            {
                ABPS = (AudioBitsPerSample)val;
            }
            else if (Enum.TryParse(v, out AudioBitsPerSample bitsPerSample))
            {
                ABPS = bitsPerSample;
            }
        }

        /// <summary>
        /// Non-numeric input is ignored; numbers are clamped, so "250" becomes 100 and "0" becomes
        /// 1.
        /// </summary>
        private static void TrySetVoiceVolume(string v)
        {
            if (int.TryParse(v, out int val))
            {
                if (val < 1) { val = 1; }
                else if (val > 100) { val = 100; }
                volume = val;
            }
        }

        private static void TrySetPlainText(string v)
        {
            plainText = v;
        }

        private static void TrySetSamplesPerSecond(string v)
        {
            // Only rates of 8000 and above are taken; a lower one keeps the 32000 default.
            if (int.TryParse(v, out int val) && val >= 8000)
            {
                SPS = val;
            }
        }

        /// <summary>
        /// Numbers are read as years and mapped to bands: 0 or below gives NotSet, 1 to 10 gives
        /// Child, 11 to 15 gives Teen, 16 to 45 gives Adult, and above 45 gives Senior. For
        /// example, "30" gives Adult. Otherwise an enum name such as "Senior" is parsed.
        /// </summary>
        private static void TrySetVoiceAge(string v)
        {
            if (int.TryParse(v, out int val))
            {
                if (val <= 0) { voiceAge = VoiceAge.NotSet; }
                else if (val <= 10) { voiceAge = VoiceAge.Child; }
                else if (val <= 15) { voiceAge = VoiceAge.Teen; }
                else if (val <= 45) { voiceAge = VoiceAge.Adult; }
                else { voiceAge = VoiceAge.Senior; }
            }
            else if (Enum.TryParse(v, out VoiceAge age)) { voiceAge = age; }
        }

        /// <summary>
        /// A number is cast directly to VoiceGender; otherwise a name such as "Female" is parsed.
        /// Unparsable input keeps the previous hint.
        /// </summary>
        private static void TrySetVoiceHint(string v)
        {
            if (int.TryParse(v, out int val))
            {
                voiceGender = (VoiceGender)val;
            }
            else if (Enum.TryParse(v, out VoiceGender gender))
            {
                voiceGender = gender;
            }
        }

        private static void TrySetVoiceName(string v)
        {
            voiceName = v;
        }

        private static void SetOutputFileName(string v)
        {
            // Relative paths resolve against the current directory. An empty or invalid path
            // throws, which CantHandleArgs counts as a failed argument.
            save = new FileInfo(v).FullName;
        }

        private static void ReadTxtFile(string v)
        {
            // A missing file leaves any earlier text in place; Main reports it (17) only when no
            // text is given.
            path = v;
            if (File.Exists(v))
            {
                // A read error here propagates to CantHandleArgs and is counted as a failed
                // argument.
                plainText = File.ReadAllText(v);
            }

        }
    }
}
