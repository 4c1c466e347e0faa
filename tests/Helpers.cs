using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using ObdeVik;
using Xunit;

// Forms and their message loops are driven from one test at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObdeVik.Tests
{
   /// <summary>
   /// The caller's part: a Tls subclass that records what the library reports.
   /// </summary>
   public class TestTls : Tls
   {
      public List<string> Feedback = new List<string>();
      public List<int> TimeoutUpdates = new List<int>();
      public int Responses = 0;
      
      public TestTls(Form _parent) : base(_parent)
      {
         SuppressAllErrorMessage = true;
      }
      
      public override void OnUpdateTimeout(bool _isTimerRunning, int _startValue) { TimeoutUpdates.Add(_startValue); }
      public override void OnResponse() { Responses++; }
      public override void OnConnectionFeedback(string info) { Feedback.Add(info); }
   }
   
   /// <summary>
   /// A form with a message loop, the answering device (TlsServer with the gateway certificate)
   /// listening on 127.0.0.1, and a client session (TestTls with the head-end certificate).
   /// </summary>
   public class Session : IDisposable
   {
      public Form Form = new Form();
      public TlsServer Device;
      public TestTls Tls;
      public string Address;
      public List<HttpRequest> Requests = new List<HttpRequest>();
      
      public Session(bool _connect = true)
      {
         IntPtr handle = Form.Handle;
         Address = "127.0.0.1:" + FreePort();
         Device = new TlsServer(Form, true);
         Device.Cert = Cert("gateway.cert.pem");
         Device.Key = Cert("gateway.key.pem");
         Device.httpTier.OnHttpRequest += r => Requests.Add(r);
         Device.StartServer(Address);
         Tls = NewTls(Address);
         if(_connect)
         {
            Tls.DoConnect();
            Assert.True(Pump(() => Tls.Feedback.Count > 0));
         }
      }
      
      public TestTls NewTls(string _address)
      {
         TestTls tls = new TestTls(Form);
         tls.Address = _address;
         tls.tlsServer.Cert = Cert("headend.cert.pem");
         tls.tlsServer.Key = Cert("headend.key.pem");
         return tls;
      }
      
      public static string Cert(string _name)
      {
         return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "certs", _name);
      }
      
      public static int FreePort()
      {
         TcpListener l = new TcpListener(IPAddress.Loopback, 0);
         l.Start();
         int port = ((IPEndPoint)l.LocalEndpoint).Port;
         l.Stop();
         return port;
      }
      
      // runs the form's message loop until the condition holds, at most 10 s
      public static bool Pump(Func<bool> _done)
      {
         Stopwatch sw = Stopwatch.StartNew();
         while(!_done() && sw.ElapsedMilliseconds < 10000)
         {
            Application.DoEvents();
            Thread.Sleep(10);
         }
         return _done();
      }
      
      public void Dispose()
      {
         if(Tls.tlsServer != null) { Tls.Deinit(); }
         Device.Disconnect();
         Device.StopServer();
         Form.Dispose();
      }
   }
}
