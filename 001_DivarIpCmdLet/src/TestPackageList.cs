/*
 * Checks that a JSON package list carries a valid RSA signature made with the key of a certificate
 * embedded in the class, and offers the check both as a PowerShell cmdlet and as a public static
 * method. removeSignatureTagLine splits the file text into the signed data, which is every line
 * except the one holding the signature tag, and the hex value quoted on that line.
 * StringToByteArray turns that hex into bytes, and CheckSignature verifies the ASCII bytes of the
 * data against them. Both the cmdlet and the public method check against the embedded certificate.
 */
using System;
using System.IO;
using System.Management.Automation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace DivarIpCmdLet
{
  /// <summary>
  /// Exposed as Test-DivarIpPackageList; it writes one boolean to the pipeline for each input file.
  /// </summary>
  [Cmdlet(VerbsDiagnostic.Test, "DivarIpPackageList")]
  public class TestPackageList : Cmdlet
  {
    /// <summary>
    /// PEM text of the verifying certificate; CheckSignature passes it as ASCII bytes to the
    /// X509Certificate2 constructor on every call.
    /// </summary>
    private static string cert1 = "-----BEGIN CERTIFICATE-----\n" +
      "MIIJcjCCBVqgAwIBAgIJAOXfnqV4V3WRMA0GCSqGSIb3DQEBCwUAME4xCzAJBgNV\n" +
      "BAYTAkRFMQswCQYDVQQIDAJCWTESMBAGA1UEBwwJTnVyZW1iZXJnMQ4wDAYDVQQK\n" +
      "DAVCb3NjaDEOMAwGA1UECwwFQlQtVlMwHhcNMjAwODI3MTQyMTM3WhcNMzAwODI1\n" +
      "MTQyMTM3WjBOMQswCQYDVQQGEwJERTELMAkGA1UECAwCQlkxEjAQBgNVBAcMCU51\n" +
      "cmVtYmVyZzEOMAwGA1UECgwFQm9zY2gxDjAMBgNVBAsMBUJULVZTMIIEIjANBgkq\n" +
      "hkiG9w0BAQEFAAOCBA8AMIIECgKCBAEAnW4OxMRu9JZ5xpZsOfw+FoPW4xHHblc+\n" +
      "pwedlNxt1EjJykmaIuKQ4ohEWipaMmJsFkbO0WfD5jmyoBqFwJfrWP1zYCHKx8YN\n" +
      "RTi/SUXQ7NjFtqOjv1g+88xvcHkBMR7Rtc66tuXzOwDzqcUAWnCd4HcJNu2T+Jhh\n" +
      "93HnGFmLCd1Pq2vsGyvDFq+RSs+XECAsWZSiG3cHub7X9goM5yTiOScvvkc7U/rO\n" +
      "ggma7ebdMORsdUxAKsJ213X+swgW8wGzgKD2XtbGXQqPLr4TbN8yCitIK76iRvAI\n" +
      "oJ3o0xbwQRSgJ/xqiWofxO///fC/TRM4EcfQWKLd8HEgUkp9M6BYRxQXfxhd2+dY\n" +
      "ap+dDxVTyuz4PC8hIrokgWO+Ne8ItXqMSnCl+vtyP7bOl1nY7hR0PxJmWyiagqTh\n" +
      "IXRdVF+e+YafsqRSl4/FvzLWL5oaEM7ORPHB/zOO7nI9ukvqPdu4jf3xbkCY7cEF\n" +
      "KXBFnUXj00jLYezYELJ3fwIT1SpKDICt7oH0kvfWLtyZq8qTuI6DTnBjuQSJ8ak/\n" +
      "usShhz3WVvknEFmO6T4XCu1HUSqLOpAvM0D5z/tgXw0pKm0AH9XdRggbGelc/ype\n" +
      "m6SfKJAUZScbKhtqOBzdgVidI4itT3d5IRwBD6sJYqaN8MA9LJZY72QhpCdm6VQt\n" +
      "gPJMhEmn9Nr/HSVKl/OfjO2vTCcaF9S3Q1gnBWHvaFM5seK2v+uVUyEuBecbGEzy\n" +
      "zaJfNLDeW+4BbML6zHMrRVhhRXbUEVsLc3VE+PxGVh3dVbeFW4Stpc9RvheAjcTD\n" +
      "bkZZ9yYj+ZXKXtDawXQEf3ysplR0pg2gk6lnO0JwG0dQtWciAeiu+Mi9O/P203Aq\n" +
      "uVSHPedHOsrGaejg3N6xXbb9/96v0Kzh9dXouyScN+VIeqx9hhF5u4UhEAi8w5BW\n" +
      "TPTKeYyoTMh4GtunfE+udNYNNPfjBXRF/9Di/djL5UK0Iju8pkcwNg1oIkjlHrwN\n" +
      "x4PjjP/SXN2mv8KQ2uqlxRzz0i/sLVqmkO3uyo5VZxncsuc5HbFS8N4cA+vaqVUK\n" +
      "H5x6na7ugbtPOr/7T6XL1sZfG0aVJS0xX2+70rf2Z+wmo0tUemx8Q6gYZ/C/UxDC\n" +
      "TPmbTwldfrQyCqgvnrtccTbODLStjL85ckANFh8VJ11zVIRGQM0x+0vovB6x0jjk\n" +
      "nJk74ioBwV2WWZq37uiN+GE9TWTTd90QO+lcCdJ3Bb90i3r7nh4saZ0Aoi0p6Vzw\n" +
      "fQzzW9YJpQAIi438iVRDrW2VONAd4tGMv9fv5HYB7cWqmv2tFMATdDJP0uh0YyiE\n" +
      "3FXil/mU8UwEhumR9Z3HzDb8poFFc0Bj/iolI0Z0ov4tJkQ7ktt68QIDAQABo1Mw\n" +
      "UTAdBgNVHQ4EFgQUOFLGcPbLAFY0eQ1uJFCmw1KmPVIwHwYDVR0jBBgwFoAUOFLG\n" +
      "cPbLAFY0eQ1uJFCmw1KmPVIwDwYDVR0TAQH/BAUwAwEB/zANBgkqhkiG9w0BAQsF\n" +
      "AAOCBAEAf0oHoQp+Nxm96ouOf86ARAxXjI85+qTjagV+iPr+XDSHJIZjtBqVrYG6\n" +
      "MlTdnG6mWtMfl+XaOkdfDtyKUL6WJfukHphnPL5ulA6Wx/bojDaM4TTNxf1EAXYw\n" +
      "t154dopj/WIR2iK9A129C2inlF31mZ1k1e+pWZtaMvVBTAfl5HcAnKxWA/3HZp5N\n" +
      "7Tnt/h8ZVS0TFJT7IsFAs44X8vrgIAhKdRFRz/ebAP9k0ZI4+kKt9rs+7lMYTIrk\n" +
      "vAeWyXCK76uLMcgyZKsyl4Z5M6ccRsUbQwNSP9cp3CQ8kcehV/hii8qgr+VuGJ6+\n" +
      "ouv3kyepUFog2NFNJI3lR0i6lPnq+aTK/kpyr5XLGQNIGEwMiIrNbisUCsNegkI9\n" +
      "UIND3+TithI+9+D/u3bb2c6fcbXrgBT2vb2avacpJdxxfPZ6wRaTjLg1sZsJs4EG\n" +
      "wYBim1Us5KEGKjQSV7GhnSyBYM5/p1MdM7xUxZx6HxFZdB7RtOGT2VvmILukPaCQ\n" +
      "hH11LCrCTOgsBHcVYY/TbFsb2IG6hwhQb+e7hG/lDxSy0wnQ6jfeYw7RR2jzQHoz\n" +
      "Tc0O45tDFcA7JffTdBmC44Jo4cd/3DkdEwhH/LcBUs4BnrmtZa52LjiAkXLu4nSt\n" +
      "t+KMbddn+s9w4BfToAPi09A4q6jzxsJe3ok26NfT3u2JaHQACLW1bKdfS4gWqZqH\n" +
      "/dvURX8cCg5+e/aC9kR/Dk3kzUGCPPHmy7YuFW3DVWL5C1vt//G7bS7kogk8RKf8\n" +
      "mSUUlUQZzxyzPi9BWZxZ3+21MXlvhPgUwOdxFnJqOhY0ipCfRcqPt7vxI77XR8Sl\n" +
      "4jQwFR0IRCMqAYjspduzCFwn0uXvdmS2uLSUSxTUBj6DO8mX+xCHKHS2Kknr0iDu\n" +
      "b9WuvQSKiu/UcisKofydTjRlus+5DEV1Ht1euuVFnWIg2nfQeXcIfpV6vTOrR7Ik\n" +
      "D6641SpJaNRG1z5vaY3eCxK9IIAPdRc2t7j4LNeefZn3CAUI+Df/EcABzNFpVZkX\n" +
      "C6DXRt+yfI1eiLyWdCWoEEIzmHV7LxiDBjqYljh2IO8pOgsFRkTUcrogr8aAxsp9\n" +
      "9nu0l/NDYFGRRPcjilzgQH1QnjTEbTGJtJn4t6Z7TQpsIDicIyMbPwAry284SYdj\n" +
      "d9NPWrLZI0g9rbWNI3MDky5kpWTmFZIJPMkeHaxQQ6iLSOP5wIDf+QU+K/wDn9Ql\n" +
      "FMi/Qqms/+IRu0vJCy8k8StqdAQ5hxmk9tWF4M/j7ZnuV+XshRvqLJ/vhpLgtqhx\n" +
      "vm+Hx+ChbySUh7nvlzQb3oYTj2PA+VILn40+5qQrST1HL/EQBBD7A/d6RfOtuF4Q\n" +
      "k3NXeqVGzyj7O3ar3DTZsC+sfhl2cg==\n" +
      "-----END CERTIFICATE-----";

    /// <summary>
    /// Path of the file to check; it may come from the pipeline, and each piped value gets its own
    /// ProcessRecord call.
    /// </summary>
    [Parameter(Mandatory = true,
                  ValueFromPipeline = true,
                  Position = 0)]
    public string JsonFile { get; set; }


    /// <summary>
    /// Logs the boolean result at debug level before writing it out, so a mismatch is reported as
    /// false rather than as an error.
    /// </summary>
    protected sealed override void ProcessRecord()
    {
      var result = TestPackageList.CheckSignature(JsonFile, cert1);
      Logger.log(Logger.LogType.Debug, "Checking signature of json file with result: " + result.ToString());
      WriteObject(result);
    }

    /// <summary>
    /// A wrong signature yields false, but an unreadable file, a missing tag or non-hex signature
    /// text ends in an exception instead.
    /// </summary>
    private static bool CheckSignature(String filename, string cert)
    {
      // The same ASCII encoding is used for the certificate text and the signed data, so any
      // non-ASCII character in the file is hashed as '?'.
      ASCIIEncoding encoding = new ASCIIEncoding();

      X509Certificate2 cert2check = new X509Certificate2(encoding.GetBytes(cert));

      (string, string) erg = removeSignatureTagLine(File.ReadAllText(filename));
      // The data is the original text with the whole signature line cut out and all other line
      // breaks kept exactly as they were.
      string data = erg.Item1;
      string signature = erg.Item2;

      byte[] dataBytesSigned = encoding.GetBytes(data);
      // An empty signature value gives an empty array here.
      byte[] signedData = StringToByteArray(signature);

      // The certificate must hold an RSA key. VerifyData hashes the remaining text with SHA-512
      // and checks it against the hex-decoded signature (PKCS#1 padding).
      bool result = cert2check.GetRSAPublicKey().VerifyData(dataBytesSigned, signedData, HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1);

      return result;
    }

    /// <summary>
    /// Checks the signature of the given json file. The line holding the "signature" tag carries the signature; all other lines are the data that are signed.
    /// </summary>
    /// <param name="filename"></param>
    /// <returns></returns>
    public static bool CheckSignature(String filename)
    {
      // Update-DivarIpPackageList calls this overload before it touches any package source.
      return CheckSignature(filename, cert1);
    }

    /// <summary>
    /// Returns the text without the signature line and the last quoted value on that line; for a
    /// line such as "signature": "ab12", the pair is (rest of text, "ab12").
    /// </summary>
    private static (string, string) removeSignatureTagLine(string jsonInput)
    {
      string data;
      string signature;

      string sig = "";

      // Only the first match counts, and the pattern is just a quote followed by the word, so any
      // key that starts that way also matches.
      int indexSignatureTag = jsonInput.IndexOf("\"signature");

      if (indexSignatureTag != -1)
      {
        // When the tag is on the first line this is -1, so indexBeginOfLine + 1 is 0 and both
        // slices still start at the start of the text.
        int indexBeginOfLine = jsonInput.LastIndexOf("\n", indexSignatureTag);
        // The newline that ends the signature line is removed with it, so the lines on either side
        // stay joined by the preceding newline.
        int indexEndOfLine = jsonInput.IndexOf("\n", indexSignatureTag);

        // Remove line with signature (all signatures)
        data = jsonInput.Substring(0, indexBeginOfLine + 1) + jsonInput.Substring(indexEndOfLine + 1);

        // Find last signature
        signature = jsonInput.Substring(indexBeginOfLine + 1, indexEndOfLine - indexBeginOfLine);
        // index1 is the last quote on the line and index2 the quote before it, so the trailing
        // comma and the key are both skipped.
        int index1 = signature.LastIndexOf("\"");
        int index2 = signature.LastIndexOf("\"", index1 - 1);

        // Adjacent quotes, as in an empty value "", give a difference of 1 and leave sig empty.
        if ((index1 - index2) > 1)
        {
          // Signature data found. Save in sig
          sig = signature.Substring(index2 + 1, index1 - index2 - 1);
        }

      }
      else
      {
        // A file without the tag is rejected with an exception, not with a false result.
        throw new InvalidDataException("There is no signature tag in the json file. This has to be already in and the data of the tag will be replaced during signing with this program");
      }


      return (data, sig);
    }


    // Code to convert string to byte:  https://stackoverflow.com/questions/7699495/how-to-convert-a-string-containing-hex-bytes-to-a-byte-array
    private static byte[] StringToByteArray(string hex)
    {
      // The length is halved by integer division; each pass reads two characters in base 16, so
      // "0aff" becomes {0x0A, 0xFF}.
      byte[] Array = new byte[hex.Length / 2];
      for (int i = 0; i < hex.Length; i += 2)
      {
        Array[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
      }
      return Array;
    }
  }
}
