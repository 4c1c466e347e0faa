using System;
using System.Windows.Forms;

namespace ObdeVik
{
    /// <summary>
    /// Incremental HTTP parser fed with decrypted TLS text; state 0 reads the start line, 1 reads
    /// headers, 2 reads the body. Parsed messages are raised as events on the UI thread of the
    /// parent form.
    /// </summary>
    public class HttpTier
    {
        // Event delegates 
        public delegate void HttpRequestDelegate(HttpRequest request);
        public delegate void HttpResponseDelegate(HttpResponse response);
        public delegate void HttpErrorDelegate(string error);

        // Events 
        public event HttpRequestDelegate OnHttpRequest;
        public event HttpResponseDelegate OnHttpResponse;
        public event HttpErrorDelegate OnHttpError;

        /// <summary>
        /// Sent as the Transport-Version header on every outgoing request built by Tls.
        /// </summary>
        static public int GetTransportVersion() { return 1; }

        HttpBase req_res = null;
        string recvdata = "";
        Form parent = null;
        /// <summary>
        /// Parser state: 0 start line, 1 header lines, 2 content.
        /// </summary>
        int state;

        public HttpTier(Form _parent)
        {
            parent = _parent;
            Reset();
        }

        /// <summary>
        /// Når man modtager bytes fra TLS, skal denne metode kaldes med bytes som brugeren har modtaget.
        /// </summary>
        /// <param name="s">Læst data der modtages fra TLS</param>
        public void RawIn(string s)
        {
            // Data may arrive split at any point, so it is appended and the parser only consumes
            // complete CRLF-terminated lines.
            recvdata += s;
            ProcessData();
        }

        /// <summary>
        /// Denne metode kaldes når vi er færdige med enten at sammensætte en ny HTTP request, eller en ny HTTP response.
        /// Hvis resultatet er godt, udløser vi en hændelse, og hvis det er dårligt, så udløser vi en hændelse
        /// for en fejl.
        /// </summary>
        /// <param name="_success">Om HTTP'en er korrekt</param>
        /// <param name="_indic">Fejlbesked i tilfælde af at HTTP'en ikke er korrekt</param>
        void Finish(bool _success, string _indic)
        {
            // The buffer is cleared before the events run, so any bytes received after a complete
            // message in the same chunk are dropped.
            state = 0;
            recvdata = "";
            if (req_res != null)
            {
                // The event gets a clone because Reset below clears the original before the queued
                // BeginInvoke delegate runs.
                HttpBase reqresCopy = req_res.Clone();
                if (_success)
                {
                    if (req_res.GetType() == typeof(HttpRequest))
                    {
                        if (OnHttpRequest != null)
                        {
                            HttpRequest req = (HttpRequest)reqresCopy;
                            // BeginInvoke queues the handler on the form's thread and returns at
                            // once, so the handler runs after this method and Reset have finished.
                            parent.BeginInvoke((MethodInvoker)delegate() { OnHttpRequest(req); });
                        }
                    }
                    if (req_res.GetType() == typeof(HttpResponse))
                    {
                        if (OnHttpResponse != null)
                        {
                            HttpResponse resp = (HttpResponse)reqresCopy;
                            parent.BeginInvoke((MethodInvoker)delegate() { OnHttpResponse(resp); });
                        }
                    }
                }
                else
                {
                    if (OnHttpError != null)
                    {
                        parent.BeginInvoke((MethodInvoker)delegate() { OnHttpError(_indic); });
                    }
                }
                // Reset runs only when a message object exists; Finish with no message object
                // leaves req_res untouched.
                Reset();
            }
        }

        /// <summary>
        /// Denne metode rydder op inden vi starter forfra med analysen af en request/response
        /// </summary>
        public void Reset()
        {
            state = 0;
            recvdata = "";
            if (req_res != null) req_res.Clear();
            req_res = null; 
        }

        /// <summary>
        /// Denne metode kaldes med forudsætning af at der er noget i (recvdata) buffer.
        /// Meningen med metoden er at den analysere buffer for Request/Response tegn. Den felterer
        /// også roter alt post der endnu ikke er parset helt.
        /// </summary>
        void ProcessData()
        {
            // Also stops the recursion once every buffered line has been consumed.
            if (recvdata.Length == 0) return;
            int n;
            switch (state)
            {
                /*
                 * Modtagelse af førstelinien (requesten eller responset)
                 */ 
                case 0:
                    // Without a full line nothing happens and the parser waits for more data.
                    n = recvdata.IndexOf("\r\n");
                    if (n != -1)
                    {
                        string ss = recvdata.Substring(0, n);
                        string errText = "";
                        // Ordinal match: a start line beginning with "HTTP/" is a status line;
                        // anything else is treated as a request line.
                        if (ss.StartsWith("HTTP/", StringComparison.Ordinal))
                        {
                            req_res = new HttpResponse();
                        }
                        else
                        {
                            req_res = new HttpRequest();
                        }
                        if (req_res.ProcessFirstLine(ss, ref errText))
                        {
                            recvdata = recvdata.Substring(n + 2);
                            state++;
                            // Recurses to parse any header lines already present in the buffer.
                            ProcessData();
                        }
                        else
                        {
                            Finish(false, "invalid HTTP '" + ss + "' (" + errText + ")");
                        }
                    }
                    break;

                /*
                 * Modtagelse af linier af typen header: value
                 */
                case 1:
                    n = recvdata.IndexOf("\r\n");
                    // An empty line (CRLF at position 0) ends the header block.
                    if (n == 0)
                    {
                        recvdata = recvdata.Substring(2);
                        // With no buffered body and a zero content length the message is complete;
                        // otherwise state 2 handles the body, even if it has not arrived yet.
                        if (recvdata.Length == 0 && req_res.contentLength == 0)
                        {
                            Finish(true, "");
                        }
                        else
                        {
                            state++;
                            ProcessData();
                        }
                    }
                    else if (n != -1)
                    {
                        string ss = recvdata.Substring(0, n);
                        string errText = "";
                        if (req_res.AddHeaderLine(ss, ref errText))
                        {
                            recvdata = recvdata.Substring(n + 2);
                            ProcessData();
                        }
                        else
                        {
                            Finish(false, "invalid HTTP header '" + ss + "' (" + errText + ")");
                        }
                    }
                    break;

                /*
                 * Hele indholdet læses på engang
                 */
                case 2:
                    // The whole buffer is handed to AddContent, which decides whether the body is
                    // complete.
                    string s = recvdata;
                    recvdata = "";
                    string errTxt = "";
                    if (req_res.AddContent(s, ref errTxt))
                    {
                        Finish(true, "");
                    }
                    else
                    {
                        // A failed AddContent with empty input is reported as an error; with
                        // non-empty input it is left waiting for more data, while the buffer has
                        // already been emptied.
                        if (s == "")
                        {
                            Finish(false, "invalid HTTP content '" + s + "' (" + errTxt + ")");
                        }
                    }
                    break;
            }
        }
    }
}
