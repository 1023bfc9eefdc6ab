using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using ASM970.control.Lib.ASC970ServerInfo.Stubs;
using Xunit;

namespace ASM970.control.Lib.ASC970ServerInfo.Tests
{
    /// <summary>
    /// 管理サーバのスタンドインから取得する処理のテスト
    /// </summary>
    public class ServerTests : IDisposable
    {
        private readonly string _dataDir = Directory.CreateTempSubdirectory().FullName;
        private readonly ServerStub _stub;
        private readonly ServerInfo _info = new ServerInfo();

        public ServerTests()
        {
            // Port 0 lets the system pick a free port, which is read back through Port and given
            // to ServerInfo.
            _stub = new ServerStub(0, _dataDir);
            _info.SetIpAddress("127.0.0.1");
            _info.setPortNo((uint)_stub.Port);
        }

        public void Dispose()
        {
            _stub.Stop();
            Directory.Delete(_dataDir, true);
        }

        private string Serve(string name, string text)
        {
            // Returns the written text so that a test can compare the received XmlData with the
            // exact file content.
            File.WriteAllText(Path.Combine(_dataDir, name), text);
            return text;
        }

        [Fact]
        public void ServerInfomationThenStructureLists()
        {
            string server = Serve("00000.xml", "<Server Name=\"管理サーバ\" />");
            // Being served from 00006-1.xml means the request for getStructureList(4, 1) must
            // carry type 00006 and a third value of 1, while the other two calls use files without
            // a suffix.
            string cameras = Serve("00006-1.xml", "<CameraList><Camera ID=\"1\" Name=\"正門\" /></CameraList>");
            string units = Serve("00001.xml", "<UnitList><Unit ID=\"1\" /></UnitList>");

            ResultData res = _info.getServerInfomation(1, 2, 1);
            Assert.Equal(0, res.ErrorCode);
            Assert.Equal(server, res.XmlData);

            res = _info.getStructureList(4, 1);
            Assert.Equal(0, res.ErrorCode);
            Assert.Equal(cameras, res.XmlData);

            res = _info.getStructureList(0, 0);
            Assert.Equal(0, res.ErrorCode);
            Assert.Equal(units, res.XmlData);
        }

        [Fact]
        public void StructureListParameterErrorsNeedNoServer()
        {
            ServerInfo info = new ServerInfo();
            // This instance has no address or port set, so the -2 codes must come from the
            // argument checks alone.
            Assert.Equal(-2, info.getStructureList(4, 65).ErrorCode);
            Assert.Equal(-2, info.getStructureList(4, -1).ErrorCode);
            Assert.Equal(-2, info.getStructureList(6, 3).ErrorCode);
            Assert.Equal(-2, info.getStructureList(9, 0).ErrorCode);
        }

        [Fact]
        public void StatusCallsReturnTheirOwnType()
        {
            // Each file has its own type and a third value of 2, so each call passes only when it
            // sends its own request type.
            string health = Serve("00011-2.xml", "<Health />");
            string latest = Serve("00014-2.xml", "<Latest />");
            string history = Serve("00015-2.xml", "<History />");
            string backup = Serve("00013-2.xml", "<Backup />");
            string cameraId = Serve("00007-2.xml", "<CameraID />");

            Assert.Equal(health, _info.getHealthCheckStatus(1, 2, 2).XmlData);
            Assert.Equal(latest, _info.getLatestRecorderStatus(1, 2, 2).XmlData);
            Assert.Equal(history, _info.getRecorderHistory(1, 2, 2).XmlData);
            Assert.Equal(backup, _info.getBackupRecorder(1, 2, 2).XmlData);
            Assert.Equal(cameraId, _info.getASR500CameraIDStatus(1, 2, 2).XmlData);
        }

        [Fact]
        public void MapImageWritesServedBytes()
        {
            byte[] image = new byte[20000];
            new Random(1).NextBytes(image);
            File.WriteAllBytes(Path.Combine(_dataDir, "00004-1.bmp"), image);
            string file = Path.Combine(_dataDir, "map.bmp");

            Assert.Equal(0, _info.getMapImage(1, file));
            Assert.Equal(image, File.ReadAllBytes(file));

            // No 00004-2.bmp exists, so the stub answers with status 1 and the call gives -12.
            Assert.Equal(-12, _info.getMapImage(2, file));

            // 告知より短い画像のまま切断されたら成功にしない
            string rest = "P0000000000000010P000000300000100";
            Task server = AnswerOnce("CL00004R" + (rest.Length + 5).ToString("X8") + rest + "short");
            Assert.Equal(-11, _info.getMapImage(1, file));
            server.Wait();
        }

        /// <summary>
        /// 一度だけ接続を受け、リクエストを読んで answer を返して切断する。
        /// </summary>
        private Task AnswerOnce(string answer)
        {
            TcpListener once = new TcpListener(IPAddress.Loopback, 0);
            once.Start();
            // Points the shared ServerInfo at this listener, so it has to run before the call it
            // answers.
            _info.setPortNo((uint)((IPEndPoint)once.LocalEndpoint).Port);
            return Task.Run(() =>
            {
                using (once)
                using (TcpClient client = once.AcceptTcpClient())
                {
                    NetworkStream ns = client.GetStream();
                    byte[] head = new byte[16];
                    ns.ReadExactly(head);
                    // Reads the whole request, whose length is the hex field at offset 8 of the
                    // header, before answering and closing.
                    ns.ReadExactly(new byte[Convert.ToInt32(Encoding.ASCII.GetString(head, 8, 8), 16)]);
                    ns.Write(Encoding.ASCII.GetBytes(answer));
                }
            });
        }

        [Fact]
        public void NoServerIsNetworkErrorAndMissingFileIsServerError()
        {
            // The stub is running but 00000.xml was not written, so the missing file gives -12 and
            // a null XmlData.
            ResultData res = _info.getServerInfomation(1, 2, 1);
            Assert.Equal(-12, res.ErrorCode);
            Assert.Null(res.XmlData);

            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int port = ((IPEndPoint)closed.LocalEndpoint).Port;
            // Starting and stopping a listener yields a port with nothing listening, so the
            // connection fails and the call gives -11.
            closed.Stop();
            _info.setPortNo((uint)port);
            Assert.Equal(-11, _info.getServerInfomation(1, 2, 1).ErrorCode);
        }
    }
}
