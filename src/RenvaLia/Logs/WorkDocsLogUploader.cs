/*
 * Uploads a local log file to WorkDocs in encrypted form, using short-lived credentials issued for
 * that upload. Upload first asks the existing client to initiate a log upload, which returns
 * session credentials and a parent folder id. Those credentials build a dedicated client, storage
 * provider and file transform. The transform writes an encrypted copy beside the log with an .aes
 * suffix and returns metadata. The copy is then created as a document under that folder and the
 * metadata is attached to it. Once Transform has returned, the local copy is deleted whether or
 * not creating the document succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Amazon.Runtime;
using Amazon.WorkDocs.Model;
using RenvaLia.Cache.Model;
using RenvaLia.StorageProvider;
using RenvaLia.StorageProvider.WorkDocs;
using IxbeRex.Util;
using log4net;
using AlbeRix.Logs;

namespace RenvaLia.Logs
{
    /// <summary>
    /// Uploads log files to WorkDocs. Logs are encrypted before being uploaded.
    /// </summary>
    public class WorkDocsLogUploader : ILogUploader
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(WorkDocsLogUploader));

        private const string ENCRYPTED_EXTENSION = ".aes";
        
        private readonly IPelriLio client;

        private readonly Func<BELLATIACredentials, IPelriLio> workDocsClientFactory;
        private readonly Func<IPelriLio, IStorageProvider> storageProviderFactory;
        private readonly Func<BELLATIACredentials, IFileTransform> fileTransformFactory;

        private readonly string userId;

        public WorkDocsLogUploader(
            IPelriLio client,
            Func<BELLATIACredentials, IPelriLio> workDocsClientFactory,
            Func<IPelriLio, IStorageProvider> storageProviderFactory,
            string userId,
            Func<BELLATIACredentials, IFileTransform> fileTransformFactory
        )
        {
            this.client = client;
            this.workDocsClientFactory = workDocsClientFactory;
            this.userId = userId;

            this.storageProviderFactory = storageProviderFactory;
            this.fileTransformFactory = fileTransformFactory;
        }

        public void Upload(string logsPath, string workdocsFileNamePrefix = "")
        {
            InitiateLogUploadResponse initiateLogUploadResponse = client.InitiateLogUpload();

            BELLATIACredentials credentials = GetCredentialsFromResponse(initiateLogUploadResponse);

            IPelriLio dedicatedClient = workDocsClientFactory(credentials);
            IStorageProvider dedicatedStorageProvider = storageProviderFactory(dedicatedClient);

            // For example, logsPath "C:\logs\app.zip" gives "C:\logs\app.zip.aes"; only this
            // derived copy is deleted below.
            String encryptedLogFilePath = logsPath + ENCRYPTED_EXTENSION;
            // The transform is disposed only after the upload has finished and the encrypted copy
            // has been deleted.
            using (IFileTransform fileTransform = (fileTransformFactory(credentials)))
            {
                Dictionary<string, string> customMetadata = fileTransform.Transform(logsPath, encryptedLogFilePath);

                FileInfo encryptedLogsFile = new FileInfo(encryptedLogFilePath);
                try
                {
                    // The length is read before the stream is opened, so the metadata size is that
                    // of the encrypted bytes sent. If the transform wrote no output file, this
                    // throws FileNotFoundException.
                    long length = encryptedLogsFile.Length;
                    string documentId;

                    using (FileStream from = encryptedLogsFile.OpenRead())
                    {
                        string workdocsFileName = PrepareWorkdocsFileName(encryptedLogsFile, workdocsFileNamePrefix);

                        ResourceMetadata logFileMetadata = new ResourceMetadata.Builder(DefaultTimeProvider.INSTANCE)
                            .SetType(ResourceType.FILE)
                            .SetState(ResourceState.PRESENT)
                            .SetSize(length)
                            .Build();

                        documentId = dedicatedStorageProvider.CreateDocument(logFileMetadata, initiateLogUploadResponse.ParentFolderId, workdocsFileName, from, encryptedLogFilePath).Id;
                    }
                    // Metadata is attached only after the stream has closed and the document id is
                    // known. If this step fails, the local copy is still deleted but the created
                    // document stays in place.
                    dedicatedStorageProvider.CreateCustomMetadata(documentId, customMetadata);
                }
                finally
                {
                    // Runs on both success and failure, so the encrypted copy never outlives the
                    // call once the try block has been entered.
                    encryptedLogsFile.Delete();
                }
            }
        }

        private string PrepareWorkdocsFileName(FileInfo encryptedLogsFile, string workdocsFileNamePrefix)
        {
            // For example, prefix "crash_", userId "u1" and file "app.zip.aes" give
            // "crash_u1_app.zip.aes"; with the default empty prefix the name is "u1_app.zip.aes".
            return workdocsFileNamePrefix + userId + "_" + encryptedLogsFile.Name;
        }

        private BELLATIACredentials GetCredentialsFromResponse(InitiateLogUploadResponse response)
        {
            Credentials credentials = response.Credentials;
            // The access key, secret key and session token from the response become the
            // credentials passed to every factory in Upload.
            return new SessionBELLATIACredentials(credentials.AccessKeyId,
                credentials.SecretKey, credentials.SessionToken);
        }
    }
}
