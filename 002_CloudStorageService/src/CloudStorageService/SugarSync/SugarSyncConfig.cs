/*
 * Holds the three SugarSync credentials in read-only fields set once in the constructor; the
 * factory builds a single instance that every service shares.
 */
namespace CloudStorageService.SugarSync
{
	internal class SugarSyncConfig
	{
		public readonly string applicationId;
		public readonly string accessKeyId;
		public readonly string privateAccessKey;

		public SugarSyncConfig(string applicationId, string accessKeyId, string privateAccessKey) {
			this.applicationId = applicationId;
			this.accessKeyId = accessKeyId;
			this.privateAccessKey = privateAccessKey;
		}
	}
}
