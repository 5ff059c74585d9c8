/*
 * Reads a list file of WAV paths, one per line, and turns the sample data after each file's header
 * into sources for a 68000 build. ParseListFile fills the static path list, and ParseWavFiles then
 * fills the size list, so the two must run in that order. ParseWavFiles checks that each sample
 * fits in 32768 bytes and groups the files greedily, in list order, into packs of at most 32768
 * bytes. It writes one assembly file per pack, with each sample as dc.w data under a global label.
 * It then writes a C header with an ID enum and a C file with pointer, size and name tables that
 * all follow list order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace MubPack
{
    class Program
    {


        public static List<String> mubfiles = new List<String>();   // mubファイル一覧
        public static List<long> mubfile_size = new List<long>();   // mubファイルサイズ(ヘッダ込み)

        public static List<long> packs_size = new List<long>();     // 各パックサイズ

        public static List<List<int>> packs_id = new List<List<int>>(); // 各パックに入っているmubファイルのID 例) List[0][0]=0 , List[0][1]=3 List[0][2]=5  0番目のmubファイルを表している

        /// <summary>
        /// Prefix for every output name: OutFileBase_pcm.c, OutFileBase_pcm.h, and one
        /// OutFileBase_pcmNN.s per pack, where NN is the two-digit pack index.
        /// </summary>
        public static string OutFileBase = "mucom88mdz";

        /// <summary>
        /// Bytes skipped at the start of each input file. Every size check, declared array length,
        /// size-table entry and emitted byte count is the file length minus this value.
        /// </summary>
        public const int WAV_HEADER_LENGTH = 44;

        static void Main(string[] args)
        {

            // 引数の個数を表示
            Console.WriteLine("Num:{0}", args.Count());
            // Anything other than exactly one argument, the list file path, ends the run with only
            // the count printed, and with exit code 1.
            if (args.Count() != 1)
            {
                Environment.ExitCode = 1;
                return;
            }

            // ②
            ParseListFile(args);

            // ③
            ParseWavFiles();

        }


        /// <summary>
        /// Fills mubfile_size with one entry per path, in the same order as mubfiles, so later
        /// lookups by file index line up. Any missing or oversized file exits the process with code
        /// 1 before any output file is opened.
        /// </summary>
        private static void ParseWavFiles()
        {
            // ファイルが32KBを超えていないかチェックする
            for (int i = 0; i < mubfiles.Count; i++)
            {
                if (File.Exists(mubfiles[i]))
                {
                    FileInfo fi = new FileInfo(mubfiles[i]);

                    // Only the data after the header is limited, to the 32768 bytes of one pack. A
                    // file of length 32812 (32768 data bytes) passes.
                    if((fi.Length - WAV_HEADER_LENGTH) > 32768)
                    {
                        Console.WriteLine("{0}のサイズが0x8000を超えています。", mubfiles[i]);
                        Environment.Exit(1);
                    }

                    mubfile_size.Add(fi.Length);
                }
                else
                {
                    Console.WriteLine("{0}が存在しません", mubfiles[i]);
                    Environment.Exit(1);
                }
            }

            // packs_id[.][.] の内容を作る(アルゴリズムはてきとー)

            int packsindex = 0;
            long remine_size = 0;
            packs_id.Add(new List<int>());  // 最低でも1つはいる

            // Greedy, in list order: a file that would push the running total past 32768 starts a
            // new pack. The total counts each size as written, an odd length padded to an even one.
            // Example: 20000 then 15000 gives two packs, and 20000 then 12768 share one.
            // Because packs keep list order, concatenating them gives the list order again. The C
            // tables rely on that to line up with the enum.
            for (int i = 0; i < mubfiles.Count; i++)
            {
                if(remine_size +(mubfile_size[i] - WAV_HEADER_LENGTH) > 32768)
                {
                    packs_id.Add(new List<int>());
                    packsindex++;
                    remine_size = 0;
                }

                packs_id[packsindex].Add(i);
                remine_size += ((mubfile_size[i] - WAV_HEADER_LENGTH + 1) / 2 * 2);
            }

            // Prints each pack as index:data-size pairs, for example "Pack 0 : 0:20000  1:12768 ".
            for (int j = 0; j < packs_id.Count; j++)
            {
                Console.Write("Pack {0} :", j);

                for (int i = 0; i < packs_id[j].Count; i++)
                {
                    Console.Write(" {0}:{1} ", packs_id[j][i], (mubfile_size[packs_id[j][i]] - WAV_HEADER_LENGTH));
                }
                Console.WriteLine("");
            }

            {

                string CfileName = OutFileBase + "_pcm.c";
                string HfileName = OutFileBase + "_pcm.h";

                UTF8Encoding enc = new UTF8Encoding(false); // BOM無しUTF-8

                // Both writers stay open through the pack loop and are filled only after every .s
                // file has been written and closed.
                StreamWriter sw_c = new StreamWriter(CfileName, false, enc);
                StreamWriter sw_h = new StreamWriter(HfileName, false, enc);

                for (int packid = 0; packid < packs_id.Count; packid++)
                {
                    //アセンブルコード出力前処理
                    StreamWriter sw = new StreamWriter(OutFileBase + "_pcm" + string.Format("{0:00}", packid) + ".s", false, enc);

                    // The assembly text uses '*' for comment lines. The strings use \n, so line
                    // endings are LF on any platform.
                    sw.Write("* このファイルはbintosWavで自動生成しています\n");
                    sw.Write("\t.text\n\n");
                    // Each bank file starts on a 32768-byte boundary, and its contents, odd-byte
                    // padding included, are at most 32768 bytes.
                    sw.Write("\t.align  32768\n\n");

                    //アセンブルコード生成

                    for (int mubid = 0; mubid < packs_id[packid].Count; mubid++)
                    {

                        string mubfilepath = mubfiles[packs_id[packid][mubid]];

                        FileStream fs = new FileStream(mubfilepath, FileMode.Open, FileAccess.Read);
                        int mubsize = (int)fs.Length;
                        byte[] mubbuf = new byte[mubsize];
                        int size;
                        int rest = mubsize;
                        int loc = 0;

                        // Reads the whole file, header included, in chunks of at most 1024 bytes
                        // until rest reaches zero. OutMubTo68kAsm skips the header itself.
                        while (rest > 0)
                        {
                            size = fs.Read(mubbuf, loc, Math.Min(1024, rest));
                            loc += size;
                            rest -= size;
                        }

                        OutMubTo68kAsm(sw, mubbuf, mubsize, mubfilepath );
                        fs.Dispose();
                    }
                    
                    // アセンブルコード総括
                    sw.Close();

                }

                // ヘッダ書き込み

                OutMubHeader(sw_h);
                OutMubTable(sw_c);


                sw_c.Dispose();
                sw_h.Dispose();
            }

        }


        /// <summary>
        /// Writes one enum constant per list entry, in list order, so PCM_ID_x equals that file's
        /// index and PCM_ID_NUM equals the file count. The three extern arrays are sized by that
        /// count.
        /// </summary>
        public static void OutMubHeader(StreamWriter fh)
        {


            fh.Write("//------------------------------------------------\n");
            fh.Write("// このファイルはbintosWavで自動生成しています\n");
            fh.Write("//------------------------------------------------\n");


            fh.Write("#ifndef _MUCOM88MDZ_PCM_H_\n");
            fh.Write("#define _MUCOM88MDZ_PCM_H_\n");

            fh.Write("#include <genesis.h>\n\n");

            fh.Write("enum{\n");
            for (int i = 0; i < mubfiles.Count; i++)
            {
                // ファイル名の生成(アンダーバー無いと怒られる)
                string filestr = mubfiles[i];
                // The identifier is the listed path up to its first '.'. For example, foo.wav
                // gives PCM_ID_FOO here and Pcm_foo in the C and assembly files.
                filestr = filestr.Substring(0, filestr.IndexOf("."));

                filestr = filestr.ToUpper();
                fh.Write("\tPCM_ID_{0},\n", filestr);
            }

            fh.Write("\tPCM_ID_NUM\n");
            fh.Write("};\n");
            fh.Write("\n");


            fh.Write("extern const u8* Mucom88mdz_pcm_tbl[PCM_ID_NUM];\n");
            fh.Write("extern const u16 Mucom88mdz_pcm_size_tbl[PCM_ID_NUM];\n");
            fh.Write("extern const s8* Mucom88mdz_pcm_name_tbl[PCM_ID_NUM];\n");
            fh.Write("\n");
            fh.Write("#endif /* _MUCOM88MDZ_PCM_H_ */\n");

            fh.Write("//------------------------------------------------\n");
            fh.Write("//------------------------------------------------\n");
        }

        /// <summary>
        /// Writes extern declarations for the Pcm_ labels defined in the .s files, followed by
        /// pointer, size and name tables indexed by the header's enum.
        /// </summary>
        public static void OutMubTable(StreamWriter fc)
        {

            fc.Write("//------------------------------------------------\n");
            fc.Write("// このファイルはbintosWavで自動生成しています\n");
            fc.Write("//------------------------------------------------\n");


            fc.Write("#include <genesis.h>\n");
            // The include name is written literally, so it matches the generated header only while
            // OutFileBase keeps its value.
            fc.Write("#include \"mucom88mdz_pcm.h\"\n");

            fc.Write("\n");

            for (int i = 0; i < mubfiles.Count; i++)
            {

                // Opens each file again only to read its length. The declared array length is that
                // length minus the header, printed as four hex digits: 20480 data bytes gives
                // 0x5000.
                FileStream fs = new FileStream(mubfiles[i], FileMode.Open, FileAccess.Read);
                int mubsize = (int)fs.Length;

                // ファイル名の生成(アンダーバー無いと怒られる)
                string filestr = mubfiles[i];
                filestr = filestr.Substring(0, filestr.IndexOf("."));

                fc.Write("extern const u8 Pcm_{0}[0x{1:x4}];\n", filestr , mubsize-WAV_HEADER_LENGTH);

                fs.Dispose();
            }


            fc.Write("\n");

            fc.Write("const u8* Mucom88mdz_pcm_tbl[PCM_ID_NUM] = {\n");
            for (int j = 0; j < packs_id.Count; j++)
            {
                for (int i = 0; i < packs_id[j].Count; i++)
                {
                    // ファイル名の生成(アンダーバー無いと怒られる)
                    string filestr = mubfiles[packs_id[j][i]];
                    filestr = filestr.Substring(0, filestr.IndexOf("."));

                    fc.Write("\tPcm_{0},\n", filestr);
                }
            }
            fc.Write("};\n\n");

            fc.Write("const u16 Mucom88mdz_pcm_size_tbl[PCM_ID_NUM] = {\n");
            for (int j = 0; j < packs_id.Count; j++)
            {
                for (int i = 0; i < packs_id[j].Count; i++)
                {
                    // Sizes are data bytes, without the odd-byte padding. They fit in u16 because
                    // each is at most 32768 (0x8000). {0:x2} pads only to a minimum of two hex
                    // digits.
                    fc.Write("\t0x{0:x2},\n", mubfile_size[packs_id[j][i]] - WAV_HEADER_LENGTH);
                }
            }
            fc.Write("};\n\n");


            fc.Write("const s8* Mucom88mdz_pcm_name_tbl[PCM_ID_NUM] = {\n");
            for (int j = 0; j < packs_id.Count; j++)
            {
                for (int i = 0; i < packs_id[j].Count; i++)
                {
                    // ファイル名の生成(アンダーバー無いと怒られる)
                    string filestr = mubfiles[packs_id[j][i]];
                    filestr = filestr.Substring(0, filestr.IndexOf("."));

                    fc.Write("\t\"{0}\",\n", filestr);
                }
            }
            fc.Write("};\n\n");

            fc.Write("//------------------------------------------------\n");
            fc.Write("//------------------------------------------------\n");
        }



        /// <summary>
        /// Emits one file as a global label Pcm_name followed by dc.w lines of up to 8 words (16
        /// bytes). It starts after the first WAV_HEADER_LENGTH bytes of buf and stops at buflen,
        /// which is the full buffer length including the header.
        /// </summary>
        public static void OutMubTo68kAsm(StreamWriter fs , byte[] buf , int buflen , string filestr)
        {

            // ファイル名の生成(アンダーバー無いと怒られる)
            filestr = filestr.Substring(0, filestr.IndexOf("."));

            fs.Write("\t.global Pcm_{0}\n", filestr);
            fs.Write("Pcm_{0}:\n", filestr);

            int dp = WAV_HEADER_LENGTH ; // 0x2c値はWAVレイアウト
            int StrWidth = 2; // 2バイト出力アライメント

            string sw = "w";

            int restLen = buflen - WAV_HEADER_LENGTH ;

            // dp advances one byte at a time inside the word loop, and the loop ends once it
            // reaches buflen. A file of exactly 44 bytes gets only its label.
            while (dp != buflen)
            {
                int wordLen;

                // Full lines take 16 bytes. The last, shorter line rounds the remaining byte count
                // up to whole words. Example: 21 data bytes give one line of 16 bytes, then
                // restLen 5 becomes (5+1)/2*2 = 6 bytes, which is three words.
                if (restLen / 16 != 0)
                {
                    wordLen = 16;
                }
                else
                {
                    wordLen = restLen % 16;
                    wordLen += StrWidth - 1;
                    wordLen = StrWidth * (wordLen / StrWidth);
                }

                fs.Write("\tdc.{0}\t", sw);
                for (int i = 0; i<wordLen/StrWidth; i++)
                {
                    if (i!=0)
                    {
                        fs.Write(",");
                    }
                    fs.Write("0x");
                    // Each word is two bytes written in file order. The 68000 is big-endian, so
                    // dc.w 0xAABB stores AA then BB, and memory matches the file. When the data
                    // ends mid-word, 00 fills the second byte, which matches the even padding
                    // counted when packing.
                    for (int j = 0; j < StrWidth; j++)
                    {
                        if (dp != buflen)
                        {
                             fs.Write("{0:x2}", buf[dp++]);
                             restLen--;
                        }
                        else
                        {
                            fs.Write("{0:x2}", 0);
                        }
                    }
                }
                fs.Write("\n");
            }
            fs.Write("\n");
            
        }



        /// <summary>
        /// Adds every line of the list file to mubfiles in file order, blank lines included. That
        /// order fixes the enum IDs, pack membership and table order. A missing list file prints a
        /// message and exits with code 1.
        /// </summary>
        private static void ParseListFile(string[] args)
        {
            string path = args[0];
            if(File.Exists(path))
            {
                var sr = new StreamReader(path, Encoding.GetEncoding("utf-8"));

                while (sr.Peek() != -1)
                {
                    mubfiles.Add(sr.ReadLine());
                }

                sr.Close();

                for (int i = 0; i < mubfiles.Count; i++)
                {
                    Console.WriteLine(mubfiles[i]);
                }

            }
            else
            {
                Console.WriteLine("ファイルが存在しません");
                Environment.Exit(1);
            }
        }

    }
}
