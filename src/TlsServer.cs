/*
 * Runs a TLS endpoint for a Windows Forms parent: it either listens for peers or dials out, and it
 * tracks one active peer connection. Every event it raises is marshalled to the parent's thread
 * with BeginInvoke. StartServer initialises the underlying server with Cipher, Cert and Key, then
 * starts listening. For each peer, OnConnect and then OnAccept wire up the close and read
 * handlers, record the peer as tlsClient, and take the device ID and work-certificate flag from
 * its certificate. OnRead passes incoming bytes to the receive handler and to the optional
 * HttpTier, then re-arms the read. SendRequest and SendResponse write to tlsClient only while
 * IsConnected is set.
 */
using System;
using System.Media;
using System.Text;
using System.Windows.Forms;
using LibExtensions;
using OpenSSL;

namespace ObdeVik
{
   public enum CompressionType
   {
      None = 0,
      Deflate,
      GZip
   }

   public class TlsServer
   {
      /* SSL client connect event handler declaration */
      public delegate void ClientConnectDelegate(OpenSSL.TlsClient client);
      /// <summary>
      /// Each event handler runs on the parent's thread through BeginInvoke, and a handler left
      /// unset is simply skipped.
      /// </summary>
      public event ClientConnectDelegate OnConnectHdl;
      
      /* SSL client authenticate event handler declaration */
      public delegate void ClientAuthenticateDelegate(OpenSSL.TlsClient client, string clientCert, bool success);
      public event ClientAuthenticateDelegate OnAuthenticateHdl;
      
      /* SSL client shutdown event handler declaration */
      public delegate void ClientCloseDelegate();
      public event ClientCloseDelegate OnCloseHdl;
      
      public delegate void SendDelegate(string _data);
      public event SendDelegate OnSendHdl;
      
      public delegate void ReceiveDelegate(string _data);
      public event ReceiveDelegate OnReceiveHdl;
      
      public delegate void ErrorDelegate(string _data);
      public event ErrorDelegate OnErrorHdl;
      
      /* private declarations */
      private Form parent = null;
      /// <summary>
      /// Exists only when the constructor flag is true; while it is null, StartServer skips the
      /// reset and OnRead skips forwarding.
      /// </summary>
      public HttpTier httpTier = null;
      private OpenSSL.TlsServer tlsServer = new OpenSSL.TlsServer();
      /// <summary>
      /// Holds the most recently accepted peer, and all writes go here, so a second accept replaces
      /// the first as the send target.
      /// </summary>
      private OpenSSL.TlsClient tlsClient = null;
      /// <summary>
      /// Set in OnAccept and cleared in OnClose or whenever a handler's try block throws; both send
      /// methods return silently while it is false.
      /// </summary>
      private bool IsConnected = false;
      /// <summary>
      /// True unless the peer certificate's serial-number DN field is exactly "0".
      /// </summary>
      public bool IsWorkCertificate = false;
      
      private string cert;
      
      public string Cert
      {
         get { return this.cert;  }
         set { this.cert = value; }
      }
      
      private string key;
      
      public string Key
      {
         get { return this.key;  }
         set { this.key = value; }
      }
      
      private string cipher;
      
      public string Cipher
      {
         get { return this.cipher;  }
         set { this.cipher = value; }
      }
      
      private string deviceId;
      
      public string DeviceId
      {
         get { return this.deviceId; }
         set { this.deviceId = value; }
      }
      
      private string encCert;
      
      public string EncCert
      {
         get { return this.encCert; }
         set { this.encCert = value; }
      }
      
      private string encKey;
      
      public string EncKey
      {
         get { return this.encKey;  }
         set { this.encKey = value; }
      }
      
      private string sigCert;
      
      public string SigCert
      {
         get { return this.sigCert; }
         set { this.sigCert = value; }
      }
      
      /// <summary>
      /// The parent must be non-null whenever a handler is set, because every notification goes
      /// through its BeginInvoke. Cert and Key start empty, so they must be assigned before
      /// StartServer or Connect.
      /// </summary>
      public TlsServer(Form _parent, bool _httpTier)
      {
         parent = _parent;
         Cert = "";
         Key  = "";
         Cipher = "ECDHE-ECDSA-AES256-SHA384";
         
         tlsServer.OnAccept  += OnAccept;
         tlsServer.OnConnect += OnConnect;
         
         if(_httpTier == true)
         {
            httpTier = new HttpTier(_parent);
         }
      }
      
      ~TlsServer()
      {
      }
      
      public void StartServer(string _listenAddr)
      {
         // A return of exactly 1 counts as success, and any other value stops the server and
         // reports the error.
         if(tlsServer.Init(Cipher, Cert, Key) == 1)
         {
            if(httpTier != null)
            {
               // HttpTier state is cleared before listening starts.
               httpTier.Reset();
            }
            tlsServer.Start(_listenAddr);
         }
         else
         {
            tlsServer.Stop();
            if(OnErrorHdl != null)
            {
               parent.BeginInvoke( (MethodInvoker) delegate() { OnErrorHdl("TLS Server: Init Error"); });
            }
         }
      }
      
      public void StopServer()
      {
         tlsServer.Stop();
      }
      
      /// <summary>
      /// An outbound link reuses the same Cipher, Cert and Key and then follows the same OnConnect
      /// then OnAccept path as a server-side accept, so sending and events behave identically
      /// afterwards. The method returns true only when client.Connect returns 1.
      /// </summary>
      public bool Connect(string addr)
      {
         OpenSSL.TlsClient client = new OpenSSL.TlsClient();
         int ret = client.InitPemFile(Cipher, Cert, Key);
         ret = client.Connect(addr);
         if(ret == 1)
         {
            OnConnect(client);
            OnAccept(client);
            return true;
         }
         else
         {
            return false;
         }
      }
      
      /// <summary>
      /// Only closes the socket; IsConnected and tlsClient are reset in OnClose, not here.
      /// </summary>
      public void Disconnect()
      {
         if(tlsClient != null)
         {
            tlsClient.Close();
         }
      }
      
      /// <summary>
      /// Subscribes OnClose first, so the connection's close is routed to OnClose, and then
      /// notifies the UI.
      /// </summary>
      private void OnConnect(OpenSSL.TlsClient client)
      {
         // Register client shutdown event handler
         client.OnClose += OnClose;
         try
         {
            if(OnConnectHdl != null)
            {
               parent.BeginInvoke( (MethodInvoker) delegate() { OnConnectHdl(client); });
            }
         }
         catch {}
      }
      
      // cert client after tls handshake
      private void OnAccept(OpenSSL.TlsClient client)
      {
         // From here on, SendRequest and SendResponse write to this client.
         IsConnected = true;
         tlsClient = client;
         // Register data read event handler
         client.OnRead += OnRead;
         // Reads are one-shot: OnRead calls BeginRead again after each chunk to keep receiving.
         client.BeginRead();
         // The peer certificate's common name with ".SMGW" removed becomes the device ID, so
         // "meter01.SMGW" becomes "meter01".
         DeviceId = client.PeerCertificate.GetDN_CommonName().Replace(".SMGW", "");
         IsWorkCertificate = (client.PeerCertificate.GetDN_SerialNumber() == "0") ? false : true;
         try
         {
            if(OnAuthenticateHdl != null)
            {
               // The client's ToString() is passed as the certificate text, and success is always
               // reported as true on this path.
               parent.BeginInvoke( (MethodInvoker) delegate() { OnAuthenticateHdl(client, client.ToString(), true); });
            }
         }
         catch
         {
            IsConnected = false;
         }
      }

      // tls connection was shutdown
      private void OnClose(OpenSSL.TlsClient client)
      {
         // Connection state is cleared before the close notification is queued.
         IsConnected = false;
         tlsClient = null;
         try
         {
            if(OnCloseHdl != null)
            {
               parent.BeginInvoke( (MethodInvoker) delegate() { OnCloseHdl(); });
               // Unregister data receive event handler
               client.OnRead -= OnRead;
               // Unregister client shutdown event handler
               client.OnClose -= OnClose;
            }
         }
         catch
         {
            IsConnected = false;
         }
      }
      
      /// <summary>
      /// Each chunk is decoded twice: as ASCII for the receive handler on the UI thread, and
      /// through Helper.ByteArrayToString for HttpTier on the calling thread.
      /// </summary>
      private void OnRead(OpenSSL.TlsClient client, byte[] data)
      {
         try
         {
            if(OnReceiveHdl != null)
            {
               parent.BeginInvoke( (MethodInvoker) delegate() {
                  // ASCIIEncoding turns every byte above 0x7F into '?'.
                  ASCIIEncoding enc = new ASCIIEncoding();
                  string convertstring = enc.GetString(data, 0, data.Length);
                  OnReceiveHdl(convertstring);
               });
            }
            if(httpTier != null)
            {
               string rawInput = OpenSSL.Helper.ByteArrayToString(data);
               httpTier.RawIn(rawInput);
            }
            // If anything above throws, this re-arm is skipped and IsConnected drops to false, so
            // no further reads are requested.
            client.BeginRead();
         }
         catch
         {
            IsConnected = false;
         }
      }
      
      public void SendRequest(string fullRequest)
      {
         // Requests made while disconnected are dropped without an error.
         if(IsConnected == false) { return; }
         byte[] ret = ExtString.AsBytes1252(fullRequest);
         // The log handler receives the original string, while the bytes from
         // ExtString.AsBytes1252 are what get written.
         if(OnSendHdl != null)
         {
            parent.BeginInvoke( (MethodInvoker) delegate() { OnSendHdl(fullRequest); });
         }
         if(tlsClient != null)
            tlsClient.Write(ret);
      }
      
      /// <summary>
      /// Builds a raw HTTP/1.1 response and sends nothing while disconnected. A code missing from
      /// the list still produces a status line, so "418" gives "HTTP/1.1 418 unknown code".
      /// </summary>
      public void SendResponse(string requestID, string xCID, string deviceID, string _code, string _content, string _type, bool log)
      {
         StringBuilder sb = new StringBuilder();
         if(IsConnected == true)
         {
            if(_code == "200") sb.Append("HTTP/1.1 200 OK\r\n");
            else if(_code == "201") sb.Append("HTTP/1.1 201 Created\r\n");
            else if(_code == "202") sb.Append("HTTP/1.1 202 Accepted\r\n");
            else if(_code == "204") sb.Append("HTTP/1.1 204 Deleted\r\n");
            else if(_code == "403") sb.Append("HTTP/1.1 403 Forbidden\r\n");
            else if(_code == "404") sb.Append("HTTP/1.1 404 Not found\r\n");
            else if(_code == "500") sb.Append("HTTP/1.1 500 Fault\r\n");
            else if(_code == "501") sb.Append("HTTP/1.1 501 Not Implemented\r\n");
            else if(_code == "503") sb.Append("HTTP/1.1 503 Service Unavailable\r\n");
            else { sb.Append("HTTP/1.1 "); sb.Append(_code); sb.Append(" unknown code\r\n"); }
            sb.Append("Transport-Version: ");
            sb.Append(HttpTier.GetTransportVersion().ToString());
            sb.Append("\r\n");
            sb.Append("Request-ID: ");
            sb.Append(requestID);
            sb.Append("\r\n");
            // The x-CID header is omitted when xCID is null or empty.
            if(!string.IsNullOrEmpty(xCID))
            {
               sb.Append("x-CID: ");
               sb.Append(xCID);
               sb.Append("\r\n");
            }
            sb.Append("Device-ID: ");
            sb.Append(deviceID);
            sb.Append("\r\n");
            sb.Append("User-Agent: SMGW WanSIM RENVOVEL\r\n");
            // Content-Type, Content-Length and the body appear only for non-empty content; a null
            // _content passes this test and then fails on .Length.
            if(_content != "") {
               sb.Append("Content-Type: application/hgp;encap=");
               sb.Append(_type);
               sb.Append("\r\n");
               sb.Append("Content-Length: ");
               // Content-Length counts characters, so content "abc" yields 3.
               sb.Append(_content.Length.ToString());
               sb.Append("\r\n");
            }
            // This blank line ends the header block before the body.
            sb.Append("\r\n");
            if(_content != "") { sb.Append(_content); }
            byte[] ret = ExtString.AsBytes1252(sb.ToString());
            // The log flag controls only the OnSendHdl notification; the write happens either way.
            if(log == true)
               if(OnSendHdl != null)
               {
                  parent.BeginInvoke( (MethodInvoker) delegate() { OnSendHdl(sb.ToString()); });
               }
            if (tlsClient != null)
            {
               tlsClient.Write(ret);
            }
         }
      }
   }
}
