/*
 * Parses an HTTP request start line into method, resource and query parameters, on top of the
 * shared header and body handling. ProcessFirstLine splits the line from both ends and fills each
 * part through its setter, returning false as soon as one fails. The other methods read these
 * parts back or format them for display. Clone copies every field into new dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ObdeVik
{
  public class HttpRequest : HttpBase
  {
    private string methode = "";
    private string ressource = "";
    private Dictionary<string, string> queries = new Dictionary<string, string>();

    public override void Clear()
    {
      base.Clear();
      methode = "";
      ressource = "";
      queries.Clear();
    }

    public override HttpBase Clone()
    {
      // New dictionaries are filled, so later header or query changes on either object don't
      // affect the other.
      HttpRequest myClone = new HttpRequest();
      myClone.methode = methode;
      myClone.ressource = ressource;
      foreach (var q in queries)
      {
        myClone.queries[q.Key] = q.Value;
      }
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
      // Example "GET /a/b?x=1&y=2 HTTP/1.1": the last space gives the version, the first '?' cuts
      // off "x=1&y=2", and the first remaining space splits method "GET" from resource "/a/b".
      int i = rest.LastIndexOf(" ");
      if (i != -1)
      {
        string v = rest.Substring(i + 1);
        if (SetVersion(v, ref _error))
        {
          rest = rest.Substring(0, i);
          i = rest.IndexOf("?");
          if (i != -1)
          {
            if (!SetQueries(rest.Substring(i + 1), ref _error))
              return false;
            rest = rest.Substring(0, i);
          }
          // If no space is left before the resource, the line is rejected with false. Only version
          // and method failures set _error.
          i = rest.IndexOf(" ");
          if (i != -1)
          {
            string m = rest.Substring(0, i);
            if (SetMethode(m, ref _error))
            {
              string u = rest.Substring(i + 1);
              return SetRessource(u, ref _error);
            }
          }
        }
      }
      return false;
    }

    public string GetMethode()
    {
      return methode;
    }

    public bool SetMethode(string _methode, ref string _error)
    {
      // Only these three methods are accepted, and the comparison is case-sensitive.
      if (_methode == "GET" || _methode == "POST" || _methode == "DELETE")
      {
        methode = _methode;
        return true;
      }
      methode = "";
      _error = "unsupported methode '" + _methode + "'";
      return false;
    }

    public bool SetRessource(string _ressource, ref string _error)
    {
      ressource = _ressource;
      return true;
    }

    public string GetRessource()
    {
      return ressource;
    }


    //--- Queries ---------------------
    public bool SetQueries(string _queries, ref string _error)
    {
      queries.Clear();
      // Pairs without exactly one '=' are dropped, such as "flag" or "a=b=c". A repeated name
      // keeps its last value, and nothing is URL-decoded.
      string[] q1 = _queries.Split(new char[] { '&' });
      foreach (var q in q1)
      {
        string[] q2 = q.Split(new char[] { '=' });
        if (q2.Length == 2)
        {
          queries[q2[0]] = q2[1];
        }
      }
      return true;
    }

    public Dictionary<string, string> GetQueries()
    {
      // Returns the live dictionary, so changes made by the caller alter this request's queries.
      return queries;
    }

    public string GetQuery()
    {
      // Formats the pairs as "x=1;y=2;", with a trailing semicolon. With no queries, the result is
      // empty text.
      StringBuilder r = new StringBuilder();
      foreach (KeyValuePair<string, string> item in queries)
      {
        r.Append(item.Key);
        r.Append("=");
        r.Append(item.Value);
        r.Append(";");
      }
      return r.ToString();
    }

    public bool GetQuery(string _name, out string _value)
    {
      return queries.TryGetValue(_name, out _value);
    }
    //--- END Queries ---------------------
    public override string ToString()
    {
      StringBuilder r = new StringBuilder();
      r.Append("Methode:  ");
      r.Append(methode);
      r.Append("\r\n");
      r.Append("Ressource:");
      r.Append(ressource);
      r.Append("\r\n");
      r.Append("Queries:  ");
      foreach (KeyValuePair<string, string> item in queries)
      {
        r.Append(item.Key);
        r.Append("=");
        r.Append(item.Value);
        r.Append(", ");
      }
      r.Append("\r\n");
      r.Append("Version:  ");
      r.Append(version);
      r.Append("\r\n");
      r.Append("Headers:  ");
      foreach (KeyValuePair<string, string> item in headers)
      {
        r.Append(item.Key);
        r.Append("=");
        r.Append(item.Value);
        r.Append("; ");
      }
      r.Append("\r\n");
      r.Append("Content[");
      r.Append(content.Length);
      r.Append("]:  ");
      r.Append(content);
      r.Append("\r\n");
      return r.ToString();
    }
  }
}
