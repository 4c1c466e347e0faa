using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using ObdeVik;

namespace ObdeVik.Example
{
   /// <summary>
   /// The caller's part of a session: it prints what the library reports.
   /// </summary>
   public class ExampleSession : Tls
   {
      public bool Answered = false;
      
      public ExampleSession(Form _parent) : base(_parent)
      {
      }
      
      public override void OnUpdateTimeout(bool _isTimerRunning, int _startValue)
      {
         Console.WriteLine("timer " + (_isTimerRunning ? "running " + _startValue : "stopped"));
      }
      
      public override void OnResponse()
      {
         Console.WriteLine("code: " + InCode);
         Console.WriteLine("content: " + InContent);
         Answered = true;
      }
      
      public override void OnConnectionFeedback(string info)
      {
         Console.WriteLine(info);
      }
   }
   
   /// <summary>
   /// Starts the library's own TlsServer as the answering device on 127.0.0.1, connects a session
   /// to it, sends one request and prints the answer and the log. Usage: Example.exe [port]
   /// </summary>
   public static class Program
   {
      [STAThread]
      public static int Main(string[] _args)
      {
         string address = "127.0.0.1:" + ((_args.Length > 0) ? _args[0] : "4443");
         string certs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "certs");
         Form form = new Form();
         IntPtr handle = form.Handle;
         
         TlsServer device = new TlsServer(form, true);
         device.Cert = Path.Combine(certs, "gateway.cert.pem");
         device.Key = Path.Combine(certs, "gateway.key.pem");
         device.httpTier.OnHttpRequest += request => device.SendResponse(request.GetRequestId(), "", request.GetDeviceId(), "200",
            "<?xml version=\"1.0\"?><answer>" + request.GetRessource() + "</answer>", "xml", true);
         device.StartServer(address);
         
         ExampleSession session = new ExampleSession(form);
         session.SuppressAllErrorMessage = true;
         session.Timeout = 10000;
         session.Address = address;
         session.tlsServer.Cert = Path.Combine(certs, "headend.cert.pem");
         session.tlsServer.Key = Path.Combine(certs, "headend.key.pem");
         session.DoConnect();
         if(session.Connected)
         {
            Wait(session, () => session.DeviceId != "");
            session.DoSendRequest("POST /meter", "<?xml version=\"1.0\"?><get id=\"7\"/>");
            Wait(session, () => session.Answered);
         }
         Console.WriteLine(session.GetLog());
         session.Deinit();
         device.StopServer();
         return session.Answered ? 0 : 1;
      }
      
      // runs the form's message loop until the condition holds or the session times out
      private static void Wait(ExampleSession _session, Func<bool> _done)
      {
         while(!_done() && !_session.IsTimeout)
         {
            Application.DoEvents();
            Thread.Sleep(10);
         }
      }
   }
}
