/*
 * Uses BouncyCastle and an OpenSSL CMS wrapper to read PEM certificates and decrypt CMS data. The
 * string CmsDecrypt converts its input with AsBytes1252 and hands it to the byte overload. That
 * overload loads the encryption certificate, the signing certificate and the key file from disk,
 * converts them to DER bytes and calls OpenSSL.Cms.Decrypt. Errors reach the caller either through
 * _error or as message boxes.
 */
using System;
using System.IO;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Pkcs;
using LibExtensions;

namespace ObdeVik
{
  public class BC_Helper
  {
    //--- in Memory ---------------------
    public static X509Certificate CertificateFromPemFile(string file)
    {
      // Any failure while reading or casting is shown in a message box, and null is returned
      // instead of an exception.
      try
      {
        TextReader textReader = new StreamReader(file);
        PemReader pRead = new PemReader(textReader);
        X509Certificate cert = (X509Certificate)pRead.ReadObject();
        textReader.Close();
        textReader.Dispose();
        return cert;
      }
      catch (Exception ex)
      {
        System.Windows.Forms.MessageBox.Show(ex.ToString(), "Error read certificate from file '" + file + "'",
        System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
      }
      return null;
    }

    //--- END in memory -----------------


    //------ CMS Enrypt for Ge.V90 -----------------

    public static string CmsEncrypt(string _sin, string cert_enc_pem)
    {
      System.Windows.Forms.MessageBox.Show("CmsEncrypt NOT IMPLEMENTED!", "Warning",
      System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
      return "";
    }

    //------ END CMS Enrypt for Ge.V90 -----------------


    //------ CMS Decrypt for Ge.V90 -----------------

    public static bool CmsDecrypt(string _in, ref string _out, string sigPem, string encPem, string encKeyPem, ref string _error)
    {
      try
      {
        // An exception thrown in the byte overload, such as GetEncoded on a null certificate from
        // an unreadable PEM file, is shown here and turned into false.
        return CmsDecrypt(_in.AsBytes1252(), ref _out, sigPem, encPem, encKeyPem, ref _error);
      }
      catch (Exception e)
      {
        System.Windows.Forms.MessageBox.Show(e.Message, "CMS Decrypt Error",
        System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
        return false;
      }
    }

    public static bool CmsDecrypt(byte[] _in, ref string _out, string sigPem, string encPem, string encKey, ref string _error)
    {
      var ossl = new OpenSSL.Cms();
      byte[] encCertDerBytes = CertificateFromPemFile(encPem).GetEncoded();
      byte[] sigCertDerBytes = CertificateFromPemFile(sigPem).GetEncoded();
      // The key file's PEM text is reduced to its base64 body, which is then decoded to DER bytes.
      string encKeyPemText = FileIO.ReadAsString1252(encKey);
      string encKeyPemBase64 = encKeyPemText.Base64FromPem();
      byte[] encKeyDerBytes = encKeyPemBase64.Base64ToBytes();

      string errors = "";
      // Decrypt returns null on failure and fills errors. In that case _out keeps its value and
      // _error gets the text; on success, _error is left untouched.
      byte[] outBytes = ossl.Decrypt(_in, encCertDerBytes, encKeyDerBytes, sigCertDerBytes, ref errors);
      if (outBytes != null)
      {
        _out = outBytes.AsString1252();
        return true;
      }
      _error = errors;
      return false;
    }
    //------ END CMS Decrypt for Ge.V90 -----------------
  }
}
