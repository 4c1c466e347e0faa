/*
 * Sends HTTP requests over a TLS connection and receives the replies, working either as a client
 * or as a server waiting for a peer, with the hooks a subclass must supply. DoConnect starts the
 * timeout and connects or listens. DoSendRequest builds the request, remembers its arguments and
 * sends it through tlsServer. The TlsServer callbacks stop the timeout and track Connected and
 * DeviceId, while httpTier raises OnHttpResponse with each parsed reply. The latest code, header
 * and content are kept in inCode, inHeader and inContent, and Log reads them to pick a severity
 * and record the exchange.
 */
using System;
using System.Windows.Forms;
using OpenSSL;
using System.Xml;
using System.Text;
using LibExtensions;

namespace ObdeVik
{
    public abstract class Tls
    {
        private FDebugger fdebug = null;

        /// <summary>
        /// Allows only one automatic retry after a 401 reply. It is set just before the request is
        /// resent and cleared by any other reply, so a second 401 goes to OnResponse instead of
        /// being resent again.
        /// </summary>
        private bool AuthDone;
        /// <summary>
        /// These three hold the arguments of the last DoSendRequest call, so a 401 reply can replay
        /// that request unchanged, including a custom device id.
        /// </summary>
        private String m_lastRequest;
        private String m_lastContent;
        private String m_lastDeviceId;

        /// <summary>
        /// HTTP kommandokode fra seneste svar
        /// </summary>
        private String inCode;
        /// <summary>
        /// HTTP sidehoved fra seneste svar
        /// </summary>
        private String inHeader;
        /// <summary>
        /// HTTP XML-indhold seneste svar
        /// </summary>
        private String inContent;
        /// <summary>
        /// prefix navneområde
        /// </summary>
        private String _namespace;
        /// <summary>
        /// Envelope i
        /// </summary>
        private String envelopeIn;
        /// <summary>
        /// Envelope ud
        /// </summary>
        private String envelopeOut;
        /// <summary>
        /// Server Envelope i
        /// </summary>
        private String envelopeServerIn;
        /// <summary>
        /// Server Envelope ud
        /// </summary>
        private String envelopeServerOut;

        public String InCode { get { return inCode; } set { inCode = value; } }
        public String InHeader { get { return inHeader; } set { inHeader = value; } }
        public String InContent { get { return inContent; } set { inContent = value; } }
        public String Namespace { get { return _namespace; } set { _namespace = value; } }
        public String EnvelopeIn { get { return envelopeIn; } set { envelopeIn = value; } }
        public String EnvelopeOut { get { return envelopeOut; } set { envelopeOut = value; } }
        public String EnvelopeServerIn { get { return envelopeServerIn; } set { envelopeServerIn = value; } }
        public String EnvelopeServerOut { get { return envelopeServerOut; } set { envelopeServerOut = value; } }
        /// <summary>
        /// Returns the server pair in server mode and the client pair otherwise.
        /// </summary>
        public String GetEnvelopeIn() { return IsServerMode ? this.EnvelopeServerIn : this.EnvelopeIn; }
        public String GetEnvelopeOut() { return IsServerMode ? this.EnvelopeServerOut : this.EnvelopeOut; }

        private bool connected;
        private String device_id;
        private String address;
        private String user;
        private String pass;
        private String authValue;

        public bool Connected { get { return connected; } set { connected = value; } }
        public String DeviceId { get { return device_id; } set { device_id = value; } }
        public String Address { get { return address; } set { address = value; } }
        public String User { get { return user; } set { user = value; } }
        public String Pass { get { return pass; } set { pass = value; } }
        public String AuthValue { get { return authValue; } set { authValue = value; } }

        /// <summary>
        /// Timeout i millisekunder
        /// </summary>
        public int Timeout
        {
            get { return TimerTLSTimeout.Interval; }
            // Values outside 1000 to 600000 ms are ignored without notice, so setting 500 leaves
            // the interval as it was. The constructor starts it at 60000.
            set { if (value <= 600000 && value >= 1000) TimerTLSTimeout.Interval = value; }
        }
        /// <summary>
        /// Serveren kører naturligvis en anden metode end klienten.
        /// </summary>
        public bool IsServerMode { get; set; }
        public bool IsTimeout { get; set; }
        public bool SuppressMessageCode501 { get; set; }
        public bool SuppressAllErrorMessage { get; set; }

        /// <summary>
        /// Convert char &lt; &gt; to &amp;lt; &amp;gt;
        /// </summary>
        public bool DoHtmlCoding { get; set; }


        /// <summary>
        /// skriv til log tekstfeltet
        /// </summary>
        /// <param name="text"></param>
        /// <param name="severity"></param>
        public DialogResult Log(string text, MessageBoxIcon severity = MessageBoxIcon.None)
        {
            // SuppressAllErrorMessage overrides every severity, even an explicit Error, so no
            // dialog is shown.
            if (SuppressAllErrorMessage) severity = MessageBoxIcon.Asterisk;
            else
            if (severity == MessageBoxIcon.None)
            {
                // With no explicit severity, an empty code or 200, 201, 202 or 204 counts as
                // informational and any other code as a warning. For example, inCode "404" gives
                // Warning and a dialog, while "200" gives Asterisk and the method returns OK at
                // once.
                severity =
                (inCode == ""
                || inCode == "200"
                || inCode == "201"
                || inCode == "202"
                || inCode == "204")
                    ? MessageBoxIcon.Asterisk
                    : MessageBoxIcon.Warning;

                if (InCode == "501" && SuppressMessageCode501) severity = MessageBoxIcon.Asterisk;
            }
            // Every message is recorded along with the current code, header and content, whether
            // or not a dialog follows.
            fdebug.Add(text, inCode, inHeader, inContent);
            // Only Error or Warning opens a dialog, and the caller gets the user's OK or Cancel
            // choice.
            if (severity == MessageBoxIcon.Error
                || severity == MessageBoxIcon.Warning)
                return MessageBox.Show(text, severity.ToString(), MessageBoxButtons.OKCancel, severity);
            else
                return DialogResult.OK;
        }
        public void ShowLog() { fdebug.ShowLog(); }
        public string GetLog() { return fdebug.GetLog(); }



        Form parent = null;
        Timer TimerTLSTimeout = null;
        Timer TimerSeconds = null;

        /// <summary>
        /// TLS Server properties
        /// </summary>
        public TlsServer tlsServer = null;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="_parent">Form used to marshal events to the UI thread</param>
        public Tls(Form _parent)
        {
            parent = _parent;
            fdebug = new FDebugger();

            // tlsServer is created once here and reused for every connect. Deinit sets it to null,
            // after which DoConnect and DoDisconnect do nothing.
            tlsServer = new TlsServer(parent, true);

            // Add client callbacks
            tlsServer.OnConnectHdl += new TlsServer.ClientConnectDelegate(ClientOnConnect);
            tlsServer.OnCloseHdl += new TlsServer.ClientCloseDelegate(ClientOnClose);
            tlsServer.OnAuthenticateHdl += new TlsServer.ClientAuthenticateDelegate(ClientOnAuthenticate);
            tlsServer.OnSendHdl += new TlsServer.SendDelegate(ClientOnSend);
            tlsServer.OnReceiveHdl += new TlsServer.ReceiveDelegate(ClientOnReceive);
            tlsServer.OnErrorHdl += new TlsServer.ErrorDelegate(ClientOnError);

            // HttpTier raises these through parent.BeginInvoke, so the handlers below run on the
            // form's thread and in the order the messages finished.
            tlsServer.httpTier.OnHttpRequest += new HttpTier.HttpRequestDelegate(OnHttpRequest);
            tlsServer.httpTier.OnHttpResponse += new HttpTier.HttpResponseDelegate(OnHttpResponse);
            tlsServer.httpTier.OnHttpError += new HttpTier.HttpErrorDelegate(OnHttpError);


            // The timeout timer ends a wait that is taking too long. The one-second timer lets the
            // subclass update a countdown through OnUpdateTimeout.
            TimerTLSTimeout = new System.Windows.Forms.Timer();
            TimerTLSTimeout.Interval = 60000;
            TimerTLSTimeout.Tick += new EventHandler(this.OnTimeout_Tick);

            TimerSeconds = new System.Windows.Forms.Timer();
            TimerSeconds.Interval = 1000;
            TimerSeconds.Tick += new EventHandler(this.OnTimerSeconds_Tick);

            SuppressMessageCode501 = false;
            IsServerMode = false;
            IsTimeout = false;

            Connected = false;
            AuthDone = false;
            DoHtmlCoding = false;
            DeviceId = "";
            Address = "";
            AuthValue = "";
        }


        /// <summary>
        /// Deinit. Disconnect from server
        /// </summary>
        public void Deinit()
        {
            // Disconnects first, then stops the timers so no timeout is reported afterwards, then
            // shuts down the listener.
            DoDisconnect();
            StopTLSTimer();
            tlsServer.StopServer();
            tlsServer = null;
        }
        private void OnTimerSeconds_Tick(object sender, EventArgs e)
        {
            // Each second reports the timer as running with a start value of 0, while
            // StartTLSTimer passes the full length in seconds.
            OnUpdateTimeout(true, 0);
            TimerSeconds.Start();
        }
        private void OnTimeout_Tick(object sender, EventArgs e)
        {
            // IsTimeout must be set after StopTLSTimer, because StopTLSTimer clears it.
            StopTLSTimer();
            IsTimeout = true;
            OnConnectionFeedback("Timeout occured!");
        }
        /// <summary>
        /// start a TLS / HTTP timeout, to prevent that the connection waits forever
        /// should be stopped when OnResponse(); is called
        /// </summary>
        private void StartTLSTimer()
        {
            IsTimeout = false;
            // The interval is passed in whole seconds using integer division, for example 60000 ms
            // gives 60 and 1500 ms gives 1.
            OnUpdateTimeout(true, TimerTLSTimeout.Interval / 1000);
            TimerTLSTimeout.Start();
            TimerSeconds.Start();
        }
        public void StopTLSTimer()
        {
            IsTimeout = false;
            OnUpdateTimeout(false, 0);
            TimerSeconds.Stop();
            TimerTLSTimeout.Stop();
        }

        /// <summary>
        /// Connect to server
        /// </summary>
        public void DoConnect()
        {
            if (tlsServer == null) return;
            // The timer runs until ClientOnConnect or ClientOnReceive stops it, or until it
            // expires.
            StartTLSTimer();
            if (IsServerMode)
            {
                // In server mode Connected is not set here. ClientOnAuthenticate sets it once a
                // peer has authenticated.
                tlsServer.StartServer(this.Address);
            }
            else
            {
                Connected = tlsServer.Connect(this.Address);
            }
        }

        /// <summary>
        /// Disconnect from server
        /// </summary>
        public void DoDisconnect()
        {
            if (tlsServer == null) return;
            tlsServer.Disconnect();
            // In server mode the listener is stopped as well as the current connection.
            if (IsServerMode) tlsServer.StopServer();
        }

        /// <summary>
        /// Send a request to the configured server address.
        /// </summary>
        /// <param name="req"></param>
        /// <param name="content"></param>
        /// <param name="customDeviceId"></param>
        public void DoSendRequest(String req, String content, String customDeviceId = "")
        {
            // If not connected, nothing is sent and the stored last-request arguments are not
            // changed.
            if (!Connected)
            {
                OnConnectionFeedback("Can't send request, TLS not connected!");
                return;
            }
            // Stored before any encoding, so a retry rebuilds the request from the original
            // arguments.
            m_lastRequest = req;
            m_lastContent = content;
            m_lastDeviceId = customDeviceId;

            // An empty custom id falls back to the DeviceId learned from the peer certificate.
            string deviceId = (customDeviceId == "") ? DeviceId : customDeviceId;
            string reqId = Guid.NewGuid().ToString();
            string encapType = "xml";
            // Because these locals are None and false, content is sent unchanged with encap=xml.
            CompressionType compressContent = CompressionType.None;
            bool encryptContent = false;

            StringBuilder sb = new StringBuilder();
            // Clearing the code makes the SEND log entry from ClientOnSend informational rather
            // than a warning.
            inCode = "";

            // req supplies everything before " HTTP/1.1" on the request line.
            sb.Append(req);
            sb.Append(" HTTP/1.1\r\n");
            sb.Append("Transport-Version: " + HttpTier.GetTransportVersion().ToString() + "\r\n");
            sb.Append("Request-ID: " + reqId + "\r\n");
            sb.Append("Accept: application/hgp;encap=gzip,xml,cms\r\n");
            sb.Append("Device-ID: " + deviceId + "\r\n");
            sb.Append("Authorization: " + this.AuthValue + "\r\n");

            // The content headers are added only when there is content. The blank line after the
            // block ends the header section in every case.
            if (!String.IsNullOrEmpty(content))
            {
                // Only content starting with an XML declaration is encoded. A parse or encode
                // failure is swallowed and the content is sent as it was given.
                if (this.DoHtmlCoding)
                {
                    if (content.StartsWith("<?xml"))
                    {
                        try
                        {
                            XmlDocument doc = XmlIO.GetXmlDocumentFromString(content);
                            content = XmlIO.HtmlEncode(doc);
                        }
                        catch { }
                    }
                }
                // A "FILE:" prefix means the rest is a file name. The file's contents become the
                // body, sent as application/update and skipping the compression and encryption
                // branches.
                if (content.StartsWith("FILE:"))
                {
                    sb.Append("Content-Type: application/update\r\n");
                    string fn = content.Substring("FILE:".Length);
                    content = FileIO.ReadAsString1252(fn);
                }
                else
                {
                    switch (compressContent)
                    {
                        case CompressionType.Deflate:
                            sb.Append("Content-Encoding: deflate\r\n");
                            content = ExtString.DeflateGzip(content);
                            break;
                        case CompressionType.GZip:
                            sb.Append("Content-Encoding: gzip\r\n");
                            content = ExtString.DeflateGzip(content);
                            break;
                        case CompressionType.None:
                            break;
                    }

                    if (encryptContent)
                    {
                        sb.Append("Content-Type: application/hgp;encap=cms\r\n");
                        String cert = deviceId;
                        if (tlsServer.IsWorkCertificate)
                            cert += ".wanenc.bz.cert.pem";
                        else
                            cert += ".wanenc.gz.cert.pem";
                        content = BC_Helper.CmsEncrypt(content, cert);
                    }
                    else
                    {
                        sb.Append("Content-Type: application/hgp;encap=" + encapType + "\r\n");
                    }
                }
                // The length is the string's character count, taken after any encoding or file
                // substitution.
                sb.Append("Content-Length: " + content.Length.ToString() + "\r\n");
            }
            sb.Append("\r\n");
            // inHeader holds the header block with its final blank line and inContent holds the
            // body, so logs show the outgoing request until a reply replaces them.
            this.inHeader = sb.ToString();
            sb.Append(content);
            this.inContent = content;

            // Started just before the request is sent. Any incoming data stops it.
            StartTLSTimer();
            tlsServer.SendRequest(sb.ToString());
        }


        /// <summary>
        /// Function is called when client is connected
        /// </summary>
        /// <param name="client">Client object</param>
        private void ClientOnConnect(TlsClient client)
        {
            // A completed connection ends the connect timeout. Feedback is given here only in
            // client mode, because server mode reports after authentication.
            StopTLSTimer();
            if (!IsServerMode)
                OnConnectionFeedback("client connected to: " + client.RemoteAddr);
        }

        /// <summary>
        /// Function is called when the client disconnects from server.
        /// Is repporting/feedback from client/server thread to form.
        /// Each Tls has its own clientsocket (as client).
        /// and Each Tls is connected to a clinets socket (as server).
        /// </summary>
        private void ClientOnClose()
        {
            StopTLSTimer();

            // The device id belongs to the peer that has gone, so it is cleared on every close.
            DeviceId = "";

            if (Connected)
            {
                // Connected is cleared before DoDisconnect, so a repeated close notification skips
                // this block.
                Connected = false;
                DoDisconnect();
                if (IsServerMode)
                    if (tlsServer != null)
                        tlsServer.StopServer();
            }
            OnConnectionFeedback("client closed connection");
        }


        /// <summary>
        /// ClientOnAuthenticate
        /// </summary>
        /// <param name="client"></param>
        /// <param name="clientCert"></param>
        /// <param name="success"></param>
        private void ClientOnAuthenticate(TlsClient client, String clientCert, bool success)
        {
            if (success)
            {
                // Takes the device id from the peer certificate's common name with ".SMGW"
                // removed, for example "ABC.SMGW" becomes "ABC".
                DeviceId = client.PeerCertificate.GetDN_CommonName().Replace(".SMGW", "");
                if (IsServerMode)
                {
                    // Only server mode marks the connection usable here. Client mode already took
                    // Connected from Connect's return value.
                    Connected = true;
                    OnConnectionFeedback("client authenticated to: " + client.PeerCertificate.GetDN_CommonName() + " " + client.RemoteAddr);
                }
            }
            else
            {
                OnConnectionFeedback("client not authenticated " + client.RemoteAddr);
            }
        }

        /// <summary>
        /// Called when the client is sending out data
        /// </summary>
        /// <param name="_data"></param>
        private void ClientOnSend(String _data)
        {
            // Logged with the default severity, so the level depends on inCode.
            Log("SEND: " + _data);
        }

        /// <summary>
        /// Called when client is receiving data
        /// </summary>
        /// <param name="_data"></param>
        private void ClientOnReceive(String _data)
        {
            // Any data counts as a reply for the timeout, even before the HTTP message is
            // complete.
            StopTLSTimer();
        }

        /// <summary>
        /// Called on client error
        /// </summary>
        /// <param name="_data"></param>
        private void ClientOnError(String _data)
        {
            OnConnectionFeedback(_data);
        }

        private void OnHttpRequest(HttpRequest request)
        {
        }

        private void OnHttpResponse(HttpResponse response)
        {
            String errText = "";
            // Validation problems are shown as a warning, but the response is still stored and
            // handled.
            response.Validate(tlsServer, "", ref errText);
            if (!String.IsNullOrEmpty(errText)) Log("client Error validate HTTP response " + errText + response.content, MessageBoxIcon.Warning);

            // These values replace the request echo stored by DoSendRequest. They are what Log and
            // the subclass see through the In properties.
            inCode = response.code;
            inHeader = response.GetHeader();
            inContent = response.content;
            // Reverses the encoding applied on send. Content that fails to parse is kept
            // unchanged.
            if (DoHtmlCoding)
            {
                if (inContent.StartsWith("<?xml"))
                {
                    try
                    {
                        XmlDocument doc = XmlIO.GetXmlDocumentFromString(inContent);
                        inContent = XmlIO.HtmlDecode(doc);
                    }
                    catch { }
                }
            }
            Log("RECV:\n" + response.ToString());

            

            // The first 401 builds an authorization value from the reply header, the last request
            // line and User and Pass. The request is then resent with that value in its
            // Authorization header.
            if (inCode == "401" && !AuthDone)
            {
                AuthDone = true;
                Authentication auth = new Authentication(inHeader);
                auth.CreateResponseAuthHeader(m_lastRequest, this.User, this.Pass);
                this.AuthValue = auth.ResponseAuthValue;
                DoSendRequest(m_lastRequest, m_lastContent, m_lastDeviceId);
            }
            else
            {
                // Any other reply, or a second 401, ends the exchange and hands the stored reply
                // to the subclass.
                AuthDone = false;
                OnResponse();
            }
        }
        
        private void OnHttpError(String error)
        {
        }

        /// <summary>
        /// Hooks the subclass supplies: countdown updates, completion of a response, and status
        /// text for connection events, errors and timeouts.
        /// </summary>
        public abstract void OnUpdateTimeout(bool _isTimerRunning, int _startValue);

        public abstract void OnResponse();
        public abstract void OnConnectionFeedback(String info);
    }
}
