/*
 * Hands an ImageItem to the service given at construction and reports its upload result.
 */
namespace BelbeNia
{
    public class ImageItemManager
    {
        private ISoapService soapService;

        public ImageItemManager(ISoapService service)
        {
            soapService = service;
        }

        /// <summary>
        /// Runs synchronously, returning UploadImage's result as is.
        /// </summary>
        public bool UploadAsync(ImageItem item)
        {
            return soapService.UploadImage(item);
        }
    }
}
