/*
 * Parses an HTTP status line and holds its code and reason text, on top of the shared header and
 * body handling. It can also write its headers back out as text. Clone and Clear extend the base
 * versions with the two status fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ObdeVik
{
  public class HttpResponse : HttpBase
  {
    public string code = "";
    public string codeTxt = "";

    public string GetHeader()
    {
      StringBuilder text = new StringBuilder();
      // Each header becomes "Name: value" followed by CRLF. No blank line is added to end the
      // header block.
      foreach (string keyword in headers.Keys)
      {
        text.Append(keyword);
        text.Append(": ");
        text.Append(headers[keyword]);
        text.Append("\r\n");
      }
      return text.ToString();
    }

    public override void Clear()
    {
      base.Clear();
      code = "";
      codeTxt = "";
    }

    public override HttpBase Clone()
    {
      HttpResponse myClone = new HttpResponse();
      myClone.code = code;
      myClone.codeTxt = codeTxt;
      myClone.version = version;
      myClone.content = content;
      foreach (var h in headers)
      {
        myClone.headers[h.Key] = h.Value;
      }
      myClone.contentLength = contentLength;
      return myClone;
    }

    public override bool ProcessFirstLine(string _line, ref string _error)
    {
      string rest = _line;
      // Example "HTTP/1.1 404 Not Found": the first space gives the version, the second gives code
      // "404", and the rest, spaces included, becomes "Not Found".
      int i = rest.IndexOf(" ");
      if (i != -1)
      {
        string v = rest.Substring(0, i);
        if (SetVersion(v, ref _error))
        {
          rest = rest.Substring(i + 1);
          i = rest.IndexOf(" ");
          // A line with no second space, such as "HTTP/1.1 200", returns false without setting
          // _error.
          if (i != -1)
          {
            string c = rest.Substring(0, i);
            if (SetCode(c, ref _error))
            {
              rest = rest.Substring(i + 1);
              string t = rest;
              if (SetCodeText(t, ref _error))
              {
                return true;
              }
            }
          }
        }
      }
      return false;
    }

    public bool SetCode(string _code, ref string _error)
    {
      // The code is stored as text, with no check that it is numeric.
      code = _code;
      return true;
    }

    public bool SetCodeText(string _codeTxt, ref string _error)
    {
      codeTxt = _codeTxt;
      return true;
    }

    public override string ToString()
    {
      StringBuilder r = new StringBuilder();
      r.Append("Version: ");
      r.Append(version);
      r.Append("\r\n");
      r.Append("Code:    ");
      r.Append(code);
      r.Append("\r\n");
      r.Append("CodeText:");
      r.Append(codeTxt);
      r.Append("\r\n");
      r.Append("Headers: ");
      foreach (KeyValuePair<string, string> item in headers)
      {
        r.Append(item.Key);
        r.Append("=");
        r.Append(item.Value);
        r.Append(", ");
      }
      r.Append("\r\n");
      r.Append("Content: ");
      r.Append(content);
      r.Append("\r\n");
      return r.ToString();
    }
  }
}
