// Part of the Amazon WorkDocs SDK replacement (see README, stubs/): the service's records, kept as JSON in
// workdocs.json in the store folder (Amazon.StubStore); document content lives in S3 objects beside it.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Amazon.WorkDocs
{
    internal class UserRecord
    {
        public string Id;
        public string Username;
        public string RootFolderId;
    }

    internal class SessionRecord
    {
        public string UserId;
        public DateTime Expires;
    }

    internal class ResourceRecord
    {
        public string Id;
        public string Name;
        public string ParentFolderId;
        public string OwnerId;
        public DateTime Created;
        public DateTime Modified;
        public ResourceStateType State;
        public Dictionary<string, string> CustomMetadata = new Dictionary<string, string>();
    }

    internal class FolderRecord : ResourceRecord
    {
        public string Signature;
    }

    internal class VersionRecord
    {
        public string Id;
        public string Name;
        public string ContentType;
        public long Size;
        public string Md5;
        public DocumentStatusType Status;
        public DateTime Created;
        public DateTime ContentCreated;
        public DateTime ContentModified;
        public string CreatorId;
        public string BucketName;
        public string Key;
    }

    internal class DocumentRecord : ResourceRecord
    {
        public List<VersionRecord> Versions = new List<VersionRecord>();
        public Model.CheckoutInfoType Checkout;
    }

    internal class WorkDocsData
    {
        public const string CONTENT_BUCKET = "workdocs-content";

        public Dictionary<string, UserRecord> Users = new Dictionary<string, UserRecord>();
        /// <summary>Access tokens and access keys, each with the user it was handed to.</summary>
        public Dictionary<string, SessionRecord> Sessions = new Dictionary<string, SessionRecord>();
        public Dictionary<string, string> RefreshTokens = new Dictionary<string, string>();
        public Dictionary<string, FolderRecord> Folders = new Dictionary<string, FolderRecord>();
        public Dictionary<string, DocumentRecord> Documents = new Dictionary<string, DocumentRecord>();
        /// <summary>Each user's favorites: entity id to its type.</summary>
        public Dictionary<string, Dictionary<string, EntityType>> Favorites =
            new Dictionary<string, Dictionary<string, EntityType>>();

        private static readonly object LOCK = new object();

        private static string FilePath => Path.Combine(StubStore.Root, "workdocs.json");

        /// <summary>
        /// Runs a change against the records, one at a time, and saves them afterwards.
        /// </summary>
        public static T Update<T>(Func<WorkDocsData, T> change)
        {
            lock (LOCK)
            {
                WorkDocsData data = File.Exists(FilePath)
                    ? JsonConvert.DeserializeObject<WorkDocsData>(File.ReadAllText(FilePath))
                    : new WorkDocsData();
                T result = change(data);
                Directory.CreateDirectory(StubStore.Root);
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(data, Formatting.Indented));
                return result;
            }
        }

        public UserRecord SignIn(string username)
        {
            foreach (UserRecord existing in Users.Values)
            {
                if (existing.Username == username)
                {
                    return existing;
                }
            }
            UserRecord user = new UserRecord { Id = "U" + NewId(), Username = username };
            FolderRecord root = new FolderRecord
            {
                Id = NewId(), Name = user.Id, OwnerId = user.Id, Created = DateTime.UtcNow,
                Modified = DateTime.UtcNow, Signature = NewId()
            };
            user.RootFolderId = root.Id;
            Users[user.Id] = user;
            Folders[root.Id] = root;
            return user;
        }

        public string NewSession(string userId, TimeSpan lifetime)
        {
            string key = NewId();
            Sessions[key] = new SessionRecord { UserId = userId, Expires = DateTime.UtcNow + lifetime };
            return key;
        }

        public static string NewId()
        {
            return Guid.NewGuid().ToString("N");
        }
    }
}
