/*
 * Runs the built Text2Audio.dll through dotnet as a child process and checks its exit codes and
 * the WAV files it writes into one shared temporary folder. Wav walks the RIFF chunks of an output
 * file to get its format and sample bytes. AssertSpeech compares that format with the expected one
 * and requires enough sound, and Loudness lets the volume cases compare levels. Expected negative
 * exit codes are written as their low byte, because on Unix a parent process sees only those 8
 * bits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Text2Audio.Tests
{
    // Program keeps its settings in static fields, so each case runs the built program as a user does.
    public class ProgramTests
    {
        /// <summary>
        /// Created once for the class and used as each run's working directory, so relative names
        /// like save=hello.wav and txt=words.txt land here; each case uses its own file names so
        /// outputs don't overwrite one another.
        /// </summary>
        private static readonly string Dir = Directory.CreateTempSubdirectory("text2audio").FullName;

        private static int Run(params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = Dir };
            // ArgumentList keeps an argument with spaces, such as "text=Hello world", as a single
            // argument.
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Text2Audio.dll"));
            foreach (var arg in args) { start.ArgumentList.Add(arg); }
            using (var process = Process.Start(start))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        // Reads the format and the data chunk of a WAV file the program wrote.
        private static (int Rate, int Bits, int Channels, byte[] Data) Wav(string name)
        {
            var bytes = File.ReadAllBytes(Path.Combine(Dir, name));
            // Bytes 4 to 7 hold the RIFF size and are skipped; only the "RIFF" and "WAVE" tags are
            // checked.
            Assert.Equal("RIFFWAVE", Encoding.ASCII.GetString(bytes, 0, 4) + Encoding.ASCII.GetString(bytes, 8, 4));
            int rate = 0, bits = 0, channels = 0;
            // A chunk is a 4-byte id, a 4-byte little-endian size and its body, so the next one
            // starts 8 + size bytes on, with the first one at byte 12.
            for (var at = 12; at + 8 <= bytes.Length; at += 8 + BitConverter.ToInt32(bytes, at + 4))
            {
                var id = Encoding.ASCII.GetString(bytes, at, 4);
                if (id == "fmt ")
                {
                    // In the fmt body at at+8 come the encoding (2 bytes), channels (2), sample
                    // rate (4), byte rate (4), block align (2) and bits per sample (2).
                    channels = BitConverter.ToInt16(bytes, at + 10);
                    rate = BitConverter.ToInt32(bytes, at + 12);
                    bits = BitConverter.ToInt16(bytes, at + 22);
                }
                if (id == "data") { return (rate, bits, channels, bytes.Skip(at + 8).Take(BitConverter.ToInt32(bytes, at + 4)).ToArray()); }
            }
            throw new InvalidDataException(name + " has no data chunk");
        }

        // Mean absolute value of 16-bit samples.
        private static double Loudness(byte[] data)
        {
            // The cast to int comes before Abs because Math.Abs(short.MinValue) throws
            // OverflowException; empty data makes Average throw.
            return Enumerable.Range(0, data.Length / 2).Average(i => Math.Abs((int)BitConverter.ToInt16(data, 2 * i)));
        }

        private static void AssertSpeech(string name, int rate = 32000, int bits = 16, int channels = 1)
        {
            var wav = Wav(name);
            Assert.Equal((rate, bits, channels), (wav.Rate, wav.Bits, wav.Channels));
            // At least a fifth of a second of sound.
            Assert.True(wav.Data.Length > rate * bits / 8 * channels / 5);
            // 8-bit WAV samples are unsigned, so the signed 16-bit measure is only applied to
            // 16-bit files.
            if (bits == 16) { Assert.True(Loudness(wav.Data) > 100); }
        }

        [Fact]
        public void TextIsSpokenIntoADefaultFormatWav()
        {
            // The default format is 32000 Hz, 16-bit mono, and both key pairs text/plaintext and
            // save/output must work.
            Assert.Equal(0, Run("text=Hello world", "save=hello.wav"));
            AssertSpeech("hello.wav");
            Assert.Equal(0, Run("plaintext=1 + 1 = 2", "output=sum.wav"));
            AssertSpeech("sum.wav");
        }

        [Fact]
        public void TextFileIsSpoken()
        {
            var words = "A text file with rather more words in it";
            File.WriteAllText(Path.Combine(Dir, "words.txt"), words);
            Assert.Equal(0, Run("txt=words.txt", "save=file.wav"));
            Assert.Equal(0, Run("source=words.txt", "save=file2.wav"));
            Assert.Equal(0, Run("text=" + words, "save=same.wav"));
            // Equal data lengths show the whole file was spoken, just as the same words given by
            // text=.
            Assert.Equal(Wav("same.wav").Data.Length, Wav("file.wav").Data.Length);
            Assert.Equal(Wav("same.wav").Data.Length, Wav("file2.wav").Data.Length);
            Assert.Equal(17, Run("txt=missing.txt", "save=missing.wav"));
        }

        [Fact]
        public void FormatArgumentsSetTheWavFormat()
        {
            // abps takes either the number 8 or the name Sixteen, and a bare Stereo sets two
            // channels.
            Assert.Equal(0, Run("text=Hello", "save=format.wav", "sps=8000", "abps=8", "Stereo"));
            AssertSpeech("format.wav", 8000, 8, 2);
            Assert.Equal(0, Run("text=Hello", "save=format2.wav", "sps=16000", "abps=Sixteen", "Stereo"));
            AssertSpeech("format2.wav", 16000, 16, 2);
        }

        [Fact]
        public void VoiceAndHintsSpeakAndAnUnknownVoiceFails()
        {
            Assert.Equal(0, Run("text=Hallo Welt", "save=voice.wav", "voice=de"));
            AssertSpeech("voice.wav");
            Assert.Equal(0, Run("text=Hello", "save=hint.wav", "hint=Female", "age=8"));
            AssertSpeech("hint.wav");
            // An unknown voice and an undefined gender both exit with -243, seen here as 13.
            Assert.Equal(-243 & 0xFF, Run("text=Hello", "save=unknown.wav", "voice=nosuchvoice"));
            Assert.Equal(-243 & 0xFF, Run("text=Hello", "save=badhint.wav", "hint=9"));
        }

        [Fact]
        public void VolumeChangesLoudnessAndIsClampedAtHundred()
        {
            Assert.Equal(0, Run("text=Hello", "save=loud.wav"));
            Assert.Equal(0, Run("text=Hello", "save=quiet.wav", "volume=20"));
            Assert.Equal(0, Run("text=Hello", "save=over.wav", "volume=250"));
            var full = Loudness(Wav("loud.wav").Data);
            Assert.True(Loudness(Wav("quiet.wav").Data) < full / 2);
            // Volume 250 must sound within 10% of the default, so it is taken as 100.
            Assert.InRange(Loudness(Wav("over.wav").Data), full * 0.9, full * 1.1);
        }

        [Fact]
        public void FailuresGiveTheirExitCodes()
        {
            // No save gives 16, no text gives 18, an unwritable folder gives -241 (seen as 15) and
            // an empty save= after a valid one gives 1.
            Assert.Equal(16, Run("text=Hello"));
            Assert.Equal(18, Run("save=none.wav"));
            Assert.Equal(-241 & 0xFF, Run("text=Hello", "save=no-such-folder/out.wav"));
            Assert.Equal(1, Run("text=Hello", "save=first.wav", "save="));
        }

        [Fact]
        public void KeysInAnyCaseAndLaterArgumentsWin()
        {
            // Two channels are expected, so the lowercase mono after Stereo does not switch back.
            Assert.Equal(0, Run("TEXT=Hi", "Save=case.wav", "SPS=16000", "Stereo", "mono"));
            AssertSpeech("case.wav", 16000, 16, 2);
            // The last Mono, sps, save and text win, so the data must match longer.wav written
            // from those values alone.
            Assert.Equal(0, Run("text=Hi", "Stereo", "Mono", "sps=16000", "sps=11025", "save=later.wav", "text=A much longer sentence than hi"));
            Assert.Equal(0, Run("text=A much longer sentence than hi", "save=longer.wav", "sps=11025"));
            AssertSpeech("later.wav", 11025);
            Assert.Equal(Wav("longer.wav").Data.Length, Wav("later.wav").Data.Length);
        }
    }
}
