using System.Xml;

namespace LibExtensions
{
   public static class XmlIO
   {
      public static XmlDocument GetXmlDocumentFromString(string _xml)
      {
         XmlDocument doc = new XmlDocument();
         doc.LoadXml(_xml);
         return doc;
      }
      
      // the document's XML text with < and > written as &lt; and &gt;
      public static string HtmlEncode(XmlDocument _doc)
      {
         return _doc.OuterXml.Replace("<", "&lt;").Replace(">", "&gt;");
      }
      
      // the document's XML text with &lt; and &gt; turned back into < and >
      public static string HtmlDecode(XmlDocument _doc)
      {
         return _doc.OuterXml.Replace("&lt;", "<").Replace("&gt;", ">");
      }
   }
}
