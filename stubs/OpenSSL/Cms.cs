// Stand-in for the OpenSSL binding that the library is written against (it can't be had here).
// CMS decryption and signature check through BouncyCastle.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace OpenSSL
{
   public class Cms
   {
      // enveloped data -> signed data -> content; null with _errors set on any failure
      public byte[] Decrypt(byte[] _data, byte[] _encCertDer, byte[] _encKeyDer, byte[] _sigCertDer, ref string _errors)
      {
         try
         {
            X509CertificateParser parser = new X509CertificateParser();
            X509Certificate encCert = parser.ReadCertificate(_encCertDer);
            X509Certificate sigCert = parser.ReadCertificate(_sigCertDer);
            RecipientID recipientId = new RecipientID();
            recipientId.Issuer = encCert.IssuerDN;
            recipientId.SerialNumber = encCert.SerialNumber;
            RecipientInformation recipient = new CmsEnvelopedData(_data).GetRecipientInfos().GetFirstRecipient(recipientId);
            if(recipient == null)
            {
               _errors = "CMS: no recipient for the encryption certificate";
               return null;
            }
            CmsSignedData signedData = new CmsSignedData(recipient.GetContent(PrivateKeyFactory.CreateKey(_encKeyDer)));
            IList<SignerInformation> signers = signedData.GetSignerInfos().GetSigners();
            if(signers.Count == 0 || !signers.All(s => s.Verify(sigCert)))
            {
               _errors = "CMS: not signed by the signature certificate";
               return null;
            }
            MemoryStream content = new MemoryStream();
            signedData.SignedContent.Write(content);
            return content.ToArray();
         }
         catch(Exception ex)
         {
            _errors = "CMS: " + ex.Message;
            return null;
         }
      }
   }
}
