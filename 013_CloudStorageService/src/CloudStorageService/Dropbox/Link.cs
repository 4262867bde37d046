/*
 * Data-contract shape that maps a JSON "url" member to a Uri.
 */
using System;
using System.Runtime.Serialization;

namespace CloudStorageService.Dropbox
{
    [DataContract]
    internal struct Link
    {
        [DataMember(Name = "url")]
        public Uri url;
    }
}
