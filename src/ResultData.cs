/*
 * Carries the outcome of one text request: an error code and the returned XML text, which the
 * server access methods fill in before handing the object back.
 */
namespace ASM970.control.Lib.ASC970ServerInfo
{
    /// <summary>
    /// データ取得結果返却用
    /// </summary>
    public class ResultData
    {
        /// <summary>エラーコード</summary>
        private int _errcode;
        /// <summary>Xmlデータ</summary>
        private string _xmlData;

        /// <summary>コンストラクタ</summary>
        public ResultData()
        {
            // Starts as -1 with no XML, so a result that was never filled in reads as a failure.
            _errcode = -1;
            _xmlData = null;
        }

        /// <summary>エラーコード</summary>
        public int ErrorCode
        {
            set
            {
                _errcode = value;
            }
            get
            {
                return _errcode;
            }
        }

        /// <summary>Xmlデータ取得用</summary>
        public string XmlData
        {
            set
            {
                _xmlData = value;
            }
            get
            {
                return _xmlData;
            }
        }
    }
}
