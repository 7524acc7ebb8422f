/*
 * Plain data holders for one image's stored recognition result, with its hash, engine, text, boxes
 * and optional table, and for the PNG bytes, hash and scale that key that image.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using Newtonsoft.Json;
using WordCount.Tools;

namespace WordCount
{
    /// <summary>一张图的识别结果。Table 有值时是按坐标重建过的表格矩阵，否则只有文字和文字框。</summary>
    public class OcrStoredImage
    {
        public string Hash = "";
        public string Engine = "";
        public string Text = "";
        public List<OcrLine> Lines = new List<OcrLine>();
        public OcrTableResult Table;
    }

    /// <summary>送去识别的那张图对应的键。</summary>
    public class OcrImageKey
    {
        public byte[] Png;
        public string Hash = "";
        public double Scale = 1;
    }
}
