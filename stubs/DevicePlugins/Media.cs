// Stand-in for Xam.Plugin.Media (camera), used where the real device library can't run.
// Only the members the app calls. The phone host sets CrossMedia.NextPhoto to the picture the camera returns next.
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;

namespace Plugin.Media
{
    public static class CrossMedia
    {
        /// <summary>Phone host: path of the picture the next TakePhotoAsync returns (used once); none means the user backed out.</summary>
        public static string NextPhoto;

        public static MediaImplementation Current { get; } = new MediaImplementation();
    }

    public class MediaImplementation
    {
        /// <summary>The picture set in CrossMedia.NextPhoto, or null when none was set.</summary>
        public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options)
        {
            var path = Interlocked.Exchange(ref CrossMedia.NextPhoto, null);
            return Task.FromResult(path == null ? null : new MediaFile(path));
        }
    }
}

namespace Plugin.Media.Abstractions
{
    public enum PhotoSize { Full, Custom }

    public class StoreCameraMediaOptions
    {
        public int CompressionQuality { get; set; } = 100;
        public PhotoSize PhotoSize { get; set; }
        public int CustomPhotoSize { get; set; } = 100;
    }

    public class MediaFile : System.IDisposable
    {
        public MediaFile(string path) => Path = path;
        public string Path { get; }
        /// <summary>The picture's bytes (read when called).</summary>
        public Stream GetStream() => new MemoryStream(File.ReadAllBytes(Path));
        /// <summary>Nothing is held open here.</summary>
        public void Dispose() { }
    }
}
