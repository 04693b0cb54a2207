/*
 * Runs Informer's commands end to end. Each test signs an Agent in to a StandInServer and has the
 * server push command messages with SendToInformer. It then reads the server's Journal of what
 * Informer sent back or uploaded, indexing the entries in the order the commands were sent.
 * Certificate fixtures are loaded from the test binaries' folder. Changes a test makes outside
 * itself are undone in a finally block: the current user's Root and My certificate stores, temp
 * files and the TWAIN_STANDIN_FEEDER variable.
 */
using Informer.Core.Messages;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace Informer.Core.Tests
{
    /// <summary>
    /// What a BPMSoft page asks of Informer through the message channel.
    /// </summary>
    public class CommandTests
    {
        /// <summary>
        /// FirstFile's bytes are read from the server's DataDir/files. SecondFile serves only as
        /// another file that a signature of FirstFile must fail to verify against.
        /// </summary>
        private const string FirstFile = "5c1b0f4e-2d6a-4a5e-8f3b-000000000001";
        private const string SecondFile = "5c1b0f4e-2d6a-4a5e-8f3b-000000000002";
        private static readonly string CertificatePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "informer-test.pfx");

        /// <summary>
        /// Four verifications, in order. [0] The test signature fails with a message while its
        /// certificate is untrusted. [1] The fixture chain signature still reports its signer,
        /// checked only by subject. [2] Once the certificate is trusted, the same signature of
        /// FirstFile succeeds and returns that certificate. [3] The same signature against
        /// SecondFile fails, because the content differs.
        /// </summary>
        [Fact]
        public void RunVerifyTellsTheSignersCertificateAndSucceedsOnlyForATrustedSignatureOfTheFile()
        {
            var certificate = new X509Certificate2(CertificatePath, "informer");
            using (var server = new StandInServer())
            using (var agent = new Agent())
            using (var trusted = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                agent.SignIn(server);
                var signature = Convert.ToBase64String(SignFileService.Sign(certificate, File.ReadAllBytes(Path.Combine(server.DataDir, "files", FirstFile))));
                trusted.Open(OpenFlags.ReadWrite);

                server.SendToInformer("RunVerify", new RunVerifyMessage { EntitySchemaUId = "DocumentFile", FileId = FirstFile, DataString = signature });
                var chainSignature = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "informer-chain-signature.p7s")));
                server.SendToInformer("RunVerify", new RunVerifyMessage { EntitySchemaUId = "DocumentFile", FileId = FirstFile, DataString = chainSignature });
                // The two untrusted results are requested here, before the certificate is trusted;
                // the returned list is not used.
                server.Journal("VerifyResult", 2);
                // Trust is added inside try and removed in finally, so a failed assertion leaves
                // no test certificate in the current user's Root store.
                trusted.Add(certificate);
                try
                {
                    server.SendToInformer("RunVerify", new RunVerifyMessage { EntitySchemaUId = "DocumentFile", FileId = FirstFile, DataString = signature });
                    server.SendToInformer("RunVerify", new RunVerifyMessage { EntitySchemaUId = "DocumentFile", FileId = SecondFile, DataString = signature });
                    var results = server.Journal("VerifyResult", 4).Select(e => e["data"]["body"]).ToList();

                    Assert.False((bool)results[0]["verifyResult"]["Success"]);
                    Assert.NotEmpty((string)results[0]["verifyResult"]["ErrorMessage"]);
                    // RawData arrives as base64 and is rebuilt into a certificate to read its
                    // subject; this result's Success is not checked.
                    var signer = new X509Certificate2(Convert.FromBase64String((string)results[1]["verifyResult"]["Certificate"]["RawData"]));
                    Assert.StartsWith("CN=Informer Test Signer", signer.Subject);
                    Assert.Equal(FirstFile, (string)results[2]["fileId"]);
                    Assert.True((bool)results[2]["verifyResult"]["Success"]);
                    Assert.Equal(Convert.ToBase64String(certificate.RawData), (string)results[2]["verifyResult"]["Certificate"]["RawData"]);
                    Assert.False((bool)results[3]["verifyResult"]["Success"]);
                    Assert.NotEmpty((string)results[3]["verifyResult"]["ErrorMessage"]);
                }
                finally
                {
                    trusted.Remove(certificate);
                }
            }
        }

        /// <summary>
        /// The certificate and its private key are put into the current user's My store through
        /// certmgr. The lowercased thumbprint must still find it, so the lookup has to ignore case.
        /// An unknown thumbprint must give a SignError with NotExistsCert and no signature.
        /// </summary>
        [Fact]
        public void SignFileUploadsASignatureOfTheFileWithAStoredCertificateAndAnErrorForAnUnknownOne()
        {
            var certificate = new X509Certificate2(CertificatePath, "informer");
            var certificateFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".cer");
            File.WriteAllBytes(certificateFile, certificate.Export(X509ContentType.Cert));
            // -add takes the public certificate from the .cer export; -importKey then adds the
            // private key from the PFX, which signing needs.
            CertMgr($"-add -c My \"{certificateFile}\"");
            CertMgr($"-importKey -c -p informer My \"{CertificatePath}\"");
            try
            {
                using (var server = new StandInServer())
                using (var agent = new Agent())
                {
                    agent.SignIn(server);
                    var url = "/0/rest/FileService/GetFile/DocumentFile/" + FirstFile;

                    server.SendToInformer("SignFile", new SignFileMessage { FileId = Guid.Parse(FirstFile), Url = url, Thumbprint = certificate.Thumbprint.ToLower() });
                    server.SendToInformer("SignFile", new SignFileMessage { FileId = Guid.Parse(FirstFile), Url = url, Thumbprint = "00112233" });

                    // The uploaded signature is detached, so the file's content is given to
                    // SignedCms separately. verifySignatureOnly checks the signature value without
                    // building or trusting a chain.
                    var signedCms = new SignedCms(new ContentInfo(File.ReadAllBytes(Path.Combine(server.DataDir, "files", FirstFile))), detached: true);
                    signedCms.Decode(File.ReadAllBytes((string)server.Journal("signature")[0]["data"]["path"]));
                    signedCms.CheckSignature(verifySignatureOnly: true);
                    Assert.Equal(certificate.Thumbprint, signedCms.SignerInfos[0].Certificate.Thumbprint);
                    Assert.Equal((int)SignFileResultCode.NotExistsCert, (int)server.Journal("SignError")[0]["data"]["body"]["result"]["Code"]);
                }
            }
            finally
            {
                using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadWrite);
                    store.Remove(certificate);
                }
                File.Delete(certificateFile);
            }
        }

        /// <summary>
        /// Three uploads. A name with ../ that points outside the temp folder is refused. FileLead
        /// uploads to the Lead column and ContactFile to Contact, both with the given parent id.
        /// The final Count of 2 confirms that the refused name made no upload entry.
        /// </summary>
        [Fact]
        public void UploadFileToBpmUploadsATempFileToTheSchemasEntityAndNothingFromOutsideTheTempFolder()
        {
            var name = Guid.NewGuid().ToString("N") + ".docx";
            // The file sits in the temp folder; its text is compared after the upload to show the
            // content arrived intact.
            File.WriteAllText(Path.Combine(Path.GetTempPath(), name), "Письмо клиенту");
            try
            {
                using (var server = new StandInServer())
                using (var agent = new Agent())
                {
                    agent.SignIn(server);
                    var parentId = Guid.NewGuid();

                    // Anonymous objects are sent; their property names become the JSON fields
                    // Informer reads.
                    server.SendToInformer("UploadFileToBpm", new { Name = "../" + name, SchemaName = "ContactFile", ParentId = parentId });
                    server.SendToInformer("UploadFileToBpm", new { Name = name, SchemaName = "FileLead", ParentId = parentId });
                    server.SendToInformer("UploadFileToBpm", new { Name = name, SchemaName = "ContactFile", ParentId = parentId });

                    var uploads = server.Journal("upload", 2).Select(e => e["data"]["query"]).ToList();
                    Assert.Equal(new[] { "Lead", "Contact" }, uploads.Select(u => (string)u["parentColumnName"]));
                    Assert.All(uploads, u => Assert.Equal(parentId.ToString(), (string)u["parentColumnValue"]));
                    Assert.Equal("Письмо клиенту", File.ReadAllText(Path.Combine(server.DataDir, "files", (string)uploads[1]["fileId"])));
                    Assert.Equal(2, server.Journal("upload").Count);
                }
            }
            finally
            {
                File.Delete(Path.Combine(Path.GetTempPath(), name));
            }
        }

        /// <summary>
        /// The two feeder pages have different sizes so the assertions can tell them apart. The
        /// feeder orders files by name, so page1 (30x40) must come before page2 (50x20). The
        /// notices the scan model raises are then checked in the server's journal.
        /// </summary>
        [Fact]
        public void ScanFileScansTheFeedersPagesForTheDocumentAndNoticesReachTheServer()
        {
            var feeder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            new Bitmap(30, 40).Save(Path.Combine(feeder, "page1.png"), ImageFormat.Png);
            new Bitmap(50, 20).Save(Path.Combine(feeder, "page2.png"), ImageFormat.Png);
            // Read by Twain32.Acquire. It is cleared in finally, so later scans fall back to one
            // blank page.
            Environment.SetEnvironmentVariable("TWAIN_STANDIN_FEEDER", feeder);
            try
            {
                using (var server = new StandInServer(core: true))
                using (var agent = new Agent())
                {
                    agent.SignIn(server);
                    var documentId = Guid.NewGuid();

                    server.SendToInformer("ScanFile", new ScanMessage { DocumentId = documentId, IsDirect = true });
                    // Waits until both pages have produced a ScanCompletedMessage before the
                    // notices are sent.
                    Wait.For(() => agent.Messages<ScanCompletedMessage>().Count == 2);
                    agent.ScanModel.Notify("Сканирование завершено");
                    agent.ScanModel.NotifyAboutUpload(new ScanFileInfoRequest { Internal = "{}" });

                    Assert.Equal(new[] { "30x40", "50x20" }, agent.Messages<ScanCompletedMessage>().Select(m => $"{m.Image.Width}x{m.Image.Height}"));
                    Assert.All(agent.Messages<ScanMessage>(), m => Assert.Equal(documentId, m.DocumentId));
                    Assert.Equal("Сканирование завершено", (string)server.Journal("NotifyAboutMessage")[0]["data"]["body"]["message"]);
                    Assert.Equal("{}", (string)server.Journal("NotifyAboutUpload")[0]["data"]["body"]["fileInfo"]);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("TWAIN_STANDIN_FEEDER", null);
                Directory.Delete(feeder, true);
            }
        }

        /// <summary>
        /// Runs certmgr and waits for it to exit; neither the exit code nor the redirected output
        /// is checked.
        /// </summary>
        private static void CertMgr(string arguments)
        {
            Process.Start(new ProcessStartInfo("certmgr", arguments) { UseShellExecute = false, RedirectStandardOutput = true }).WaitForExit();
        }
    }
}
