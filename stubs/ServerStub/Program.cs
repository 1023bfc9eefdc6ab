// 管理サーバのスタンドイン（代用品）。
// カメラシステムの管理サーバは入手できないため、ServerInfo が書き読みするのと同じ電文で
// データフォルダのファイルを返すだけの簡易サーバ。実サーバの機能は持たない。
// 起動: dotnet run --project stubs/ServerStub -- <ポート番号> <データフォルダ>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ASM970.control.Lib.ASC970ServerInfo.Stubs
{
    /// <summary>
    /// 管理サーバのスタンドイン
    /// </summary>
    public class ServerStub
    {
        /// <summary>MAP画像のリクエスト種別</summary>
        private const string MAPTYPE = "00004";

        /// <summary>待ち受け</summary>
        private readonly TcpListener _listener;
        /// <summary>データフォルダ</summary>
        private readonly string _dataDir;

        /// <summary>
        /// 127.0.0.1 の指定ポートで待ち受けを開始する（0 なら空きポート）。
        /// </summary>
        /// <param name="port">ポート番号</param>
        /// <param name="dataDir">データフォルダ</param>
        public ServerStub(int port, string dataDir)
        {
            _dataDir = dataDir;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>待ち受けポート番号</summary>
        public int Port
        {
            get
            {
                return ((IPEndPoint)_listener.LocalEndpoint).Port;
            }
        }

        /// <summary>
        /// 待ち受けを終了する。
        /// </summary>
        public void Stop()
        {
            _listener.Stop();
        }

        /// <summary>
        /// 接続を一つずつ処理する。
        /// </summary>
        private void Serve()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    // 待ち受け終了
                    return;
                }
                using (client)
                {
                    try
                    {
                        Answer(client.GetStream());
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine(e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// リクエストを読み、データフォルダのファイルで応答する。
        /// </summary>
        /// <param name="ns">接続のストリーム</param>
        private void Answer(NetworkStream ns)
        {
            // CLnnnnnS + 長さ(16進8桁)
            byte[] head = new byte[16];
            ns.ReadExactly(head);
            string type = Encoding.ASCII.GetString(head, 2, 5);
            byte[] request = new byte[Convert.ToInt32(Encoding.ASCII.GetString(head, 8, 8), 16)];
            ns.ReadExactly(request);
            string body = Encoding.ASCII.GetString(request);
            // P000000i + 長さ(16進8桁) + 値
            List<string> values = new List<string>();
            for (int pos = 0; pos < body.Length;)
            {
                int size = Convert.ToInt32(body.Substring(pos + 8, 8), 16);
                values.Add(body.Substring(pos + 16, size));
                pos += 16 + size;
            }

            string name = type + (values.Count > 2 ? "-" + values[2] : "") + (type == MAPTYPE ? ".bmp" : ".xml");
            string path = Path.Combine(_dataDir, name);
            bool found = File.Exists(path);
            string status = "P0000000" + Tlv(found ? "0" : "1");
            byte[] answer;
            if (type == MAPTYPE)
            {
                byte[] image = found ? File.ReadAllBytes(path) : new byte[0];
                // 画像の長さはバイト数で数える
                string rest = status + "P0000003" + image.Length.ToString("X8");
                answer = Encoding.ASCII.GetBytes("CL" + type + "R" + (rest.Length + image.Length).ToString("X8") + rest).Concat(image).ToArray();
            }
            else
            {
                // XMLの長さは文字数で数える
                string rest = status + "P0000001" + Tlv(found ? File.ReadAllText(path) : "");
                answer = Encoding.UTF8.GetBytes("CL" + type + "R" + Tlv(rest));
            }
            ns.Write(answer, 0, answer.Length);
        }

        /// <summary>
        /// 長さ(16進8桁)と値をつなげる。
        /// </summary>
        /// <param name="value">値</param>
        private static string Tlv(string value)
        {
            return value.Length.ToString("X8") + value;
        }

        /// <summary>
        /// 引数: ポート番号 データフォルダ。終了されるまで応答し続ける。
        /// </summary>
        public static void Main(string[] args)
        {
            ServerStub stub = new ServerStub(int.Parse(args[0]), args[1]);
            Console.WriteLine("listening on 127.0.0.1:" + stub.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
