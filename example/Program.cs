/*
 * Reads a host, port and map file name from the command line and points a ServerInfo at that
 * server. It prints the error code and XML of several queries, then saves the map image to the
 * given file, showing the file's size only when the call returns 0.
 */
using System;
using System.IO;

namespace ASM970.control.Lib.ASC970ServerInfo.Example
{
    /// <summary>
    /// ServerInfo の使用例
    /// </summary>
    public class Program
    {
        /// <summary>
        /// 引数: ホスト ポート番号 MAP画像ファイル名
        /// </summary>
        public static void Main(string[] args)
        {
            ServerInfo info = new ServerInfo();
            info.SetIpAddress(args[0]);
            // The port must parse as an unsigned number, or UInt32.Parse throws before any request
            // is sent.
            info.setPortNo(UInt32.Parse(args[1]));

            Print("getServerInfomation", info.getServerInfomation(1, 1, 1));
            Print("getStructureList(0)", info.getStructureList(0, 0));
            Print("getStructureList(4, 1)", info.getStructureList(4, 1));
            ResultData operators = info.getStructureList(10, 0);
            // The operator list is fetched as a normal result and then decoded in place through
            // the ref argument, so operators holds the decrypted XML when printed.
            info.DecryptOpeInfo(ref operators);
            Print("getStructureList(10) + DecryptOpeInfo", operators);

            int retcode = info.getMapImage(1, args[2]);
            Console.WriteLine("getMapImage: ErrorCode=" + retcode);
            if (retcode == 0)
            {
                Console.WriteLine(args[2] + ": " + new FileInfo(args[2]).Length + " bytes");
            }
        }

        /// <summary>
        /// 取得結果を表示する。
        /// </summary>
        /// <param name="call">呼び出し名</param>
        /// <param name="res">取得結果</param>
        private static void Print(string call, ResultData res)
        {
            Console.WriteLine(call + ": ErrorCode=" + res.ErrorCode);
            Console.WriteLine(res.XmlData);
        }
    }
}
