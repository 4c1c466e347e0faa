/*
 * Runs whole sessions over loopback TLS, with a TestTls client and the library's TlsServer acting
 * as the device, built by the Session helper. The tests cover connect and refusal, the request
 * headers and the response path, file content and HTML coding, CMS decryption with its signature
 * check, answering a digest challenge, server mode, the answer timeout and the device closing the
 * link. Each test makes its own Session, whose Dispose deinitialises the client and stops the
 * device.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using LibExtensions;
using ObdeVik;
using Xunit;

namespace ObdeVik.Tests
{
   public class SessionTests
   {
      [Fact]
      public void ClientConnectsToDeviceAndTakesDeviceIdFromItsCertificate()
      {
         // Session() has already connected and pumped until the first feedback line, so Connected
         // can be checked at once.
         using(Session s = new Session())
         {
            Assert.True(s.Tls.Connected);
            Assert.Equal("ABC123", s.Tls.DeviceId);
            Assert.StartsWith("client connected to: 127.0.0.1:", s.Tls.Feedback[0]);
            
            // nothing listens on this port: the connect is refused
            TestTls refused = s.NewTls("127.0.0.1:" + Session.FreePort());
            // FreePort closed its listener again, so nothing accepts. No Pump follows, so the
            // failure must be known when DoConnect returns.
            refused.DoConnect();
            Assert.False(refused.Connected);
         }
      }

      [Fact]
      public void RequestReachesDeviceAndItsResponseComesBack()
      {
         // Session(false) starts the device but leaves the client unconnected.
         using(Session s = new Session(false))
         {
            s.Tls.DoSendRequest("POST /meter", "<a/>");
            // Sending before a connect only writes this feedback line, and it is there right after
            // the call.
            Assert.Equal("Can't send request, TLS not connected!", s.Tls.Feedback.Last());
            
            s.Tls.DoConnect();
            // Waits for DeviceId as well as Connected before the request is sent.
            Assert.True(Session.Pump(() => s.Tls.Connected && s.Tls.DeviceId != ""));
            s.Tls.AuthValue = "none";
            // The expected query shows how pairs are reported: id=7&kind=load comes back from
            // GetQuery as id=7;kind=load;, with each pair ended by a semicolon.
            s.Tls.DoSendRequest("POST /meter?id=7&kind=load", "<?xml version=\"1.0\"?><get/>");
            Assert.True(Session.Pump(() => s.Requests.Count == 1));
            HttpRequest req = s.Requests[0];
            Assert.Equal("POST", req.GetMethode());
            Assert.Equal("/meter", req.GetRessource());
            Assert.Equal("id=7;kind=load;", req.GetQuery());
            Assert.Equal(1, req.GetTransportVersion());
            Assert.Equal("ABC123", req.GetDeviceId());
            Assert.Equal(36, req.GetRequestId().Length);
            // The client is expected to offer gzip, xml and cms encapsulations, send AuthValue
            // unchanged as Authorization, and label XML content as encap=xml.
            Assert.Equal("application/hgp;encap=gzip,xml,cms", req.headers["Accept"]);
            Assert.Equal("none", req.headers["Authorization"]);
            Assert.Equal("application/hgp;encap=xml", req.headers["Content-Type"]);
            Assert.Equal("<?xml version=\"1.0\"?><get/>", req.GetContent());
            
            // The device answers with the request's id, and the client's InHeader must then carry
            // that same Request-ID.
            s.Device.SendResponse(req.GetRequestId(), "", "ABC123", "200", "<answer>1</answer>", "xml", true);
            Assert.True(Session.Pump(() => s.Tls.Responses == 1));
            Assert.Equal("200", s.Tls.InCode);
            Assert.Equal("<answer>1</answer>", s.Tls.InContent);
            Assert.Contains("Request-ID: " + req.GetRequestId(), s.Tls.InHeader);
         }
      }

      [Fact]
      public void ContentIsReadFromFileOrHtmlEncoded()
      {
         using(Session s = new Session())
         {
            // A content of FILE: plus a path makes the client send the file's text. For /update
            // the expected Content-Type is application/update, not the hgp type.
            s.Tls.DoSendRequest("POST /update", "FILE:" + Session.Cert("message.txt"));
            Assert.True(Session.Pump(() => s.Requests.Count == 1));
            Assert.Equal("application/update", s.Requests[0].headers["Content-Type"]);
            Assert.Equal(File.ReadAllText(Session.Cert("message.txt")), s.Requests[0].GetContent());
            
            s.Tls.DoHtmlCoding = true;
            s.Tls.DoSendRequest("POST /meter", "<?xml version=\"1.0\"?><get/>");
            Assert.True(Session.Pump(() => s.Requests.Count == 2));
            // The space in &lt;get /&gt; is how XmlDocument's OuterXml writes an empty element,
            // matching the output of XmlIO.HtmlEncode.
            Assert.Equal("&lt;?xml version=\"1.0\"?&gt;&lt;get /&gt;", s.Requests[1].GetContent());
         }
      }
      
      [Fact]
      public void EncryptedAnswerIsDecryptedAndItsSignatureChecked()
      {
         using(Session s = new Session())
         {
            // The client decrypts with the enc certificate and key and requires a signature from
            // the gateway certificate. message.cms.der is expected to hold the content of
            // message.txt.
            s.Tls.tlsServer.EncCert = Session.Cert("enc.cert.pem");
            s.Tls.tlsServer.EncKey = Session.Cert("enc.key.pem");
            s.Tls.tlsServer.SigCert = Session.Cert("gateway.cert.pem");
            // Read as Windows-1252 so that each DER byte stays one character on its way through
            // the HTTP layer.
            string cms = File.ReadAllBytes(Session.Cert("message.cms.der")).AsString1252();
            s.Device.SendResponse("1", "", "ABC123", "200", cms, "cms", false);
            Assert.True(Session.Pump(() => s.Tls.Responses == 1));
            Assert.Equal(File.ReadAllText(Session.Cert("message.txt")), s.Tls.InContent);
            
            // signed by another: the error is logged and the content stays encrypted
            s.Tls.tlsServer.SigCert = Session.Cert("headend.cert.pem");
            s.Device.SendResponse("2", "", "ABC123", "200", cms, "cms", false);
            Assert.True(Session.Pump(() => s.Tls.Responses == 2));
            Assert.Equal(cms, s.Tls.InContent);
            // The log line joins the client's prefix with the error text that Cms.Decrypt sets.
            Assert.Contains("client Error validate HTTP response CMS: not signed by the signature certificate", s.Tls.GetLog());
         }
      }
      
      [Fact]
      public void DigestChallengeIsAnsweredOnce()
      {
         using(Session s = new Session())
         {
            s.Tls.User = "admin";
            s.Tls.Pass = "secret";
            s.Tls.DoSendRequest("GET /meter", "");
            Assert.True(Session.Pump(() => s.Requests.Count == 1));
            // The device writes a raw 401 with a Digest challenge. The client is expected to
            // resend the request with credentials and to report no response for the 401 itself.
            s.Device.SendRequest("HTTP/1.1 401 Unauthorized\r\nWWW-Authenticate: Digest realm=\"gw\",nonce=\"n0nce\",algorithm=\"md5\"\r\n\r\n");
            Assert.True(Session.Pump(() => s.Requests.Count == 2));
            Assert.Equal(0, s.Tls.Responses);
            
            // Only quoted key="value" pairs match, so qop and nc must be sent quoted for the
            // lookups below to succeed.
            Dictionary<string, string> auth = Regex.Matches(s.Requests[1].headers["Authorization"], "(\\w+)=\"([^\"]*)\"")
               .Cast<Match>().ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
            Assert.Equal("admin", auth["username"]);
            Assert.Equal("gw", auth["realm"]);
            Assert.Equal("n0nce", auth["nonce"]);
            Assert.Equal("/meter", auth["uri"]);
            Assert.Equal("auth", auth["qop"]);
            // 00000001 is the first use of this nonce.
            Assert.Equal("00000001", auth["nc"]);
            // Recomputes the digest for qop auth using the client's own cnonce: HA1 =
            // MD5(admin:gw:secret), HA2 = MD5(GET:/meter), then MD5 of
            // HA1:nonce:nc:cnonce:auth:HA2.
            string expected = Md5(Md5("admin:gw:secret") + ":n0nce:" + auth["nc"] + ":" + auth["cnonce"] + ":auth:" + Md5("GET:/meter"));
            Assert.Equal(expected, auth["response"]);
            
            s.Device.SendResponse(s.Requests[1].GetRequestId(), "", "ABC123", "200", "", "xml", true);
            Assert.True(Session.Pump(() => s.Tls.Responses == 1));
            Assert.Equal("200", s.Tls.InCode);
         }
      }
      
      /// <summary>
      /// Lower-case hex MD5 of the ASCII bytes, the form the digest response uses.
      /// </summary>
      private static string Md5(string _text)
      {
         using(MD5 md5 = MD5.Create())
         {
            return BitConverter.ToString(md5.ComputeHash(Encoding.ASCII.GetBytes(_text))).Replace("-", "").ToLower();
         }
      }
      
      [Fact]
      public void ServerModeAcceptsDeviceAndStopsOnDeinit()
      {
         using(Session s = new Session(false))
         {
            TestTls broken = s.NewTls("127.0.0.1:" + Session.FreePort());
            // In server mode an empty certificate path must fail init. The failure shows only as a
            // feedback line, which needs pumping.
            broken.IsServerMode = true;
            broken.tlsServer.Cert = "";
            broken.DoConnect();
            Assert.True(Session.Pump(() => broken.Feedback.Contains("TLS Server: Init Error")));
            
            TestTls server = s.NewTls("127.0.0.1:" + Session.FreePort());
            server.IsServerMode = true;
            server.DoConnect();
            // In server mode the roles are reversed: the device connects out to the client's
            // listen address.
            Assert.True(s.Device.Connect(server.Address));
            Assert.True(Session.Pump(() => server.Connected));
            Assert.Equal("ABC123", server.DeviceId);
            Assert.StartsWith("client authenticated to: ABC123.SMGW 127.0.0.1:", server.Feedback.Last());
            
            server.DoSendRequest("GET /status", "");
            Assert.True(Session.Pump(() => s.Requests.Count == 1));
            Assert.Equal("ABC123", s.Requests[0].GetDeviceId());
            s.Device.SendResponse(s.Requests[0].GetRequestId(), "", "ABC123", "201", "ok", "txt", true);
            Assert.True(Session.Pump(() => server.Responses == 1));
            Assert.Equal("201", server.InCode);
            Assert.Equal("ok", server.InContent);
            
            server.Deinit();
            Assert.True(Session.Pump(() => !server.Connected));
            // After Deinit the listener must be gone, so a fresh client's connect to the same
            // address fails.
            Assert.False(s.NewTls(server.Address).tlsServer.Connect(server.Address));
         }
      }
      
      [Fact]
      public void MissingAnswerTimesOut()
      {
         using(Session s = new Session())
         {
            s.Tls.Timeout = 1000;
            s.Tls.DoSendRequest("GET /slow", "");
            Assert.True(Session.Pump(() => s.Tls.Feedback.Contains("Timeout occured!")));
            Assert.True(s.Tls.IsTimeout);
            // The test expects a start value of 1 among the timer updates and 0 as the last one,
            // when the timer stops after the timeout.
            Assert.Contains(1, s.Tls.TimeoutUpdates);
            Assert.Equal(0, s.Tls.TimeoutUpdates.Last());
         }
      }
      
      [Fact]
      public void DeviceClosingEndsTheSession()
      {
         using(Session s = new Session())
         {
            // The device drops the link. The client must notice, clear Connected and reset
            // DeviceId to empty.
            s.Device.Disconnect();
            Assert.True(Session.Pump(() => s.Tls.Feedback.Contains("client closed connection")));
            Assert.False(s.Tls.Connected);
            Assert.Equal("", s.Tls.DeviceId);
         }
      }
   }
}
