/*
 * Parses a Digest challenge out of raw response header text and builds the matching Authorization
 * value. The constructor finds the challenge line and passes it to StartAuthentication, which
 * stores the scheme word in authMethod and each key="value" pair in parsedRequestAuthHeader.
 * CreateResponseAuthHeader later reads that dictionary, hashes the credentials and leaves the
 * result in ResponseAuthValue. If the header has no usable challenge, the dictionary stays empty
 * and no response value is built.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ObdeVik
{
    class Authentication
    {
        /// <summary>
        /// Scheme word before the first space of the challenge. CreateResponseAuthHeader only goes
        /// on when it is exactly "Digest".
        /// </summary>
        private string authMethod;
        private string responseAuthValue;

        /// <summary>
        /// Stays null until CreateResponseAuthHeader gets through all its checks; when any check
        /// fails, the previous value is kept.
        /// </summary>
        public string ResponseAuthValue
        {
            get { return responseAuthValue; }
            private set { responseAuthValue = value; }
        }

        /// <summary>
        /// Challenge parameters by name, with quotes removed. Keys are case-sensitive, so the later
        /// lookups of "algorithm", "realm", "nonce" and "nc" match only those exact spellings.
        /// </summary>
        private Dictionary<string, string> parsedRequestAuthHeader = new Dictionary<string, string>();

        public Authentication(string header)
        {
            // "Digest" must appear after the first character of the header text. Only the text from
            // there to the end of its line is parsed.
            int wwwAuthenticateIndex = header.IndexOf("Digest");

            if (wwwAuthenticateIndex > 0)
            {
                string authHeaderValue = header.Substring(wwwAuthenticateIndex);
                // The challenge text must end with CRLF. Without one, IndexOf returns -1 and
                // Substring(0, -1) throws ArgumentOutOfRangeException.
                int substringend = authHeaderValue.IndexOf("\r\n");
                authHeaderValue = authHeaderValue.Substring(0, substringend);
                StartAuthentication(authHeaderValue);
            }
        }

        /// <summary>
        /// Example: 'Digest realm="r",nonce="n"' sets authMethod to "Digest" and stores realm=r. It
        /// then strips the closing quote and comma to reach 'nonce="n"' and stores nonce=n. It
        /// returns once only the final quote (length 1) is left.
        /// </summary>
        private void StartAuthentication(string authHeaderValue)
        {
            parsedRequestAuthHeader.Clear();
            string key;
            string value;

            int authMethodIndex = 0;
            // Without a space, the whole text is parsed as parameters and authMethod keeps its
            // earlier value, which is null on a new object.
            int authMethodIndex_end = authHeaderValue.IndexOf(' ');
            if (authMethodIndex_end != -1)
            {
                authMethod = authHeaderValue.Substring(authMethodIndex, authMethodIndex_end - authMethodIndex);
                authHeaderValue = authHeaderValue.Substring(authMethodIndex_end);
                authHeaderValue = authHeaderValue.TrimStart(' ');
            }

            authMethodIndex = 0;

            while (true)
            {
                // The key is everything before the next '=', with no trimming. If no '=' is left,
                // parsing ends.
                authMethodIndex_end = authHeaderValue.IndexOf('=');
                if (authMethodIndex_end == -1)
                    return;
                key = authHeaderValue.Substring(authMethodIndex, authMethodIndex_end - authMethodIndex);
                authHeaderValue = authHeaderValue.Substring(authMethodIndex_end);
                if (authHeaderValue[0] == '=')
                {
                    authHeaderValue = authHeaderValue.Substring(1, authHeaderValue.Length - 1);
                    int firstc = authHeaderValue.IndexOf("\"");
                    firstc++;
                    int secondc = authHeaderValue.IndexOf("\"", firstc);
                    if ((firstc != -1) && (secondc != -1)
                        && (secondc < authHeaderValue.Length))
                    {
                        // The value is the text between the first two quotes after '='. The
                        // remaining text restarts at the closing quote.
                        value = authHeaderValue.Substring(firstc, secondc - firstc);
                        authHeaderValue = authHeaderValue.Substring(secondc, authHeaderValue.Length - secondc);
                        // Dictionary.Add throws ArgumentException when the same key appears twice.
                        parsedRequestAuthHeader.Add(key, value);
                        // Two or fewer characters left, normally just the closing quote, means the
                        // last pair has been read.
                        if (authHeaderValue.Length > 2)
                        {
                            if ((authHeaderValue[0] == '"') &&
                                (authHeaderValue[1] == ','))
                            {
                                authHeaderValue = authHeaderValue.Substring(2, authHeaderValue.Length - 2);
                                authMethodIndex = 0;
                            }
                        }
                        else
                        {
                            return;
                        }
                    }
                    else
                    {
                        return;
                    }
                }
            }
        }

        public void CreateResponseAuthHeader(string uri, string user, string password)
        {
            string algorithm = "";

            // Nothing is built unless the algorithm is "md5" or "sha256" in exactly that lower
            // case, the scheme is Digest, and realm and nonce are present.
            if (parsedRequestAuthHeader.TryGetValue("algorithm", out algorithm))
                if (authMethod == "Digest")
                {
                    System.Security.Cryptography.HashAlgorithm hashAlgo = null;
                    if (algorithm == "md5")
                        hashAlgo = new System.Security.Cryptography.MD5CryptoServiceProvider();
                    else if (algorithm == "sha256")
                        hashAlgo = new System.Security.Cryptography.SHA256CryptoServiceProvider();
                    else
                        return;

                    string realm = "";
                    if (parsedRequestAuthHeader.TryGetValue("realm", out realm))
                    {
                        // BitConverter gives text like "AB-CD", so the dashes are removed and the
                        // letters lowered to get plain lowercase hex.
                        string hash1 =
                            System.BitConverter.ToString(hashAlgo.ComputeHash(Encoding.ASCII.GetBytes(user + ":" + realm + ":" + password)))
                            .Replace("-", "").ToLower();

                        // uri must be a method and a URL separated by exactly one space, e.g. "GET
                        // /path". Any other shape builds nothing.
                        var parameter = uri.Split(' ');
                        if (parameter.Length == 2)
                        {
                            var method = parameter[0];
                            var url = parameter[1];

                            string hash2 = System.BitConverter.ToString(hashAlgo.ComputeHash(Encoding.ASCII.GetBytes(method + ":" + url)))
                                .Replace("-", "").ToLower();
                            string nonce = "";
                            if (parsedRequestAuthHeader.TryGetValue("nonce", out nonce))
                            {
                                System.Security.Cryptography.RandomNumberGenerator rnd = System.Security.Cryptography.RandomNumberGenerator.Create();
                                byte[] array = new byte[16];
                                rnd.GetBytes(array);
                                int nc_num = 1;
                                string nc = "";
                                // nc from the challenge is read as hex and incremented, e.g.
                                // "00000001" gives 2. If nc is absent, the count stays 1. If it
                                // can't be parsed, TryParse sets the count to 0.
                                if (parsedRequestAuthHeader.TryGetValue("nc", out nc))
                                    if (Int32.TryParse(nc, System.Globalization.NumberStyles.HexNumber, null, out nc_num))
                                        nc_num++;

                                // The count is written as 8 hex digits, so 1 becomes "00000001".
                                nc = nc_num.ToString("x8");

                                string cnonce = System.BitConverter.ToString(array).Replace("-", "").ToLower();
                                string qop = "auth";
                                // response hashes hash1:nonce:nc:cnonce:auth:hash2 with the same
                                // algorithm, and every part is lowercase hex.
                                string response =
                                    System.BitConverter.ToString(
                                        hashAlgo.ComputeHash(
                                            Encoding.ASCII.GetBytes(
                                                hash1 + ":" + nonce + ":" + nc + ":" + cnonce + ":" + qop + ":" + hash2)))
                                        .Replace("-", "").ToLower();



                                // Only the URL part of uri is sent as the uri parameter; the
                                // method enters only through hash2.
                                ResponseAuthValue = authMethod + " username=\"" + user + "\",realm=\"" + realm + "\",nonce=\"" + nonce +
                                             "\",uri=\"" + url + "\",qop=\"" + qop + "\",nc=\"" + nc + "\",cnonce=\"" + cnonce +
                                             "\",response=\"" + response + "\"";
                            }
                        }
                    }
                }
        }
    }
}
