// Stand-in for the OpenSSL binding that the library is written against (it can't be had here).
// Byte and PEM helpers shared by the stand-in's TLS classes, through BouncyCastle.
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tls;
using Org.BouncyCastle.Tls.Crypto;
using Org.BouncyCastle.Tls.Crypto.Impl.BC;

namespace OpenSSL
{
   public static class Helper
   {
      // OpenSSL cipher names the stand-in offers, with their TLS 1.2 suite
      internal static readonly Dictionary<string, int> CipherSuitesByName = new Dictionary<string, int>
      {
         { "ECDHE-ECDSA-AES256-SHA384", CipherSuite.TLS_ECDHE_ECDSA_WITH_AES_256_CBC_SHA384 }
      };
      
      internal static readonly BcTlsCrypto Crypto = new BcTlsCrypto(new SecureRandom());
      
      // Windows-1252, one character per byte
      public static string ByteArrayToString(byte[] _data)
      {
         return Encoding.GetEncoding(1252).GetString(_data);
      }
      
      internal static IPEndPoint ParseAddr(string _addr)
      {
         int i = _addr.LastIndexOf(':');
         return new IPEndPoint(Dns.GetHostAddresses(_addr.Substring(0, i))[0], int.Parse(_addr.Substring(i + 1)));
      }
      
      internal static object ReadPem(string _file)
      {
         using(TextReader reader = File.OpenText(_file))
         {
            return new PemReader(reader).ReadObject();
         }
      }
   }
   
   /// <summary>
   /// Cipher suite, certificate and private key of one end, loaded from PEM files.
   /// </summary>
   internal class PemCredentials
   {
      public int[] CipherSuites;
      public Certificate Certificate;
      public AsymmetricKeyParameter Key;
      
      // null when the cipher is unknown or a file can't be read
      public static PemCredentials Load(string _cipher, string _certFile, string _keyFile)
      {
         int suite;
         if(_cipher == null || !Helper.CipherSuitesByName.TryGetValue(_cipher, out suite)) { return null; }
         try
         {
            Org.BouncyCastle.X509.X509Certificate cert = (Org.BouncyCastle.X509.X509Certificate)Helper.ReadPem(_certFile);
            object key = Helper.ReadPem(_keyFile);
            PemCredentials cred = new PemCredentials();
            cred.CipherSuites = new int[] { suite };
            cred.Certificate = new Certificate(new TlsCertificate[] { Helper.Crypto.CreateCertificate(cert.GetEncoded()) });
            cred.Key = (key is AsymmetricCipherKeyPair) ? ((AsymmetricCipherKeyPair)key).Private : (AsymmetricKeyParameter)key;
            return cred;
         }
         catch
         {
            return null;
         }
      }
      
      public TlsCredentialedSigner Signer(TlsContext _context)
      {
         return new BcDefaultTlsCredentialedSigner(new TlsCryptoParameters(_context), Helper.Crypto, Key, Certificate,
            SignatureAndHashAlgorithm.GetInstance(HashAlgorithm.sha256, SignatureAlgorithm.ecdsa));
      }
   }
}
