// Stand-in for the OpenSSL binding that the library is written against (it can't be had here).
// One TLS 1.2 connection with client certificate, through BouncyCastle's TLS.
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Org.BouncyCastle.Tls;

namespace OpenSSL
{
   public class TlsClient
   {
      public delegate void ReadDelegate(TlsClient client, byte[] data);
      public event ReadDelegate OnRead;
      
      public delegate void CloseDelegate(TlsClient client);
      public event CloseDelegate OnClose;
      
      private TcpClient tcp = null;
      private TlsProtocol protocol = null;
      private PemCredentials credentials = null;
      private int closed = 0;
      
      public PeerCertificate PeerCertificate { get; private set; }
      public string RemoteAddr { get; private set; }
      
      public TlsClient()
      {
      }
      
      // an accepted TCP connection, before its server handshake
      internal TlsClient(TcpClient _tcp)
      {
         tcp = _tcp;
         RemoteAddr = tcp.Client.RemoteEndPoint.ToString();
      }
      
      public int InitPemFile(string _cipher, string _certFile, string _keyFile)
      {
         credentials = PemCredentials.Load(_cipher, _certFile, _keyFile);
         return (credentials != null) ? 1 : 0;
      }
      
      // TCP connect and client handshake; 1 on success
      public int Connect(string _addr)
      {
         if(credentials == null) { return 0; }
         try
         {
            tcp = new TcpClient();
            tcp.Connect(Helper.ParseAddr(_addr));
            RemoteAddr = tcp.Client.RemoteEndPoint.ToString();
            TlsClientProtocol client = new TlsClientProtocol(tcp.GetStream());
            client.Connect(new ClientPeer(this));
            protocol = client;
            return 1;
         }
         catch
         {
            tcp.Close();
            return 0;
         }
      }
      
      // server handshake that requires the peer's certificate
      internal bool Accept(PemCredentials _credentials)
      {
         try
         {
            TlsServerProtocol server = new TlsServerProtocol(tcp.GetStream());
            server.Accept(new ServerPeer(this, _credentials));
            protocol = server;
            return true;
         }
         catch
         {
            Close();
            return false;
         }
      }
      
      public void Write(byte[] _data)
      {
         try
         {
            protocol.Stream.Write(_data, 0, _data.Length);
         }
         catch
         {
            Close();
         }
      }
      
      // reads one chunk in the background; the end of the stream closes the connection
      public void BeginRead()
      {
         Task.Run(() =>
         {
            byte[] buffer = new byte[16384];
            int n = 0;
            try
            {
               n = protocol.Stream.Read(buffer, 0, buffer.Length);
            }
            catch
            {
            }
            if(n > 0)
            {
               byte[] data = new byte[n];
               Array.Copy(buffer, data, n);
               if(OnRead != null) { OnRead(this, data); }
            }
            else
            {
               Close();
            }
         });
      }
      
      // ends the connection; OnClose is raised once, whichever side ends it
      public void Close()
      {
         if(Interlocked.Exchange(ref closed, 1) == 1) { return; }
         try
         {
            if(protocol != null) { protocol.Close(); }
         }
         catch
         {
         }
         if(tcp != null) { tcp.Close(); }
         if(OnClose != null) { OnClose(this); }
      }
      
      private void SetPeer(Certificate _certificate)
      {
         if(_certificate == null || _certificate.IsEmpty)
         {
            throw new TlsFatalAlert(AlertDescription.handshake_failure);
         }
         PeerCertificate = new PeerCertificate(_certificate.GetCertificateAt(0).GetEncoded());
      }
      
      private class ClientPeer : DefaultTlsClient, TlsAuthentication
      {
         private TlsClient owner;
         
         public ClientPeer(TlsClient _owner) : base(Helper.Crypto)
         {
            owner = _owner;
         }
         
         protected override ProtocolVersion[] GetSupportedVersions() { return ProtocolVersion.TLSv12.Only(); }
         protected override int[] GetSupportedCipherSuites() { return owner.credentials.CipherSuites; }
         public override TlsAuthentication GetAuthentication() { return this; }
         
         public void NotifyServerCertificate(TlsServerCertificate _serverCertificate)
         {
            owner.SetPeer(_serverCertificate.Certificate);
         }
         
         public TlsCredentials GetClientCredentials(CertificateRequest _certificateRequest)
         {
            return owner.credentials.Signer(m_context);
         }
      }
      
      private class ServerPeer : DefaultTlsServer
      {
         private TlsClient owner;
         private PemCredentials credentials;
         
         public ServerPeer(TlsClient _owner, PemCredentials _credentials) : base(Helper.Crypto)
         {
            owner = _owner;
            credentials = _credentials;
         }
         
         protected override ProtocolVersion[] GetSupportedVersions() { return ProtocolVersion.TLSv12.Only(); }
         protected override int[] GetSupportedCipherSuites() { return credentials.CipherSuites; }
         protected override TlsCredentialedSigner GetECDsaSignerCredentials() { return credentials.Signer(m_context); }
         
         public override CertificateRequest GetCertificateRequest()
         {
            return new CertificateRequest(new short[] { ClientCertificateType.ecdsa_sign },
               TlsUtilities.GetDefaultSupportedSignatureAlgorithms(m_context), null);
         }
         
         public override void NotifyClientCertificate(Certificate _clientCertificate)
         {
            owner.SetPeer(_clientCertificate);
         }
      }
   }
}
