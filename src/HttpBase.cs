/*
 * Holds the shared state of an HTTP message that is read piece by piece. The start line goes to
 * the subclass's ProcessFirstLine, each header line to AddHeaderLine, and body text to AddContent
 * until the declared Content-Length is reached. Validate then checks Content-Type and decodes the
 * body in place, with CMS decryption first and gzip or deflate inflation second. Clear resets
 * every field so an instance can be reused.
 */
using System;
using System.Collections.Generic;
using System.Text;
using LibExtensions;

namespace ObdeVik
{
  public abstract class HttpBase
  {
    public string version = "";
    public Dictionary<string, string> headers = new Dictionary<string, string>();
    public string content = "";
    /// <summary>
    /// Expected body length taken from Content-Length. After decoding, it is set to the decoded
    /// length.
    /// </summary>
    public int contentLength = 0;

    public abstract HttpBase Clone();

    public virtual void Clear()
    {
      version = "";
      headers.Clear();
      content = "";
      contentLength = 0;
    }

    public abstract bool ProcessFirstLine(string _line, ref string _error);

    public bool SetVersion(string _version, ref string _error)
    {
      if (_version == "HTTP/1.0" || _version == "HTTP/1.1")
      {
        version = _version;
        return true;
      }
      version = "";
      _error = "unsupported version '" + _version + "'";
      return false;
    }

    public bool AddHeaderLine(string _headerline, ref string _error)
    {
      string[] a;
      string name;
      // Splitting at the first colon only keeps later colons in the value, so "Host: a:80" gives
      // name "Host" and value "a:80". A line without a colon stores an empty value, and a repeated
      // name overwrites the earlier one.
      a = _headerline.Split(new char[] { ':' }, 2);
      name = a[0].TrimStart(new char[] { ' ' }).TrimEnd(new char[] { ' ' });
      string value = "";
      if (a.Length > 1)
      {
        value = a[1].TrimStart(new char[] { ' ' }).TrimEnd(new char[] { ' ' });
      }
      // The header is stored before Content-Length is checked, so an invalid value still stays in
      // headers.
      headers[name] = value;
      if (name == "Content-Length")
      {
        int length;
        if (!Int32.TryParse(value, out length) || length < 0)
        {
          _error = "invalid Content-Length '" + value + "'";
          return false;
        }
        contentLength = length;
      }
      return true;
    }

    public bool AddContent(string _content, ref string _error)
    {
      // Returns true only when the body reaches contentLength, and any surplus is cut off. Example
      // with contentLength 10: "abc" leaves 3 characters and returns false with "incomplete
      // content". Then "defghijklm" makes 13, which is cut to 10 and returns true.
      if (content.Length <= contentLength)
      {
        content = content + _content;
        if (content.Length == contentLength)
        {
          return true;
        }
        else if (content.Length > contentLength)
        {
          content = content.Substring(0, contentLength);
          return true;
        }
      }
      _error = "incomplete content";
      return false;
    }

    public bool Validate(TlsServer _tlsServer, string _Path, ref string _error)
    {
      string type = "";
      headers.TryGetValue("Content-Type", out type);
      // A missing Content-Type leaves type null, which differs from "" and so fails the type
      // check. Only an empty header value skips the check.
      if (content.Length > 0 && type != "")
      {
        if (type != "application/hgp;encap=xml" && type != "application/hgp;encap=txt" && type != "application/hgp;encap=cms")
        {
          _error = "unsupported Content-Type '" + type + "'";
          return false;
        }
        string enc = "";
        headers.TryGetValue("Content-Encoding", out enc);
        if (!DecodeContent(_Path, type, enc, _tlsServer, ref _error))
        {
          return false;
        }
      }
      return true;
    }

    private bool DecodeContent(string _Path, string _contentType, string _encoding, TlsServer _tlsServer, ref string _error)
    {
      if (content.Length > 0)
      {
        if (_contentType != null && _contentType == "application/hgp;encap=cms")
        {
          // content is both the input and the ref output. The string overload turns the input into
          // bytes before decrypting, so the result simply replaces it.
          if (!BC_Helper.CmsDecrypt(content, ref content, _tlsServer.SigCert, _tlsServer.EncCert, _tlsServer.EncKey, ref _error))
          {
            return false;
          }
          contentLength = content.Length;
        }

        //content decoding
        if (_encoding != null && _encoding != "")
        {
          if (_encoding == "gzip")
          {
            content = content.InflateGzip();
            contentLength = content.Length;
          }
          else if (_encoding == "deflate")
          {
            content = content.InflateDeflate();
            contentLength = content.Length;
          }
          else
          {
            _error = "unsupported content encoding='" + _encoding + "'";
            return false;
          }
        }
      }
      return true;
    }

    public string GetContent()
    {
      return content;
    }

    public string GetRequestId()
    {
      string id = "";
      // TryGetValue sets the out value to null when the header is missing, so these getters return
      // null rather than "".
      headers.TryGetValue("Request-ID", out id);
      return id;
    }

    public string GetXcId()
    {
      string xcId = "";
      headers.TryGetValue("x-CID", out xcId);
      return xcId;
    }

    public string GetDeviceId()
    {
      string id = "";
      headers.TryGetValue("Device-ID", out id);
      return id;
    }

    public int GetTransportVersion()
    {
      string version = "0";
      headers.TryGetValue("Transport-Version", out version);
      // A missing header leaves null, which Convert.ToInt16 turns into 0. Non-numeric text throws
      // FormatException, and values outside the Int16 range throw OverflowException.
      return Convert.ToInt16(version);
    }
  }
}
