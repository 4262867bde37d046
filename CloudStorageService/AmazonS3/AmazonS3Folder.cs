/*
 * Lists the S3 root as its buckets, or a bucket or folder as its direct children, and turns the
 * results into folder and file entries. List first gets the signed-in client from the service,
 * then branches on the empty root id: the root maps the bucket listing to folders, and any other
 * id starts a delimited ListObjectsV2 listing. ListObjects adds each page to one shared list and
 * sends the same request again with the continuation token until a reply is not truncated, then
 * completes the task. Creating files or folders throws NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Amazon.S3;
using Amazon.S3.Model;


namespace CloudStorageService.AmazonS3
{
    /// <summary>
    /// The root (listing the buckets), a bucket, or a folder: the keys under "folder/", split at "/".
    /// </summary>
    class AmazonS3Folder : AmazonS3Entry, ICloudFolder
    {
        public AmazonS3Folder(string id, DateTime modifiedDate, AmazonS3Service service)
            : base(id, modifiedDate, service)
        {
            // The root has no bucket or key to name it, so it gets the service's name.
            if (id == string.Empty)
                _name = "Amazon S3";
        }

        public override EntryCapability Capability
        {
            get { return EntryCapability.ReadFolder; }
        }

        #region ICloudFolder Members

        public Task<ICloudEntry[]> List()
        {
            return Task<ICloudEntry[]>.Factory.StartNewTCS(tcs =>
            {
                _service.Client().ContinueWithTCS(tcs, client =>
                {
                    // With delimiter "/", S3 folds deeper keys into common prefixes, so only
                    // direct children come back: Key "a/b" lists prefix "a/b/", and an empty Key
                    // lists the bucket's top level.
                    if (_id == string.Empty)
                        client.ListBucketsAsync()
                            .ContinueWithTCS(tcs, response => tcs.TrySetResult(response.Buckets
                                .Select(bucket => (ICloudEntry)new AmazonS3Folder(bucket.BucketName, bucket.CreationDate, _service)).ToArray()));
                    else
                        ListObjects(client, new ListObjectsV2Request { BucketName = Bucket, Prefix = Key.Length > 0 ? Key + "/" : string.Empty, Delimiter = "/" },
                            new List<ICloudEntry>(), tcs);
                });
            });
        }

        /// <summary>
        /// Adds one page of the listing to entries, then asks for the next one until none is left.
        /// </summary>
        void ListObjects(AmazonS3Client client, ListObjectsV2Request request, List<ICloudEntry> entries, TaskCompletionSource<ICloudEntry[]> tcs)
        {
            client.ListObjectsV2Async(request).ContinueWithTCS(tcs, response =>
            {
                // Common prefixes end in "/", which is trimmed so the id keeps the "bucket/key"
                // form: prefix "a/b/" in bucket "docs" gives "docs/a/b". S3 reports no date for a
                // prefix.
                entries.AddRange(response.CommonPrefixes.Select(prefix => new AmazonS3Folder(Bucket + "/" + prefix.TrimEnd('/'), default(DateTime), _service)));
                // An object named like the folder itself ("folder/") only marks it.
                entries.AddRange(response.S3Objects.Where(s3Object => s3Object.Key != request.Prefix)
                    .Select(s3Object => new AmazonS3File(Bucket + "/" + s3Object.Key, s3Object.LastModified, s3Object.Size, _service)));
                // The request object keeps its prefix and delimiter across pages, and only its
                // token changes.
                if (response.IsTruncated)
                {
                    request.ContinuationToken = response.NextContinuationToken;
                    ListObjects(client, request, entries, tcs);
                }
                else
                    tcs.TrySetResult(entries.ToArray());
            });
        }

        public Task<ICloudFile> CreateFile(string name, CancellationToken cancellationToken)
        {
            throw new NotSupportedException();
        }

        public Task<ICloudFolder> CreateFolder(string name, CancellationToken cancellationToken)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
