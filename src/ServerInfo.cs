/*
 * Fetches XML lists and status reports, and a map image, from a server over short-lived TCP
 * connections. Each getter builds a request with composeTLV, sends it through getRemoteFile
 * (getMapImage has its own byte-level loop that writes a file) and maps every outcome to a RETCODE
 * value. A frame is an 8-character type such as CL00011S, an 8-digit hex length and numbered
 * parameters, and the reply must echo the type ending in R. SetIpAddress and setPortNo must come
 * first, and getServerInfomation stores the IDs that getStructureList and getMapImage send later.
 * Other helpers DES-encrypt credential attributes in returned XML and convert strings to and from
 * Base64.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Xml.Linq;
using System.Text;
using System.Xml.XPath;
using System.Linq;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Reflection;

namespace ASM970.control.Lib.ASC970ServerInfo
{
    /// <summary>
    /// ライブラリコアクラス
    /// </summary>
    public class ServerInfo
    {
        /// <summary>
        /// リモートリクエストの種別定義
        /// </summary>
        private enum INFOLIST
        {
            /// <summary>ユニットリスト</summary>
            unit = 0,
            /// <summary>エリアリスト</summary>
            area = 1,
            /// <summary>MAPリスト</summary>
            map = 2,
            /// <summary>モニタリスト</summary>
            monitor = 3,
            /// <summary>カメラリスト</summary>
            camera = 4,
            /// <summary>レコーダリスト</summary>
            recorder = 5,
            /// <summary>順序設定</summary>
            sequence = 6,
            /// <summary>アラーム</summary>
            alarm = 7,
            /// <summary>IPRO系</summary>
            iprosupportfunc = 8,
            /// <summary>デバイスヘルス</summary>
            devicehealth = 9,
            /// <summary>オペレータ情報</summary>
            operatorinfo = 10,
            /// <summary>バックアップレコーダー</summary>
            backuprecorder = 11,
            /// <summary>レコーダステータス</summary>
            latestrecorder = 12,
            /// <summary>レコーダヒストリ</summary>
            recorderhistory = 13,
            /// <summary>火災事故アラーム</summary>
            firealarmunit = 14,
            /// <summary>F.R</summary>
            faceMatchingunit = 15,
            /// <summary>ClientList</summary>
            clientlistinfo = 16
        }

        /// <summary>リモートリクエストの結果</summary>
        private enum RETCODE
        {
            /// <summary>取得成功</summary>
            success = 0,
            /// <summary>取得失敗</summary>
            failure = -1,
            /// <summary>パラメータ異常</summary>
            paramerr = -2,
            /// <summary>I/O異常</summary>
            ioerr = -3,
            /// <summary>ネットワーク異常</summary>
            networkerr = -11,
            /// <summary>サーバエラー</summary>
            servererr = -12,
            /// <summary>返却不一致</summary>
            mismatcherr = -13,
            /// <summary>データフォーマット異常</summary>
            formaterr = -14,
            /// <summary>その他のエラー</summary>
            othererr = 15
        }

        /// <summary>
        /// 順次設定の順序定義
        /// </summary>
        private enum SEQUENCE
        {
            /// <summary>ツアー順</summary>
            tourseq = 0,
            /// <summary>グループ順</summary>
            groupseq = 1,
            /// <summary>グループINの順序</summary>
            grouppreset = 2
        }

        // 定数定義
        /// <summary>ユニットID 最小値</summary>
        private const int UNITID_MIN = 0;
        /// <summary>ユニットID 最大値</summary>
        private const int UNITID_MAX = 64;
        /// <summary>リモートリクエストで送信するメッセージサイズ</summary>
        private const int TYPESIZE = 8;
        /// <summary>取得用バイト配列サイズ</summary>
        private const int RSIZE = 8192;
        /// <summary>通信時間のタイムアウト時間(msec)</summary>
        private const int TIMEOUT = 60000;
        /// <summary>リモートリクエストメッセージ</summary>
        private const string CLMESSAGE = "CL";
        /// <summary>リモートリクエストの終端文字</summary>
        private const string CLTAILMESSAGE = "S";
        /// <summary>レスポンスの終端文字</summary>
        private const string RESTAILMESSAGE = "R";
        /// <summary>リモートリクエストパラメータ1</summary>
        private const string PARAM1 = "P0000000";
        /// <summary>レスポンスパラメータ2</summary>
        private const string PARAM2 = "P0000001";
        /// <summary>レスポンスパラメータ3</summary>
        private const string PARAM3 = "P0000002";
        /// <summary>レスポンスパラメータ4</summary>
        private const string PARAM4 = "P0000003";

        /// <summary>サーバホスト名</summary>
        private string _serverip;
        /// <summary>サーバポート番号</summary>
        private UInt32 _serverport;
        /// <summary>コントローラID</summary>
        private int _controllerid;
        /// <summary>ユーザID</summary>
        private int _userid;

        /// <summary>
        /// デフォルトコンストラクタ
        /// </summary>
        public ServerInfo()
        {
            // Only the IDs are reset here; _serverip stays null and _serverport stays 0 until
            // SetIpAddress and setPortNo run. A request sent before that fails when the TcpClient
            // is built and ends as othererr.
            _controllerid = _userid = 0;
        }

        /// <summary>
        /// サーバ接続ライブラリのIPアドレスを設定する。
        /// </summary>
        /// <param name="ipaddr">IPアドレス：nullの場合はエラー</param>
        public int SetIpAddress(string ipaddr)
        {
            // Only null is rejected, returning -2 (paramerr). Any other string, host name or
            // address, is accepted here and is checked only when a TcpClient tries to connect.
            if (ipaddr == null)
            {
                return (int)RETCODE.paramerr;
            }
            _serverip = ipaddr;
            return 0;
        }

        /// <summary>
        /// サーバ接続ライブラリのポート番号を設定する。
        /// </summary>
        /// <param name="portno">ポート番号：範囲はツール側でチェックしてください</param>
        public int setPortNo(UInt32 portno)
        {
            // There is no range check. The value is later cast to int for TcpClient, so anything
            // above 65535 makes the connection attempt throw, and the request then returns
            // othererr.
            _serverport = portno;
            return 0;
        }

        /// <summary>
        /// サーバインフォメーションを取得する。
        /// </summary>
        /// <param name="controllerid">コントローラID</param>
        /// <param name="userid">ユーザID</param>
        /// <param name="unitid">ユニットID</param>
        public ResultData getServerInfomation(int controllerid, int userid, int unitid)
        {
            // Type code 0 is padded by D5 to five digits, giving the request header CL00000S and
            // the expected reply header CL00000R. composeTLV adds only the controller and user IDs
            // as parameters 0 and 1.
            string typeS = CLMESSAGE + (0).ToString("D5") + CLTAILMESSAGE;
            string typeR = CLMESSAGE + (0).ToString("D5") + RESTAILMESSAGE;
            string sendStr = composeTLV(typeS, controllerid, userid);
            // These IDs are stored before the request is made, so even a failed call updates them.
            // getStructureList and getMapImage send these stored values; until this method runs,
            // both are 0.
            _controllerid = controllerid;
            _userid = userid;
            ResultData res = new ResultData();
            // 取得結果データ用
            string resStr = null;
            // 結果説明文
            RETCODE retCode = getRemoteFile(ref resStr, sendStr, typeS, typeR);
            // XmlData is filled only on success. On any error it stays null, and ErrorCode carries
            // the RETCODE value (negative, except othererr, which is 15).
            if (retCode == RETCODE.success)
            {
                res.XmlData = resStr;
            }
            res.ErrorCode = (int)retCode;
            return res;
        }

        /// <summary>
        /// ヘルスチェックステータスを取得する。
        /// </summary>
        /// <param name="controllerid">コントローラID</param>
        /// <param name="userid">ユーザID</param>
        /// <param name="unitid">ユニットID</param>
        public ResultData getHealthCheckStatus(int controllerid, int userid, int unitid)
        {
            // devicehealth is 9, so the code is 9 + 2 = 11 and the headers are CL00011S and
            // CL00011R. The request carries the controller, user and unit IDs as parameters 0 to
            // 2.
            string typeS = CLMESSAGE + ((int)INFOLIST.devicehealth + 2).ToString("D5") + CLTAILMESSAGE;
            string typeR = CLMESSAGE + ((int)INFOLIST.devicehealth + 2).ToString("D5") + RESTAILMESSAGE;
            string sendStr = composeTLV(typeS, controllerid, userid, unitid);
            ResultData res = new ResultData();
            // 取得結果データ用
            string resStr = null;
            // 結果説明文
            RETCODE retCode = getRemoteFile(ref resStr, sendStr, typeS, typeR);
            if (retCode == RETCODE.success)
            {
                res.XmlData = resStr;
            }
            res.ErrorCode = (int)retCode;
            return res;
        }

        /// <summary>
        /// レコーダステータス（現行レコーダ）を取得する。
        /// </summary>
        /// <param name="controllerid">コントローラID</param>
        /// <param name="userid">ユーザID</param>
        /// <param name="unitid">ユニットID</param>
        public ResultData getLatestRecorderStatus(int controllerid, int userid, int unitid)
        {
            // latestrecorder 12 + 2 gives type code 14 (CL00014S). The IDs come from the
            // arguments, and unitid is sent without the 0 to 64 check that getStructureList
            // applies.
            string typeS = CLMESSAGE + ((int)INFOLIST.latestrecorder + 2).ToString("D5") + CLTAILMESSAGE;
            string typeR = CLMESSAGE + ((int)INFOLIST.latestrecorder + 2).ToString("D5") + RESTAILMESSAGE;
            string sendStr = composeTLV(typeS, controllerid, userid, unitid);
            ResultData res = new ResultData();
            // 取得結果データ用
            string resStr = null;
            // 結果説明文
            RETCODE retCode = getRemoteFile(ref resStr, sendStr, typeS, typeR);
            if (retCode == RETCODE.success)
            {
                res.XmlData = resStr;
            }
            res.ErrorCode = (int)retCode;
            return res;
        }

        /// <summary>
        /// レコーダステータス（予備機）を取得する。
        /// </summary>
        /// <param name="controllerid">コントローラID</param>
        /// <param name="userid">ユーザID</param>
        /// <param name="unitid">ユニットID</param>
        public ResultData getRecorderHistory(int controllerid, int userid, int unitid)
        {
            // recorderhistory 13 + 2 gives type code 15, so the request header is CL00015S and the
            // reply must start with CL00015R.
            string typeS = CLMESSAGE + ((int)INFOLIST.recorderhistory + 2).ToString("D5") + CLTAILMESSAGE;
            string typeR = CLMESSAGE + ((int)INFOLIST.recorderhistory + 2).ToString("D5") + RESTAILMESSAGE;
            string sendStr = composeTLV(typeS, controllerid, userid, unitid);
            ResultData res = new ResultData();
            // 取得結果データ用
            string resStr = null;
            // 結果説明文
            RETCODE retCode = getRemoteFile(ref resStr, sendStr, typeS, typeR);
            if (retCode == RETCODE.success)
            {
                res.XmlData = resStr;
            }
            res.ErrorCode = (int)retCode;
            return res;
        }

        /// <summary>
        /// バックアップレコーダ情報を取得する。
        /// </summary>
        /// <param name="controllerid">コントローラID</param>
        /// <param name="userid">ユーザID</param>
        /// <param name="unitid">ユニットID</param>
        public ResultData getBackupRecorder(int controllerid, int userid, int unitid)
        {
            // backuprecorder 11 + 2 gives type code 13, the same header getStructureList builds
            // for listname 11. Here, though, the IDs come from the arguments rather than from the
            // stored fields.
            string typeS = CLMESSAGE + ((int)INFOLIST.backuprecorder + 2).ToString("D5") + CLTAILMESSAGE;
            string typeR = CLMESSAGE + ((int)INFOLIST.backuprecorder + 2).ToString("D5") + RESTAILMESSAGE;
            string sendStr = composeTLV(typeS, controllerid, userid, unitid);
            ResultData res = new ResultData();
            // 取得結果データ用
            string resStr = null;
            // 結果説明文
            RETCODE retCode = getRemoteFile(ref resStr, sendStr, typeS, typeR);
            if (retCode == RETCODE.success)
            {
                res.XmlData = resStr;
            }
            res.ErrorCode = (int)retCode;
            return res;
        }

        /// <summary>
        /// ASR-500カメラID状態を取得する。
        /// </summary>
        /// <param name="controllerid">コントローラID</param>
        /// <param name="userid">ユーザID</param>
        /// <param name="unitid">ユニットID</param>
        public ResultData getASR500CameraIDStatus(int controllerid, int userid, int unitid)
        {
            // Unlike the other getters, no offset is added: alarm is 7, so the header is CL00007S.
            // This is also the code getStructureList produces for listname 5.
            string typeS = CLMESSAGE + ((int)INFOLIST.alarm).ToString("D5") + CLTAILMESSAGE;
            string typeR = CLMESSAGE + ((int)INFOLIST.alarm).ToString("D5") + RESTAILMESSAGE;
            string sendStr = composeTLV(typeS, controllerid, userid, unitid);
            ResultData res = new ResultData();
            // 取得結果データ用
            string resStr = null;
            // 結果説明文
            RETCODE retCode = getRemoteFile(ref resStr, sendStr, typeS, typeR);
            if (retCode == RETCODE.success)
            {
                res.XmlData = resStr;
            }
            res.ErrorCode = (int)retCode;
            return res;
        }

        /// <summary>
        /// 指定リストを取得して返す
        /// </summary>
        /// <param name="listname">リスト名</param>
        /// <param name="sateliteid">ユニットID</param>
        public ResultData getStructureList(int listname, int sateliteid)
        {
            // ErrorCode starts at -1 and becomes paramerr only when an argument is refused before
            // any connection is opened.
            ResultData res = new ResultData();
            string typeS = null;
            int id;
            // Maps a list kind to a wire type code and skips 4. Kinds 0 to 2 become 1 to 3, and
            // kinds from 3 upward are shifted by 2: monitor (3) becomes 5 and camera (4) becomes
            // 6, giving CL00006S. Code 4 is the one getMapImage sends.
            if (listname < 3)
            {
                id = listname + 1;
            }
            else
            {
                id = listname + 2;
            }
            typeS = CLMESSAGE + id.ToString("D5") + CLTAILMESSAGE;
            string typeR = CLMESSAGE + id.ToString("D5") + RESTAILMESSAGE;
            string sendStr = null;
            // There are three argument rules. Lists without a sub-ID send only the stored
            // controller and user IDs. Unit-scoped lists need sateliteid from 0 to 64 inclusive.
            // The sequence list needs one of the three SEQUENCE values. Any other listname,
            // including devicehealth, latestrecorder, recorderhistory or a negative number, is
            // refused.
            switch (listname)
            {
                // ユニットリスト
                case (int)INFOLIST.unit:
                // エリアリスト
                case (int)INFOLIST.area:
                // モニタリスト
                case (int)INFOLIST.monitor:
                // IPRO系機能リスト
                case (int)INFOLIST.iprosupportfunc:
                // オペレータ情報
                case (int)INFOLIST.operatorinfo:
                // 火災探知器
                case (int)INFOLIST.firealarmunit:
                // F.R
                case (int)INFOLIST.faceMatchingunit:
                case (int)INFOLIST.clientlistinfo:
                    // Uses the IDs stored by getServerInfomation, not arguments of this method, so
                    // the order of calls decides what is sent.
                    sendStr = composeTLV(typeS, _controllerid, _userid);
                    break;
                // マップリスト
                case (int)INFOLIST.map:
                // カメラリスト
                case (int)INFOLIST.camera:
                // レコーダリスト
                case (int)INFOLIST.recorder:
                // アラームリスト
                case (int)INFOLIST.alarm:
                // バックアップレコーダ
                case (int)INFOLIST.backuprecorder:
                    // Bounds are inclusive: 0 and 64 pass, while -1 or 65 leaves sendStr null and
                    // ErrorCode at paramerr.
                    if ((sateliteid < UNITID_MIN)
                        || (UNITID_MAX < sateliteid))
                    {
                        res.ErrorCode = (int)RETCODE.paramerr;
                    }
                    else
                    {
                        sendStr = composeTLV(typeS,
                                                _controllerid, _userid, sateliteid);
                    }
                    break;
                // 順序設定
                case (int)INFOLIST.sequence:
                    // For this list, sateliteid selects the order kind rather than a unit: 0 tour,
                    // 1 group, 2 group preset. Any other value is refused.
                    if ((sateliteid < (int)SEQUENCE.tourseq)
                        || ((int)SEQUENCE.grouppreset < sateliteid))
                    {
                        res.ErrorCode = (int)RETCODE.paramerr;
                    }
                    else
                    {
                        sendStr = composeTLV(typeS,
                                                _controllerid, _userid, sateliteid);
                    }
                    break;
                default:
                    res.ErrorCode = (int)RETCODE.paramerr;
                    break;
            }

            // A null sendStr marks a refused argument. Returning here keeps the paramerr code and
            // opens no connection.
            if (sendStr == null)
            {
                return res;
            }

            // 取得結果データ用
            string resStr = null;
            // 結果説明文
            RETCODE retCode = getRemoteFile(ref resStr, sendStr, typeS, typeR);
            if (retCode == RETCODE.success)
            {
                res.XmlData = resStr;
            }
            res.ErrorCode = (int)retCode;
            return res;
        }

        /// <summary>
        /// 画像データを取得してファイル保存する。
        /// </summary>
        /// <param name="unitid">ユニットID</param>
        /// <param name="filename">ビットマップファイル名</param>
        public int getMapImage(int unitid, string filename)
        {
            // map is 2, so the type code is 4 (CL00004S), the code getStructureList never
            // produces. The stored controller and user IDs and the given unit ID are sent.
            string typeS = CLMESSAGE + ((int)INFOLIST.map + 2).ToString("D5") + CLTAILMESSAGE;
            string sendStr = composeTLV(typeS, _controllerid, _userid, unitid);
            TcpClient tcp = null;
            StreamWriter sw = null;
            int retcode = 0;
            // The reply header is the first 7 characters of the request header plus R, so CL00004S
            // becomes CL00004R.
            string typeR = typeS.Substring(0, 7) + RESTAILMESSAGE;
            try
            {
                // Errors thrown while connecting, before the inner try, reach the outer catches: a
                // SocketException gives networkerr, and anything else, such as a null host or a
                // port out of range, gives othererr.
                tcp = new TcpClient(_serverip, (int)_serverport);
                NetworkStream ns = tcp.GetStream();
                // UTF-8 without a byte order mark, so the first bytes on the wire are the request
                // type itself.
                UTF8Encoding enc =
                    new UTF8Encoding(false);
                sw = new StreamWriter(ns, enc);
                // レスポンスのタイムアウトを60秒に設定
                tcp.ReceiveTimeout = TIMEOUT;
                // 送信のタイムアウトも60秒に設定
                tcp.SendTimeout = TIMEOUT;
                // StreamWriter buffers, so the Flush is needed; without it the request would stay
                // in the buffer while the reads below block waiting for a reply.
                sw.Write(sendStr);
                sw.Flush();

                // リクエストメッセージ
                byte[] b = new byte[TYPESIZE];
                // Server status from the P0000000 parameter. Only 1 is treated as an error.
                int status = 0;
                try
                {
                    // This path reads raw bytes instead of decoded characters because the image
                    // payload is binary. ReadExactly blocks until all 8 bytes arrive. If the
                    // stream ends first it throws EndOfStreamException, an IOException with no
                    // inner exception, which is mapped to ioerr below.
                    ns.ReadExactly(b, 0, TYPESIZE);
                    // If this header differs from CL00004R, for example an echo of another type,
                    // the result is mismatcherr and nothing is written to disk.
                    string typeCheck = System.Text.Encoding.UTF8.GetString(b);
                    // リクエストメッセージが正常かチェック
                    if (typeCheck.Equals(typeR))
                    {
                        // 長さ取得
                        ns.ReadExactly(b, 0, TYPESIZE);
                        string s = System.Text.Encoding.UTF8.GetString(b);
                        // Parsed as base 16, so 00000025 is 37. Malformed digits throw
                        // FormatException, which the outer catch turns into othererr.
                        int len = Convert.ToInt32(s, 16);
                        int readcount;
                        int size;
                        // P0000000
                        ns.ReadExactly(b, 0, TYPESIZE);
                        string paramname = System.Text.Encoding.UTF8.GetString(b);
                        string tempstr = null;
                        // The reply body must begin with P0000000, then an 8-digit hex length,
                        // then that many bytes holding the status in hex. Status 1 closes the
                        // connection and returns servererr; any other value continues.
                        if (paramname.Equals(PARAM1))
                        {
                            ns.ReadExactly(b, 0, TYPESIZE);
                            tempstr = System.Text.Encoding.UTF8.GetString(b);
                            size = Convert.ToInt32(tempstr, 16);
                            byte[] retcodebyte = new byte[size];
                            ns.ReadExactly(retcodebyte, 0, size);
                            tempstr = System.Text.Encoding.UTF8.GetString(retcodebyte);
                            // サーバサイドエラーチェック
                            status = Convert.ToInt32(tempstr, 16);
                            if (status == 1)
                            {
                                // サーバサイドエラーの場合
                                sw.Close();
                                ns.Close();
                                tcp.Close();
                                tcp = null;
                                retcode = (int)RETCODE.servererr;
                                return retcode;
                            }
                        }
                        else
                        {
                            // リクエストメッセージ異常の場合
                            sw.Close();
                            ns.Close();
                            tcp.Close();
                            tcp = null;
                            retcode = (int)RETCODE.formaterr;
                            return retcode;
                        }
                        // P0000003
                        ns.ReadExactly(b, 0, TYPESIZE);
                        paramname = System.Text.Encoding.UTF8.GetString(b);
                        // The next parameter must be P0000003 carrying the image. P0000001 or any
                        // other name closes the connection and returns formaterr.
                        if (paramname.Equals(PARAM4))
                        {
                            ns.ReadExactly(b, 0, TYPESIZE);
                            tempstr = System.Text.Encoding.UTF8.GetString(b);
                            // Image length in bytes, in hex; the loop below stops after this many
                            // bytes have been counted.
                            size = Convert.ToInt32(tempstr, 16);
                            // ファイル書き込み用処理
                            readcount = 0;
                            byte[] retdata = new byte[RSIZE];
                            // The file is created only after every header check has passed.
                            // FileMode.Create truncates an existing file. A path that cannot be
                            // opened throws an IOException (ioerr), and a null name throws an
                            // exception that ends as othererr.
                            using (FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.Write))
                            {
                                // Copies the payload in chunks of up to RSIZE (8192) bytes until
                                // size bytes have been counted. For example, size 20000 takes at
                                // least three reads: 8192, 8192 and 3616 bytes. A read returning 0
                                // means the peer closed early: the loop stops with networkerr, and
                                // the partial file stays on disk.
                                while (readcount < size)
                                {
                                    int readlength = ns.Read(retdata, 0, RSIZE);
                                    if (readlength == 0)
                                    {
                                        // 画像の途中で切断された場合
                                        retcode = (int)RETCODE.networkerr;
                                        break;
                                    }
                                    try
                                    {
                                        // A write failure closes the file, writer, stream and
                                        // socket and returns ioerr at once. The using block still
                                        // disposes fs on the way out.
                                        fs.Write(retdata, 0, readlength);
                                    }
                                    catch (Exception)
                                    {
                                        fs.Close();
                                        sw.Close();
                                        ns.Close();
                                        tcp.Close();
                                        tcp = null;
                                        retcode = (int)RETCODE.ioerr;
                                        return retcode;
                                    }
                                    // Counts what was actually read, since Read may return fewer
                                    // bytes than requested.
                                    readcount += readlength;
                                }
                            }
                        }
                        else
                        {
                            // リクエストメッセージ異常の場合
                            sw.Close();
                            ns.Close();
                            tcp.Close();
                            tcp = null;
                            retcode = (int)RETCODE.formaterr;
                            return retcode;
                        }
                    }
                    else
                    {
                        // リクエストメッセージ異常の場合
                        retcode = (int)RETCODE.mismatcherr;
                    }
                }
                catch (SocketException)
                {
                    // ネットワークの切断
                    retcode = (int)RETCODE.networkerr;
                }
                catch (IOException e)
                {
                    // An IOException wrapping a SocketException, such as a receive timeout after
                    // TIMEOUT (60 s) or a reset connection, counts as networkerr. Other IO
                    // failures, including the stream ending inside ReadExactly, count as ioerr.
                    if(e.InnerException == null)
                    {
                        // その他IOエラー
                        retcode = (int)RETCODE.ioerr;
                    }
                    else if (e.InnerException.GetType() == typeof(SocketException))
                    {
                        // ネットワークの切断
                        retcode = (int)RETCODE.networkerr;
                    }
                    else
                    {
                        // その他IOエラー
                        retcode = (int)RETCODE.ioerr;
                    }
                }
            }
            catch (SocketException)
            {
                // ネットワークエラー発生時
                retcode = (int)RETCODE.networkerr;
            }
            catch (Exception)
            {
                // その他のエラー
                retcode = (int)RETCODE.othererr;
            }
            // エラー発生時の後処理
            if (sw != null)
            {
                // Shared cleanup for every path that did not return early. Closing the writer also
                // closes the network stream it wraps, and closing tcp releases the socket. retcode
                // is still 0 here after a full image download.
                sw.Close();
            }
            if (tcp != null)
            {
                tcp.Close();
                tcp = null;
            }
            return retcode;
        }

        /// <summary>
        /// ライブラリバージョン情報を取得する。
        /// </summary>
        public string getInfo
        {
            // Builds one key=value pair per line, each ending with CRLF. Version comes from the
            // product version of this library's file, followed by the year, month, day, hour,
            // minute and second of that file's last write time, zero-padded to 4 and 2 digits.
            get
            {
                string retstr = null;
                try
                {
                    // バージョン情報取得処理
                    FileVersionInfo ver
                        = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                    // ビルド情報取得処理
                    DateTime builddate
                        = File.GetLastWriteTime(Assembly.GetExecutingAssembly().Location);
                    // フォーマットを作成
                    retstr = "Version=" + ver.ProductVersion
                        + "\r\nYYYY=" + string.Format("{0,0:D4}", builddate.Year)
                        + "\r\nMM=" + string.Format("{0,0:D2}", builddate.Month)
                        + "\r\nDD=" + string.Format("{0,0:D2}", builddate.Day)
                        + "\r\nhh=" + string.Format("{0,0:D2}", builddate.Hour)
                        + "\r\nmm=" + string.Format("{0,0:D2}", builddate.Minute)
                        + "\r\nss=" + string.Format("{0,0:D2}", builddate.Second)
                        + "\r\n";
                }
                catch (Exception)
                {
                    // Any failure while reading the file information yields null instead of an
                    // exception, so callers must check for null.
                    retstr = null;
                }
                return retstr;
            }
        }

        /// <summary>
        /// オペレータ情報を暗号化する
        /// </summary>
        /// <param name="pResultData">オペレータ情報</param>
        public void EncryptOpeInfo(ref ResultData pResultData)
        {
            // A null argument, or a result whose XmlData is null, is left untouched without an
            // error.
            if (pResultData == null)
            {
                return;
            }

            if (pResultData.XmlData != null)
            {
                // Parse runs outside the per-element try, so malformed XML throws to the caller
                // and XmlData keeps its original text.
                XElement root = XElement.Parse(pResultData.XmlData);
                // Descendants finds Operator elements at any depth below the root, but not the
                // root element itself.
                var vOpeInfo = from OperatorInfo in root.Descendants("Operator") select OperatorInfo;

                foreach (var ope in vOpeInfo)
                {
                    try
                    {
                        // Casting a missing attribute gives null. toDESStr leaves null unchanged,
                        // and SetAttributeValue with null removes the attribute, so an absent
                        // attribute stays absent.
                        string OperatorID = (string)ope.Attribute("OperatorID");
                        string OperatorPswd = (string)ope.Attribute("OperatorPswd");
                        string ASMUser = (string)ope.Attribute("ASMUser");
                        string ASMPswd = (string)ope.Attribute("ASMPswd");

                        // The same key bytes serve as the DES key and as the IV, and
                        // DecryptOpeInfo builds them from the identical string; both sides must
                        // match for values to round-trip.
                        string Key = "CHANGEME";
                        byte[] byKey = System.Text.Encoding.UTF8.GetBytes(Key);

                        toDESStr(ref OperatorID, byKey);
                        toDESStr(ref OperatorPswd, byKey);
                        toDESStr(ref ASMUser, byKey);
                        toDESStr(ref ASMPswd, byKey);

                        // Values are written back only after all four conversions. toDESStr
                        // handles its own errors, so the empty catch here covers failures in the
                        // attribute calls.
                        ope.SetAttributeValue("OperatorID", OperatorID);
                        ope.SetAttributeValue("OperatorPswd", OperatorPswd);
                        ope.SetAttributeValue("ASMUser", ASMUser);
                        ope.SetAttributeValue("ASMPswd", ASMPswd);
                    }
                    catch
                    {
                    }
                }

                // The tree is serialized without indentation, so the returned XML loses its
                // original whitespace layout even when no Operator element matched.
                pResultData.XmlData = root.ToString(SaveOptions.DisableFormatting);

                vOpeInfo = null;
                root = null;
            }
        }

        /// <summary>
        /// オペレータ情報を復号化する
        /// </summary>
        /// <param name="pResultData">オペレータ情報</param>
        public void DecryptOpeInfo(ref ResultData pResultData)
        {
            if (pResultData == null)
            {
                return;
            }

            if (pResultData.XmlData != null)
            {
                // As in EncryptOpeInfo, malformed XML throws here to the caller before any element
                // is touched.
                XElement root = XElement.Parse(pResultData.XmlData);
                var vOpeInfo = from OperatorInfo in root.Descendants("Operator") select OperatorInfo;

                foreach (var ope in vOpeInfo)
                {
                    try
                    {
                        string OperatorID = (string)ope.Attribute("OperatorID");
                        string OperatorPswd = (string)ope.Attribute("OperatorPswd");
                        string ASMUser = (string)ope.Attribute("ASMUser");
                        string ASMPswd = (string)ope.Attribute("ASMPswd");

                        string Key = "CHANGEME";
                        byte[] byKey = System.Text.Encoding.UTF8.GetBytes(Key);

                        // fromDESStr turns any value that is not valid Base64 DES output for this
                        // key into an empty string. Decrypting plain or already-decrypted values
                        // therefore erases them, while null and empty values are left as they are.
                        fromDESStr(ref OperatorID, byKey);
                        fromDESStr(ref OperatorPswd, byKey);
                        fromDESStr(ref ASMUser, byKey);
                        fromDESStr(ref ASMPswd, byKey);

                        ope.SetAttributeValue("OperatorID", OperatorID);
                        ope.SetAttributeValue("OperatorPswd", OperatorPswd);
                        ope.SetAttributeValue("ASMUser", ASMUser);
                        ope.SetAttributeValue("ASMPswd", ASMPswd);
                    }
                    catch
                    {
                    }
                }

                // Written back without indentation, as in the encrypt methods.
                pResultData.XmlData = root.ToString(SaveOptions.DisableFormatting);

                vOpeInfo = null;
                root = null;
            }
        }

        /// <summary>
        /// ユーザ名とパスワードを暗号化する
        /// </summary>
        /// <param name="pResultData">ユーザ情報</param>
        public void EncryptUserAndPasswd(ref ResultData pResultData, string targetColumn)
        {
            if (pResultData == null)
            {
                return;
            }

            if (pResultData.XmlData != null)
            {
                XElement root = XElement.Parse(pResultData.XmlData);
                // targetColumn names the element to match at any depth below the root, so one
                // method serves several lists. Every matching element gets its Username and
                // Password attributes replaced.
                var vOpeInfo = from OperatorInfo in root.Descendants(targetColumn) select OperatorInfo;

                foreach (var ope in vOpeInfo)
                {
                    try
                    {
                        // Only these two attributes are touched. XML names are case-sensitive, so
                        // an attribute named username would not match.
                        string UserName = (string)ope.Attribute("Username");
                        string Password = (string)ope.Attribute("Password");

                        string Key = "CHANGEME";
                        byte[] byKey = System.Text.Encoding.UTF8.GetBytes(Key);
                        // An empty value is still encrypted, into one padded 8-byte block (12
                        // Base64 characters). DecryptUserAndPasswd turns that block back into an
                        // empty string.
                        toDESStr(ref UserName, byKey);
                        toDESStr(ref Password, byKey);

                        ope.SetAttributeValue("Username", UserName);
                        ope.SetAttributeValue("Password", Password);
                    }
                    catch
                    {
                    }
                }

                // Serialized without indentation, as in EncryptOpeInfo.
                pResultData.XmlData = root.ToString(SaveOptions.DisableFormatting);

                vOpeInfo = null;
                root = null;
            }
        }

        /// <summary>
        /// ユーザ名とパスワードを復号化する
        /// </summary>
        /// <param name="pResultData">ユーザ情報</param>
        public void DecryptUserAndPasswd(ref ResultData pResultData, string targetColumn)
        {
            if (pResultData == null)
            {
                return;
            }

            if (pResultData.XmlData != null)
            {
                XElement root = XElement.Parse(pResultData.XmlData);
                // Same lookup as EncryptUserAndPasswd; pass the same targetColumn to reverse it.
                var vOpeInfo = from OperatorInfo in root.Descendants(targetColumn) select OperatorInfo;

                foreach (var ope in vOpeInfo)
                {
                    try
                    {
                        string UserName = (string)ope.Attribute("Username");
                        string Password = (string)ope.Attribute("Password");

                        string Key = "CHANGEME";
                        byte[] byKey = System.Text.Encoding.UTF8.GetBytes(Key);

                        // Values that fail to decrypt become empty strings rather than keeping
                        // their input.
                        fromDESStr(ref UserName, byKey);
                        fromDESStr(ref Password, byKey);

                        ope.SetAttributeValue("Username", UserName);
                        ope.SetAttributeValue("Password", Password);
                    }
                    catch
                    {
                    }
                }

                pResultData.XmlData = root.ToString(SaveOptions.DisableFormatting);

                vOpeInfo = null;
                root = null;
            }
        }

        /// <summary>
        /// Base64にデコードする
        /// </summary>
        /// <param name="strOrigin">文字列</param>
        public void fromBase64Str(ref string strOrigin)
        {
            // Null or empty input is left as it is. Invalid Base64 also leaves the string
            // unchanged, because the exception is swallowed.
            if (!string.IsNullOrEmpty(strOrigin))
            {
                // Base64の文字列をbyte配列に変換
                try
                {
                    byte[] vBytesOrigin = System.Convert.FromBase64String(strOrigin);
                    // ASCII decoding turns every byte above 127 into a question mark, so only
                    // ASCII text round-trips. For example, YWJj becomes abc.
                    strOrigin = System.Text.Encoding.ASCII.GetString(vBytesOrigin);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Base64に変換する
        /// </summary>
        /// <param name="strOrigin">文字列</param>
        public void toBase64Str(ref string strOrigin)
        {
            // Null or empty input is returned unchanged.
            if (!string.IsNullOrEmpty(strOrigin))
            {
                try
                {
                    // 文字列をBase64に変換
                    byte[] vBytesOrigin = System.Text.Encoding.ASCII.GetBytes(strOrigin);
                    // For example, abc gives YWJj. Characters outside ASCII were already turned
                    // into ? by the ASCII encoder, so fromBase64Str cannot restore them.
                    strOrigin = System.Convert.ToBase64String(vBytesOrigin);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// DESで復号化する
        /// </summary>
        /// <param name="strOrigin">文字列</param>
        public void fromDESStr(ref string strOrigin, byte[] Key)
        {
            // Null and empty strings are skipped, unlike toDESStr, which encrypts an empty string.
            if (!string.IsNullOrEmpty(strOrigin))
            {
                try
                {
                    // Base64の文字列をbyte配列に変換
                    byte[] vBytesOrigin = System.Convert.FromBase64String(strOrigin);

                    //暗号化アルゴリズムを作成する
                    DESCryptoServiceProvider vDES = new DESCryptoServiceProvider();
                    // The default mode is CBC with PKCS7 padding. Key and IV are the same bytes,
                    // as in toDESStr, which is what lets a value round-trip.
                    vDES.Key = Key;
                    vDES.IV = Key;

                    //復号化オブジェクト
                    ICryptoTransform vtransform = vDES.CreateDecryptor();

                    //一気に復号化
                    byte[] vBytesDecrypt = vtransform.TransformFinalBlock(vBytesOrigin, 0, vBytesOrigin.Length);
                    vtransform.Dispose();

                    // 文字列に変換
                    strOrigin = System.Text.Encoding.UTF8.GetString(vBytesDecrypt);
                }
                catch
                {
                    // Any failure, such as bad Base64, wrong padding after decryption or a key of
                    // the wrong size, replaces the value with an empty string instead of keeping
                    // the ciphertext.
                    strOrigin = string.Empty;
                }
            }
        }

        /// <summary>
        /// DESで暗号化する
        /// </summary>
        /// <param name="strOrigin">文字列</param>
        public void toDESStr(ref string strOrigin, byte[] Key)
        {
            // Only null is skipped; an empty string is still encrypted.
            if (strOrigin != null)
            {
                try
                {
                    // 暗号化アルゴリズムを作成する
                    DESCryptoServiceProvider vDES = new DESCryptoServiceProvider();
                    // DES takes an 8-byte key. A key of another length throws when assigned, and
                    // the catch below then empties the value.
                    vDES.Key = Key;
                    vDES.IV = Key;

                    // 文字列をbyte配列に変換
                    byte[] vBytesOrigin = System.Text.Encoding.UTF8.GetBytes(strOrigin);

                    //暗号化オブジェクト
                    ICryptoTransform vtransform = vDES.CreateEncryptor();

                    //一気に暗号化
                    byte[] vBytesEncrypt = vtransform.TransformFinalBlock(vBytesOrigin, 0, vBytesOrigin.Length);
                    // PKCS7 padding always adds 1 to 8 bytes, so n input bytes give ((n / 8) + 1)
                    // * 8 bytes of ciphertext. For example, abc (3 bytes) gives 8 bytes, or 12
                    // Base64 characters, and 8 input bytes give 16, or 24 Base64 characters.
                    vtransform.Dispose();

                    // Base64エンコード
                    strOrigin = System.Convert.ToBase64String(vBytesEncrypt);
                }
                catch
                {
                    // On failure, the value becomes an empty string rather than staying as
                    // plaintext.
                    strOrigin = string.Empty;
                }
            }
        }

        // レスポンスの取得を促すリクエストメッセージ作成
        private string composeTLV(string type, params int[] data)
        {
            // Builds the frame as the type, then an 8-digit uppercase hex length, then the
            // parameters. Each parameter is P000000 plus its index, an 8-digit hex length of the
            // decimal text, and the text. For example, composeTLV(CL00000S, 3, 12) gives
            // CL00000S00000023P0000000000000013P00000010000000212, where 17 + 18 = 35 = 0x23.
            string retStr = type;
            string tempStr = null;
            for (int i = 0; i < data.Length; i++)
            {
                // Value
                tempStr += "P000000";
                // The index is appended in decimal, so the parameter name stays 8 characters only
                // for up to ten values; the callers here pass two or three.
                tempStr += i.ToString();
                string datastr = data[i].ToString();
                // An int always formats to at least one character, so the length field is always
                // written. A minus sign counts toward the length, so -1 is written with length
                // 00000002.
                if (!string.IsNullOrEmpty(datastr))
                {
                    // Length
                    tempStr += string.Format("{0, 0:X8}", datastr.Length);
                }
                tempStr += datastr;
            }
            // Length
            if (!string.IsNullOrEmpty(tempStr))
            {
                // Lengths count characters. Every field here is ASCII, so this equals the byte
                // count that the UTF-8 writer sends.
                retStr += string.Format("{0, 0:X8}", tempStr.Length);
                // Value
                retStr += tempStr;
            }
            // With no data, tempStr stays null and the frame is just the 8-character type, with no
            // length field.
            return retStr;
        }

        /// <summary>
        /// 指定メッセージを取得
        /// </summary>
        /// <param name="resStr">結果保持用メッセージ</param>
        /// <param name="message">送信メッセージ</param>
        /// <param name="clmessage">送信リクエストメッセージ</param>
        /// <param name="resmessage">受信リクエストメッセージ</param>
        /// <returns>取得結果文</returns>
        private RETCODE getRemoteFile(ref string resStr, string message, string clmessage, string resmessage)
        {
            // Every path sets retCode and falls through to the cleanup at the end, so the
            // connection is closed after both success and failure. Callers read resStr only when
            // success is returned.
            TcpClient tcp = null;
            StreamReader sr = null;
            StreamWriter sw = null;
            // リクエストメッセージ作成
            string typeR = clmessage.Substring(0, 7);
            typeR += RESTAILMESSAGE;
            RETCODE retCode = RETCODE.success;
            try
            {
                tcp = new TcpClient(_serverip, (int)_serverport);                
                NetworkStream ns = tcp.GetStream();
                // Reading goes through a UTF-8 StreamReader, so every length in the reply is
                // counted in decoded characters, not bytes.
                sr = new StreamReader(ns, System.Text.Encoding.UTF8);
                UTF8Encoding enc =
                    new UTF8Encoding(false);
                sw = new StreamWriter(ns, enc);
                // レスポンスのタイムアウトを60秒に設定
                tcp.ReceiveTimeout = TIMEOUT;
                // 送信のタイムアウトも60秒に設定
                tcp.SendTimeout = TIMEOUT;
                sw.Write(message);
                sw.Flush();

                // リクエストメッセージ
                char[] b = new char[TYPESIZE];
                try
                {
                    // ReadBlock waits until 8 characters arrive or the stream ends. On an early
                    // end, the unfilled slots keep their zero characters, so the header comparison
                    // fails with mismatcherr.
                    sr.ReadBlock(b, 0, TYPESIZE);
                    string typeCheck = new string(b);
                    // リクエストメッセージが正常かチェック
                    if (typeCheck.Equals(typeR))
                    {
                        // 長さ取得
                        sr.ReadBlock(b, 0, TYPESIZE);
                        string s = new string(b);
                        // Hex body length, so 00000025 is 37. A malformed value throws
                        // FormatException, which the outer catch reports as othererr.
                        int len = Convert.ToInt32(s, 16);


                        // The buffer starts as len NUL characters. If the peer closes early, the
                        // loop below stops with the unread tail still NUL.
                        char[] pData = Enumerable.Repeat((char)0, len).ToArray();
                        int ReadLength = 0;
                        int CurLen = 0;
                        // Read can return fewer characters than asked for, so this loops until len
                        // characters are in. A return of 0 means the stream ended, and the loop
                        // breaks.
                        while (CurLen < len)
                        {
                            ReadLength = sr.Read(pData, CurLen, len - CurLen);
                            CurLen += ReadLength;

                            if (ReadLength == 0)
                            {
                                break;
                            }
                        }

                        // Example body of 37 characters: P0000000000000010P000000100000004<a/>.
                        // The status field of size 1 at offset 16 is 0, P0000001 starts at 17, its
                        // length 4 is at 25, and the XML <a/> starts at 33.
                        string tempStr = new string(pData);
                        int size = 0;
                        int statusRes = 0;
                        // P0000000
                        if (tempStr.Substring(0, 8).Equals(PARAM1))
                        {
                            size = Convert.ToInt32(tempStr.Substring(8, 8), 16);
                            // The status is parsed as hex. Only 1 counts as a server error; any
                            // other value lets parsing continue as success.
                            statusRes = Convert.ToInt32(tempStr.Substring(16, size), 16);
                            // サーバサイドエラーチェック
                            if (statusRes == 1)
                            {
                                // サーバサイドエラーの場合
                                resStr = null;
                                // resStr is still filled from P0000001 below, but retCode stays
                                // servererr, so the getters discard it.
                                retCode = RETCODE.servererr;
                            }
                        }
                        else
                        {
                            // リクエストメッセージ異常の場合
                            resStr = null;
                            // size stays 0 in this case, so the P0000001 check below looks at
                            // offset 16.
                            retCode = RETCODE.formaterr;
                        }
                        // P0000001
                        if (tempStr.Substring(16 + size, 8).Equals(PARAM2))
                        {
                            // Offsets follow the status field: 16 + size for the name, 24 + size
                            // for the length and 32 + size for the text. An offset past the end of
                            // the body throws ArgumentOutOfRangeException, which is caught as
                            // othererr.
                            int resSize = Convert.ToInt32(tempStr.Substring(24 + size, 8), 16);
                            resStr = tempStr.Substring(32 + size, resSize);
                            // Strips trailing NUL characters, such as the unfilled tail of pData
                            // after an early close.
                            resStr = resStr.TrimEnd('\0');
                        }
                        else
                        {
                            // リクエストメッセージ異常の場合
                            resStr = null;
                            retCode = RETCODE.formaterr;
                        }

                        //MemoryLeakFix
                        pData = null;
                    }
                    else
                    {
                        // リクエストメッセージ異常の場合
                        resStr = null;
                        retCode = RETCODE.mismatcherr;
                    }

                    //MemoryLeakFix
                    b = null;
                }
                catch (SocketException)
                {
                    // Failures while reading the reply. Both catches report networkerr, including
                    // an IOException raised by a receive timeout after TIMEOUT (60 s).
                    resStr = null;
                    retCode = RETCODE.networkerr;
                }
                catch (IOException)
                {
                    // ネットワークの切断
                    // その他IOエラー
                    resStr = null;
                    retCode = RETCODE.networkerr;
                }
            }
            catch (SocketException)
            {
                // ネットワークエラー発生時
                resStr = null;
                // The connection failed, for example because it was refused or the host was
                // unknown.
                retCode = RETCODE.networkerr;
            }
            catch (Exception)
            {
                // その他のエラー
                resStr = null;
                // Anything else becomes othererr, including a null host, a port out of range,
                // malformed hex or an offset past the end of the body.
                retCode = RETCODE.othererr;
            }
            // エラー発生時の後処理
            if (sr != null)
            {
                // Closing the reader also closes the shared network stream; the later Close calls
                // still release the writer and the socket.
                sr.Close();
                sr = null;
            }
            if (sw != null)
            {
                sw.Close();
                sw = null;
            }
            if (tcp != null)
            {
                tcp.Close();
                tcp = null;
            }

            return retCode;
        }
    }
}
