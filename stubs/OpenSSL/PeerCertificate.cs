// Stand-in for the OpenSSL binding that the library is written against (it can't be had here).
// The certificate the other end of a TLS connection presented, read through BouncyCastle.
using System.Collections.Generic;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;

namespace OpenSSL
{
   public class PeerCertificate
   {
      private X509Certificate cert;
      
      public PeerCertificate(byte[] _der)
      {
         cert = new X509CertificateParser().ReadCertificate(_der);
      }
      
      public string GetDN_CommonName()
      {
         return GetDN(X509Name.CN);
      }
      
      // the subject's serialNumber attribute (2.5.4.5), not the certificate's serial
      public string GetDN_SerialNumber()
      {
         return GetDN(X509Name.SerialNumber);
      }
      
      private string GetDN(DerObjectIdentifier _oid)
      {
         IList<string> values = cert.SubjectDN.GetValueList(_oid);
         return (values.Count > 0) ? values[0] : "";
      }
   }
}
