/*
 * Holds the outcome of an image request: an error code, a bitmap, a data size and a format tag.
 * All four values are plain get/set properties with no checks, so any combination can be stored.
 * The nested ImgDataFormat enum gives the format codes 0, 1, 2 and 99.
 */
using System.Drawing;

namespace ASM970.control.Lib.ASC970ServerInfo
{
    /// <summary>
    /// 画像データ取得結果返却用
    /// </summary>
    public class ResultMap
    {
        /// <summary>エラーコード</summary>
        private int _errcode;
        /// <summary>画像データ</summary>
        private Bitmap _mapData;
        /// <summary>画像データサイズ</summary>
        private int _mapDataSize;
        /// <summary>画像データフォーマット</summary>
        private ImgDataFormat _mapDataFormat;


        /// <summary>コンストラクタ</summary>
        public ResultMap()
        {
            // These defaults mean nothing has been loaded yet: error -1, no bitmap, size 0 and
            // format OTHERS (99).
            _errcode = -1;
            _mapData = null;
            _mapDataSize = 0;
            _mapDataFormat = ImgDataFormat.OTHERS;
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

        /// <summary>MAP画像データ取得用</summary>
        public Bitmap MapData
        {
            set
            {
                // Stores the reference as given; assigning a new bitmap does not dispose the one
                // held before.
                _mapData = value;
            }
            get
            {
                return _mapData;
            }
        }

        /// <summary>MAP画像データサイズ取得用</summary>
        public int MapDataSize
        {
            set
            {
                // Set as given; nothing checks it against the bitmap or its format.
                _mapDataSize = value;
            }
            get
            {
                return _mapDataSize;
            }
        }

        /// <summary>MAP画像データフォーマット取得用</summary>
        public ImgDataFormat MapDataFormat
        {
            set
            {
                // Any ImgDataFormat value can be stored, including a number outside the four named
                // members.
                _mapDataFormat = value;
            }
            get
            {
                return _mapDataFormat;
            }
        }

        /// <summary>
        /// 画像データフォーマット
        /// </summary>
        public enum ImgDataFormat
        {
            /// <summary>ビットマップ</summary>
            BMP = 0,
            /// <summary>JPEG形式</summary>
            JPEG = 1,
            /// <summary>PNG形式</summary>
            PNG = 2,
            /// <summary>その他の形式</summary>
            OTHERS = 99
        }
    }
}
