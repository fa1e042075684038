/*
 * Holds one image's raw bytes with its file name, type and key string.
 */
namespace BelbeNia
{
    public class ImageItem
    {
        public byte[] CustSignature { get; set; }
        public string FileName { get; set; }
        public string FileType { get; set; }
        public string dbkeyguid { get; set; }
    }
}
