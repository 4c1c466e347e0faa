/*
 * Feeds raw HTTP answer text straight into an HttpTier and checks the decoded result. It covers a
 * gzip body split into small pieces, HTML decoding of entities, a zlib-format deflate body, and
 * three malformed inputs that must each raise OnHttpError. Session.Pump runs the form's message
 * loop until the expected count is reached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using LibExtensions;
using ObdeVik;
using Org.BouncyCastle.Utilities.Zlib;
using Xunit;

namespace ObdeVik.Tests
{
   public class HttpTests
   {
      [Fact]
      public void GzipAnswerSplitInChunksIsDecoded()
      {
         using(Form form = new Form())
         {
            IntPtr handle = form.Handle;
            TestTls tls = new TestTls(form);
            // The gzip output is carried as Windows-1252 text, one character per byte, so
            // body.Length is the byte count that Content-Length needs.
            string body = "<?xml version=\"1.0\"?><v>&lt;b&gt;</v>".DeflateGzip();
            string answer = "HTTP/1.1 200 OK\r\nContent-Type: application/hgp;encap=xml\r\nContent-Encoding: gzip\r\n"
               + "Content-Length: " + body.Length + "\r\n\r\n" + body;
            // Pieces of 7 characters split the status line, the headers, the blank line and the
            // gzip body across calls. The test expects exactly one response, so the tier has to
            // join the pieces until Content-Length bytes have arrived.
            for(int i = 0; i < answer.Length; i += 7)
            {
               tls.tlsServer.httpTier.RawIn(answer.Substring(i, Math.Min(7, answer.Length - i)));
            }
            Assert.True(Session.Pump(() => tls.Responses == 1));
            Assert.Equal("200", tls.InCode);
            Assert.Equal("<?xml version=\"1.0\"?><v>&lt;b&gt;</v>", tls.InContent);
            
            // With DoHtmlCoding set, the same answer must come back with &lt;b&gt; turned into
            // <b>.
            tls.DoHtmlCoding = true;
            tls.tlsServer.httpTier.RawIn(answer);
            Assert.True(Session.Pump(() => tls.Responses == 2));
            Assert.Equal("<?xml version=\"1.0\"?><v><b></v>", tls.InContent);
            
            // HTTP's deflate is the zlib format
            MemoryStream zlib = new MemoryStream();
            // ZOutputStream writes the zlib format: a 2-byte header, the deflate data and a
            // checksum. ExtString.InflateDeflate skips those first 2 bytes.
            using(ZOutputStream z = new ZOutputStream(zlib, JZlib.Z_DEFAULT_COMPRESSION))
            {
               z.Write(new byte[] { 65, 66, 67 }, 0, 3);
            }
            body = zlib.ToArray().AsString1252();
            tls.tlsServer.httpTier.RawIn("HTTP/1.1 200 OK\r\nContent-Type: application/hgp;encap=txt\r\nContent-Encoding: deflate\r\nContent-Length: " + body.Length + "\r\n\r\n" + body);
            Assert.True(Session.Pump(() => tls.Responses == 3));
            Assert.Equal("ABC", tls.InContent);
         }
      }
      
      [Fact]
      public void MalformedInputRaisesHttpError()
      {
         using(Form form = new Form())
         {
            IntPtr handle = form.Handle;
            // A bare HttpTier with no session: only OnHttpError is watched.
            HttpTier tier = new HttpTier(form);
            List<string> errors = new List<string>();
            tier.OnHttpError += e => errors.Add(e);
            // Each input is wrong in one way: an unsupported method, an unsupported version, and a
            // negative Content-Length. The errors are expected in the same order.
            tier.RawIn("PUT /meter HTTP/1.1\r\n");
            tier.RawIn("HTTP/2 200 OK\r\n");
            tier.RawIn("HTTP/1.1 200 OK\r\nContent-Length: -1\r\n");
            Assert.True(Session.Pump(() => errors.Count == 3));
            Assert.Contains("unsupported methode 'PUT'", errors[0]);
            Assert.Contains("unsupported version 'HTTP/2'", errors[1]);
            Assert.Contains("invalid Content-Length '-1'", errors[2]);
         }
      }
   }
}
