using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace LibExtensions
{
   /// <summary>
   /// String helpers for the wire format: text travels as Windows-1252, one byte per character.
   /// </summary>
   public static class ExtString
   {
      public static readonly Encoding Encoding1252 = Encoding.GetEncoding(1252);
      
      public static byte[] AsBytes1252(this string _text)
      {
         return Encoding1252.GetBytes(_text);
      }
      
      public static string AsString1252(this byte[] _bytes)
      {
         return Encoding1252.GetString(_bytes);
      }
      
      // gunzips the text's bytes and returns the result as text
      public static string InflateGzip(this string _text)
      {
         return Inflate(new GZipStream(new MemoryStream(_text.AsBytes1252()), CompressionMode.Decompress));
      }
      
      // inflates HTTP's deflate coding, the zlib format: deflate data after a 2-byte header
      public static string InflateDeflate(this string _text)
      {
         return Inflate(new DeflateStream(new MemoryStream(_text.AsBytes1252(), 2, _text.Length - 2), CompressionMode.Decompress));
      }
      
      private static string Inflate(Stream _zip)
      {
         using(Stream zip = _zip)
         using(MemoryStream output = new MemoryStream())
         {
            zip.CopyTo(output);
            return output.ToArray().AsString1252();
         }
      }
      
      // gzips the text's bytes and returns the result as text
      public static string DeflateGzip(this string _text)
      {
         MemoryStream output = new MemoryStream();
         using(GZipStream zip = new GZipStream(output, CompressionMode.Compress))
         {
            byte[] data = _text.AsBytes1252();
            zip.Write(data, 0, data.Length);
         }
         return output.ToArray().AsString1252();
      }
      
      // the base64 body of a PEM text, without its armour lines and line breaks
      public static string Base64FromPem(this string _pem)
      {
         string[] lines = _pem.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
         return string.Concat(lines.Where(l => !l.StartsWith("-----")).Select(l => l.Trim()));
      }
      
      public static byte[] Base64ToBytes(this string _base64)
      {
         return Convert.FromBase64String(_base64);
      }
   }
}
