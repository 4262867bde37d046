/*
 * Builds SugarSync-backed cloud services, and every service it creates shares the one
 * configuration built when the class initializes.
 */
namespace CloudStorageService.SugarSync
{
	public static class ServiceFactory
	{
		static readonly SugarSyncConfig sugarSyncConfig = SugarSyncService.CreateConfig("YOUR_APPLICATION_ID", "YOUR_ACCESS_KEY_ID", "YOUR_PRIVATE_ACCESS_KEY");

		static public ICloudService Create(IAuthHandler handler) {
			return new SugarSyncService(handler, sugarSyncConfig);
		}
	}
}
