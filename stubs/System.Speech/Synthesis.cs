// Stand-in for Windows' System.Speech.Synthesis: only the members Text2Audio uses. It speaks
// through espeak-ng and has sox write the output file in the format asked for.
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Speech.AudioFormat;

namespace System.Speech.Synthesis
{
    public enum VoiceGender
    {
        NotSet,
        Male,
        Female,
        Neutral
    }

    public enum VoiceAge
    {
        NotSet = 0,
        Child = 10,
        Teen = 15,
        Adult = 30,
        Senior = 65
    }

    public class PromptBuilder
    {
        internal string Text { get; private set; } = string.Empty;

        public void AppendText(string textToSpeak)
        {
            Text += textToSpeak;
        }
    }

    public sealed class SpeechSynthesizer : IDisposable
    {
        private string output;
        private SpeechAudioFormatInfo format;
        private readonly List<string> voiceArgs = new List<string>();

        /// <summary>
        /// Takes any value here, where System.Speech throws ArgumentOutOfRangeException outside 0
        /// to 100.
        /// </summary>
        public int Volume { get; set; } = 100;

        public void SetOutputToWaveFile(string path, SpeechAudioFormatInfo formatInfo)
        {
            // Created at once, so a path that can't be written fails here and not in Speak.
            File.Create(path).Dispose();
            output = path;
            format = formatInfo;
        }

        public void SelectVoice(string name)
        {
            if (Run(null, "espeak-ng", "-q", "-v", name, "") != 0)
            {
                throw new ArgumentException("espeak-ng has no voice " + name, nameof(name));
            }
            voiceArgs.Clear();
            voiceArgs.AddRange(new[] { "-v", name });
        }

        public void SelectVoiceByHints(VoiceGender gender, VoiceAge age)
        {
            if (!Enum.IsDefined(gender) || !Enum.IsDefined(age))
            {
                throw new ArgumentException("No voice for gender " + gender + " and age " + age);
            }
            voiceArgs.Clear();
            // A gender picks one of espeak-ng's male or female variants, an age a pitch: the
            // younger, the higher, with Adult at espeak-ng's default of 50.
            if (gender == VoiceGender.Male) { voiceArgs.AddRange(new[] { "-v", "en+m3" }); }
            if (gender == VoiceGender.Female) { voiceArgs.AddRange(new[] { "-v", "en+f3" }); }
            if (age != VoiceAge.NotSet) { voiceArgs.AddRange(new[] { "-p", (80 - (int)age).ToString() }); }
        }

        public void Speak(PromptBuilder promptBuilder)
        {
            var speech = Path.GetTempFileName();
            try
            {
                var espeak = new List<string>(voiceArgs) { "-a", Volume.ToString(), "--stdin", "-w", speech };
                // With no output file set, format is null and this throws, where System.Speech
                // speaks through the default audio device.
                if (Run(promptBuilder.Text, "espeak-ng", espeak.ToArray()) != 0
                    || Run(null, "sox", speech, "-r", format.SamplesPerSecond.ToString(), "-b",
                        format.BitsPerSample.ToString(), "-c", format.ChannelCount.ToString(), "-t", "wav", output) != 0)
                {
                    throw new InvalidOperationException("espeak-ng or sox failed to write " + output);
                }
            }
            finally
            {
                File.Delete(speech);
            }
        }

        /// <summary>
        /// Nothing is released here, unlike System.Speech, whose Dispose frees the synthesizer's
        /// resources.
        /// </summary>
        public void Dispose()
        {
        }

        private static int Run(string input, string program, params string[] args)
        {
            var start = new ProcessStartInfo(program, args) { RedirectStandardInput = true, RedirectStandardError = true };
            using (var process = Process.Start(start))
            {
                process.StandardInput.Write(input ?? string.Empty);
                process.StandardInput.Close();
                process.StandardError.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
