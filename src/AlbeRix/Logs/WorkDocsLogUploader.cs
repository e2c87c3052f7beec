/*
 * Uploads a finished log file to a WorkDocs folder in encrypted form. Upload asks the existing
 * client to start a log upload, builds temporary session credentials from the response, and uses
 * them to create a second client, its storage provider and a file transform. The file is encrypted
 * next to itself with an .aes suffix and sent as a new document under the parent folder named in
 * the response. The document is then tagged with the transform's returned key-value pairs as
 * custom metadata, and the local encrypted copy is deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Amazon.Runtime;
using Amazon.WorkDocs.Model;
using RenvaLia.StorageProvider.WorkDocs;
using log4net;
using RenvaLia.Cache.Model;
using RenvaLia;
using RenvaLia.StorageProvider;

namespace AlbeRix.Logs
{
    class WorkDocsLogUploader : ILogUploader
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(WorkDocsLogUploader));
        private const string ENCRYPTED_EXTENSION = ".aes";

        private readonly IPelriLio client;
        /// <summary>
        /// All three factories run on the credentials from the upload response (the storage
        /// provider through the client built from them), so the later calls use that session rather
        /// than the long-lived client.
        /// </summary>
        private readonly Func<BELLATIACredentials, IPelriLio> workDocsClientFactory;
        private readonly Func<BELLATIACredentials, IFileTransform> fileTransformFactory;
        private readonly Func<IPelriLio, IStorageProvider> storageProviderFactory;
        private readonly string userId;

        public WorkDocsLogUploader(IPelriLio client, Func<BELLATIACredentials, IPelriLio> workDocsClientFactory, Func<IPelriLio, IStorageProvider> storageProviderFactory, string userId, Func<BELLATIACredentials, IFileTransform> fileTransformFactory)
        {
            this.client = client;
            this.workDocsClientFactory = workDocsClientFactory;
            this.userId = userId;
            this.storageProviderFactory = storageProviderFactory;
            this.fileTransformFactory = fileTransformFactory;
        }

        public void Upload(string logsPath)
        {
            var logUploadResponse = client.InitiateLogUpload();
            BELLATIACredentials credentials = GetCredentialsFromResponse(logUploadResponse);

            IPelriLio workDocsClient = workDocsClientFactory(credentials);
            IStorageProvider provider = storageProviderFactory(workDocsClient);

            // logsPath names a single file here, since the transform opens it as one:
            // "C:\Temp\logs.zip" becomes "C:\Temp\logs.zip.aes".
            var encryptedLogPath = logsPath + ENCRYPTED_EXTENSION;


            //Create a new encryption object with given credentials and use it for the transformation
            using (IFileTransform encryptor = fileTransformFactory(credentials))
            {
                //Encrypts our file while saving the encrypted version onto our machine
                Dictionary<string, string> encryptionInfo = encryptor.Transform(logsPath, encryptedLogPath);

                //Obtain a reference to a local copy of the encrypted file to upload
                FileInfo encryptedFileInfo = new FileInfo(encryptedLogPath);

                // The delete in finally runs whether the upload or the metadata call succeeds or
                // throws, so a failed upload leaves no encrypted copy on disk.
                try
                {
                    //Attributes needed for upload
                    long streamSize = encryptedFileInfo.Length;

                    //Create an IDocument after uploading the file to Workdocs, Get back the ID
                    string serverResource;
                    using (Stream stream = encryptedFileInfo.OpenRead())
                    {
                        // The document name is the user ID joined to the encrypted file name, for
                        // example "u1_logs.zip.aes".
                        string remoteMD5 = userId + "_" + encryptedFileInfo.Name;

                        ResourceMetadata metadata = new ResourceMetadata.Builder()
                            .SetType(ResourceType.FILE)
                            .SetState(ResourceState.ACTIVE)
                            .SetSize(streamSize)
                            .Build();

                        // Only the new document's Id is kept, because the metadata call after this
                        // block attaches the encryption info to that document.
                        serverResource = provider.CreateDocument(metadata, logUploadResponse.ParentFolderId, remoteMD5, stream).Id;
                    }

                    //Associate encryption metadata with remote version of file
                    provider.CreateCustomMetadata(serverResource, encryptionInfo);
                }
                finally
                {
                    //Always lets delete our encrypted logs afterwards
                    encryptedFileInfo.Delete();
                }
            }
        }

        /// <summary>
        /// Turns the response's access key, secret key and session token into session credentials,
        /// which all three factories then receive.
        /// </summary>
        private BELLATIACredentials GetCredentialsFromResponse(InitiateLogUploadResponse response)
        {
            Credentials credentialMaterial = response.Credentials;
            return new SessionBELLATIACredentials(credentialMaterial.AccessKeyId, credentialMaterial.SecretKey, credentialMaterial.SessionToken);
        }
    }
}
