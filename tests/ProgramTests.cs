/*
 * Runs the built MubPack program end to end and checks its exact console output, exit code and
 * generated files. Each test writes fake WAV files and a newline-separated list into its own
 * temporary folder, then runs the program there through Run, which also asserts the exit code.
 * Success cases inspect the bank assembly files, the header and the C tables. Failure cases check
 * that no mucom88mdz_pcm output exists afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace MubPack.Tests
{
    // The program keeps static state and leaves error paths through Environment.Exit, so every
    // run is the built program in a child process, inside a fresh folder of this test's own.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder, which
        /// Dispose removes recursively.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory("mubpack").FullName;

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        // A 44-byte header, then n data bytes 0, 1, 2, ... (mod 256).
        private void Wav(string name, int n)
        {
            // The byte cast wraps, so index 256 becomes 0 again.
            byte[] data = Enumerable.Range(0, n).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(Path.Combine(dir, name), new byte[44].Concat(data).ToArray());
        }

        private void List(params string[] names)
        {
            File.WriteAllText(Path.Combine(dir, "list.txt"), string.Join("\n", names) + "\n");
        }

        private string Run(int exitCode, params string[] args)
        {
            var psi = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = dir,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            // Expects the program's dll to be copied next to the test assembly.
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "MubPack.dll"));
            foreach (string arg in args)
            {
                psi.ArgumentList.Add(arg);
            }
            using Process p = Process.Start(psi);
            // Reading stdout to the end before WaitForExit keeps a full pipe from stalling the
            // child.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.Equal(exitCode, p.ExitCode);
            return output;
        }

        private string Read(string name)
        {
            return File.ReadAllText(Path.Combine(dir, name));
        }

        private void AssertNothingWritten()
        {
            Assert.Empty(Directory.GetFiles(dir, "mucom88mdz_pcm*"));
        }

        [Fact]
        public void PacksListAndWritesBanksHeaderAndTables()
        {
            Wav("kick.wav", 37);
            Wav("snare.wav", 20000);
            Wav("hat.wav", 15000);
            List("kick.wav", "snare.wav", "hat.wav");

            string output = Run(0, "list.txt");

            // Kick (37) and snare (20000) share bank 0, but adding hat (15000) would pass 32768
            // bytes, so hat opens bank 1.
            Assert.Equal("Num:1\nkick.wav\nsnare.wav\nhat.wav\nPack 0 : 0:37  1:20000 \nPack 1 : 2:15000 \n", output);
            Assert.Equal(new[] { "mucom88mdz_pcm00.s", "mucom88mdz_pcm01.s" },
                Directory.GetFiles(dir, "*.s").Select(Path.GetFileName).OrderBy(n => n));

            string bank0 = Read("mucom88mdz_pcm00.s");
            Assert.StartsWith("* このファイルはbintosWavで自動生成しています\n\t.text\n\n\t.align  32768\n\n", bank0);
            // Bytes are paired into big-endian words. The odd 37th byte 0x24 gets a zero low byte,
            // giving 0x2400, and this makes 19 words across three lines of at most eight.
            Assert.Contains("\t.global Pcm_kick\nPcm_kick:\n"
                + "\tdc.w\t0x0001,0x0203,0x0405,0x0607,0x0809,0x0a0b,0x0c0d,0x0e0f\n"
                + "\tdc.w\t0x1011,0x1213,0x1415,0x1617,0x1819,0x1a1b,0x1c1d,0x1e1f\n"
                + "\tdc.w\t0x2021,0x2223,0x2400\n\n\t.global Pcm_snare\nPcm_snare:\n", bank0);
            Assert.Contains("\t.global Pcm_hat\nPcm_hat:\n", Read("mucom88mdz_pcm01.s"));

            Assert.Contains("enum{\n\tPCM_ID_KICK,\n\tPCM_ID_SNARE,\n\tPCM_ID_HAT,\n\tPCM_ID_NUM\n};\n", Read("mucom88mdz_pcm.h"));

            string c = Read("mucom88mdz_pcm.c");
            // Declared sizes are the unpadded byte counts in hex: 37 = 0x25, 20000 = 0x4e20, 15000
            // = 0x3a98.
            Assert.Contains("extern const u8 Pcm_kick[0x0025];\nextern const u8 Pcm_snare[0x4e20];\nextern const u8 Pcm_hat[0x3a98];\n", c);
            Assert.Contains("Mucom88mdz_pcm_tbl[PCM_ID_NUM] = {\n\tPcm_kick,\n\tPcm_snare,\n\tPcm_hat,\n};", c);
            Assert.Contains("Mucom88mdz_pcm_size_tbl[PCM_ID_NUM] = {\n\t0x25,\n\t0x4e20,\n\t0x3a98,\n};", c);
            Assert.Contains("Mucom88mdz_pcm_name_tbl[PCM_ID_NUM] = {\n\t\"kick\",\n\t\"snare\",\n\t\"hat\",\n};", c);
        }

        [Fact]
        public void FillsBanksUpTo32768DataBytesAndRefusesALargerFile()
        {
            Wav("a.wav", 20000);
            Wav("b.wav", 12768);
            Wav("full.wav", 32768);
            List("a.wav", "b.wav", "full.wav");

            // 20000 + 12768 is exactly 32768, so both fit in bank 0, and full.wav alone fills bank
            // 1.
            Assert.EndsWith("Pack 0 : 0:20000  1:12768 \nPack 1 : 2:32768 \n", Run(0, "list.txt"));

            // Odd lengths are padded when written: 16384 + 16386 bytes do not fit one bank.
            Wav("odd1.wav", 16383);
            Wav("odd2.wav", 16385);
            List("odd1.wav", "odd2.wav");
            // After padding, 16384 + 16386 = 32770, which is more than 32768, so odd2 moves to
            // bank 1.
            Assert.EndsWith("Pack 0 : 0:16383 \nPack 1 : 1:16385 \n", Run(0, "list.txt"));

            // Clears the earlier runs' output so AssertNothingWritten only judges the failing run.
            foreach (string written in Directory.GetFiles(dir, "mucom88mdz_pcm*"))
            {
                File.Delete(written);
            }
            Wav("big.wav", 32769);
            List("a.wav", "big.wav");

            // 32769 exceeds 0x8000, so the run exits with 1 after echoing every listed name,
            // before any file is written.
            Assert.Equal("Num:1\na.wav\nbig.wav\nbig.wavのサイズが0x8000を超えています。\n", Run(1, "list.txt"));
            AssertNothingWritten();
        }

        [Fact]
        public void StopsOnWrongArgumentsMissingListOrMissingWav()
        {
            // With no arguments the Num line shows 0 and the run stops at once.
            Assert.Equal("Num:0\n", Run(1));

            Assert.Equal("Num:1\nファイルが存在しません\n", Run(1, "nolist.txt"));

            Wav("a.wav", 10);
            List("a.wav", "gone.wav");
            // Every name is echoed first, and only then is the missing WAV reported.
            Assert.Equal("Num:1\na.wav\ngone.wav\ngone.wavが存在しません\n", Run(1, "list.txt"));

            AssertNothingWritten();
        }
    }
}
