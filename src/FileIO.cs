/*
 * Reads a whole file as Windows-1252 text, one character per byte.
 */
using System.IO;

namespace LibExtensions
{
   public static class FileIO
   {
      public static string ReadAsString1252(string _path)
      {
         return File.ReadAllText(_path, ExtString.Encoding1252);
      }
   }
}
