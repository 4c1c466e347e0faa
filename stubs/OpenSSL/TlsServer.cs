// Stand-in for the OpenSSL binding that the library is written against (it can't be had here).
// A TLS 1.2 listener that requires client certificates, through BouncyCastle's TLS.
using System.Net.Sockets;
using System.Threading;

namespace OpenSSL
{
   public class TlsServer
   {
      public delegate void ClientDelegate(TlsClient client);
      // TCP connection accepted
      public event ClientDelegate OnConnect;
      // TLS handshake done
      public event ClientDelegate OnAccept;
      
      private PemCredentials credentials = null;
      private TcpListener listener = null;
      
      public int Init(string _cipher, string _certFile, string _keyFile)
      {
         credentials = PemCredentials.Load(_cipher, _certFile, _keyFile);
         return (credentials != null) ? 1 : 0;
      }
      
      // listens on "host:port" in the background
      public void Start(string _listenAddr)
      {
         TcpListener tcpListener = new TcpListener(Helper.ParseAddr(_listenAddr));
         tcpListener.Start();
         listener = tcpListener;
         new Thread(() => AcceptLoop(tcpListener)) { IsBackground = true }.Start();
      }
      
      public void Stop()
      {
         if(listener != null)
         {
            listener.Stop();
            listener = null;
         }
      }
      
      private void AcceptLoop(TcpListener _listener)
      {
         try
         {
            while(true)
            {
               TlsClient client = new TlsClient(_listener.AcceptTcpClient());
               if(OnConnect != null) { OnConnect(client); }
               ThreadPool.QueueUserWorkItem(_ =>
               {
                  if(client.Accept(credentials) && OnAccept != null) { OnAccept(client); }
               });
            }
         }
         catch(SocketException)
         {
            // Stop ends the loop
         }
      }
   }
}
