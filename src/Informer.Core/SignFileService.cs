/*
 * Signs files with a certificate from the current user's personal store and verifies detached CMS
 * signatures. Sign finds the certificate by thumbprint, downloads the file through the BPM client,
 * computes a detached signature and uploads it. Failures are reported back through the same client
 * as error records. VerifySign checks a base64 signature against the given file bytes and returns
 * success, error text and the signer certificate.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace Informer.Core
{
    public class SignFileService
    {
        private readonly BpmClient _bpmClient;


        public SignFileService(BpmClient bpmClient)
        {
            _bpmClient = bpmClient;
        }

        /// <summary>
        /// Verification failures come back in the result rather than being thrown. Invalid base64
        /// in DataString, however, throws before the try block is entered. The signer certificate
        /// is taken before checking, so it is present even when CheckSignature fails. Passing
        /// verifySignatureOnly as false also validates the certificate chain.
        /// </summary>
        public VerificationResult VerifySign(RunVerifyMessage message, byte[] fileBytes)
        {
            var result = new VerificationResult();

            ContentInfo content = new ContentInfo(fileBytes);
            var currentSignatureBytes = Convert.FromBase64String(message.DataString);
            try
            {
                SignedCms signedCms = new SignedCms(content, detached: true);
                signedCms.Decode(currentSignatureBytes);
                result.Certificate = signedCms.SignerInfos[0].Certificate;
                signedCms.CheckSignature(verifySignatureOnly: false);
                signedCms.Certificates[0].Verify();
                result.Success = true;
            }
            catch (Exception exc)
            {
                result.ErrorMessage = exc.Message;
                result.Success = false;
            }
            return result;
        }

        /// <summary>
        /// Matches the thumbprint case-insensitively, and a certificate without a private key is
        /// reported like a missing one. Once the download runs, its code is returned even if
        /// signing fails afterwards. Every other path reports the problem to the server and returns
        /// Error.
        /// </summary>
        public SendQueryResult<string> Sign(SignFileMessage message)
        {
            try
            {
                X509Store x509Store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                x509Store.Open(OpenFlags.ReadOnly);

                var certificate = x509Store.Certificates
                    .Cast<X509Certificate2>()
                    .FirstOrDefault(x => x.Thumbprint != null && x.Thumbprint.Equals(message.Thumbprint, StringComparison.InvariantCultureIgnoreCase));

                if (certificate != null && certificate.HasPrivateKey)
                {
                    try
                    {
                        // Only a Success download is signed; other codes fall through the switch
                        // and are returned without an error report.
                        var downloadFileResult = DownloadFile(message.Url);
                        var result = downloadFileResult.Code;
                        switch (result)
                        {
                            case ResponseResultCode.Success:
                                var signatureResult = Sign(certificate, downloadFileResult.Content);
                                if (signatureResult != null)
                                {
                                    SendSignatureToBpm(message.FileId, signatureResult);
                                }
                                else
                                {
                                    // A null signature from the static Sign is reported as
                                    // NotExistsCert with an empty message.
                                    SendErrorToBpm(message.FileId, SignFileResultCode.NotExistsCert, "");
                                }
                                break;
                        }

                        return new SendQueryResult<string>() { Code = result };
                    }
                    catch (WebException exWeb)
                    {
                        SendErrorToBpm(message.FileId, SignFileResultCode.SignError, exWeb.Message);
                    }
                }
                else
                {
                    SendErrorToBpm(message.FileId, SignFileResultCode.NotExistsCert, "");
                }
            }
            catch (System.Security.SecurityException exSecure)
            {
                // Lack of access to the certificate store is reported as NotRightsForCertStore;
                // other failures are reported as SignError with the exception text.
                SendErrorToBpm(message.FileId, SignFileResultCode.NotRightsForCertStore, exSecure.Message);
            }
            catch (WebException exWeb)
            {
                SendErrorToBpm(message.FileId, SignFileResultCode.SignError, exWeb.Message);
            }
            catch (Exception ex)
            {
                SendErrorToBpm(message.FileId, SignFileResultCode.SignError, ex.Message);
            }

            return new SendQueryResult<string>() { Code = ResponseResultCode.Error };
        }

        /// <summary>
        /// Wraps the serialized result under a top-level result key, as {"result":{...}}, and posts
        /// it with the file id in the query. Send failures are swallowed, so error reporting never
        /// throws.
        /// </summary>
        private void SendErrorToBpm(Guid fileId, SignFileResultCode code, string message)
        {
            try
            {
                string url = "/0/rest/ValmevioSignService/SignError?FileId=" + $"{fileId}";
                var json = JsonConvert.SerializeObject(new SignFileResult { Success = false, Code = code, Message = message });
                json = "{\"result\":" + json + "}";
                _bpmClient.SendRequest(url, json);
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Uploads the raw signature bytes for the file id. Failures are swallowed, so Sign still
        /// returns the download code.
        /// </summary>
        private void SendSignatureToBpm(Guid fileId, byte[] signature)
        {
            try
            {
                string url = "/0/rest/ValmevioSignService/UploadSignature?FileId=" + $"{fileId}";
                var stream = new MemoryStream(signature);

                _bpmClient.SendFile(url, stream);
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Builds a detached CMS signature, so the data itself is not embedded, and identifies the
        /// signer by issuer and serial number. Silent mode suppresses user prompts. Any failure
        /// returns null instead of throwing.
        /// </summary>
        public static byte[] Sign(X509Certificate2 certificate, byte[] data)
        {
            try
            {
                SignedCms signedCms = new SignedCms(new ContentInfo(data), detached: true);
                CmsSigner cmsSigner = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, certificate);
                signedCms.ComputeSignature(cmsSigner, silent: true);
                return signedCms.Encode();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Copies the client's code and payload into a DownloadFileResult.
        /// </summary>
        private DownloadFileResult DownloadFile(string url)
        {
            var response = _bpmClient.DownloadFile(url);

            return new DownloadFileResult
            {
                Code = response.Code,
                Content = response.Response
            };
        }
    }
}
