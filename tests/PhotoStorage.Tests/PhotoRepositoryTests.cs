using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace PhotoStorage.Tests {

    // Each test runs against its own stand-in (stubs/PhotoServer) on 127.0.0.1 over a new folder.
    public class PhotoRepositoryTests : IDisposable {

        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly HttpListener _listener;
        private readonly string _server;

        public PhotoRepositoryTests() {
            var port = FreePort();
            Directory.CreateDirectory(_folder);
            _listener = Stubs.PhotoServer.Start(port, _folder);
            _server = $"http://127.0.0.1:{port}/";
            PhotoRepository.ImageService = _server + "v1/";
        }

        public void Dispose() {
            _listener.Close();
            Directory.Delete(_folder, true);
        }

        private static int FreePort() {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static PhotoParam Param(string name) {
            return new PhotoParam {Name = name, Type = PhotoFolders.Driver, Date = DateTime.Today, Target = PhotoType.Licence};
        }

        private static async Task<T> Arrived<T>(TaskCompletionSource<T> got) {
            // If the 10-second delay finishes first, WhenAny returns it and Assert.Same fails, so
            // a missing event fails the test instead of hanging it.
            Assert.Same(got.Task, await Task.WhenAny(got.Task, Task.Delay(10000)));
            return await got.Task;
        }

        private static async Task<Bitmap> Loaded(PhotoRepository repo, PhotoParam param) {
            var got = new TaskCompletionSource<Tuple<Bitmap, PhotoType>>();
            // The handler is attached before LoadPhoto so an early event is not lost; handlers
            // pile up on a reused repository, and TrySetResult lets completed sources ignore later
            // firings.
            repo.EndLoading += (bmp, target) => got.TrySetResult(Tuple.Create(bmp, target));
            // An uncached photo gives null here and arrives only through EndLoading.
            Assert.Null(repo.LoadPhoto(param));
            var loaded = await Arrived(got);
            Assert.Equal(param.Target, loaded.Item2);
            return loaded.Item1;
        }

        [Fact]
        public async Task SavedPhotoLoadsFromServerThenFromCache() {
            var param = Param("15");
            var answer = await new PhotoRepository(_server).SavePhoto(new Bitmap(30, 20), param);
            Assert.Equal($"Stored driver/{DateTime.Today:yyyyMMdd}/15.jpg", answer);
            var repo = new PhotoRepository(_server);
            var bmp = await Loaded(repo, param);
            Assert.Equal(new Size(30, 20), bmp.Size);
            // The very same Bitmap instance coming back synchronously shows the second load was
            // served from the cache.
            Assert.Same(bmp, repo.LoadPhoto(param));
        }

        [Fact]
        public async Task EachLoadOfAnUnknownNameGivesThePlaceholder() {
            var repo = new PhotoRepository(_server);
            foreach (var name in new[] {"1", "2", "3"}) {
                Assert.Equal(new Size(10, 10), (await Loaded(repo, Param(name))).Size);
            }
        }

        [Fact]
        public async Task SaveUnderCachedNameReplacesTheCachedPhoto() {
            var repo = new PhotoRepository(_server);
            var param = Param("16");
            await Loaded(repo, param);
            await repo.SavePhoto(new Bitmap(30, 20), param);
            // Loaded cached the 10x10 image for 16, so a synchronous 30x20 result shows the save
            // replaced the cache entry.
            Assert.Equal(new Size(30, 20), repo.LoadPhoto(param).Size);
        }

        [Fact]
        public async Task SaveWhereNothingListensGivesError() {
            var repo = new PhotoRepository($"http://127.0.0.1:{FreePort()}/");
            var said = new TaskCompletionSource<string>();
            repo.EndSave += text => said.TrySetResult(text);
            Assert.Equal("error", await repo.SavePhoto(new Bitmap(5, 5), Param("15")));
            // Besides the "error" result, EndSave must report a message beginning with "Error: ".
            Assert.StartsWith("Error: ", await Arrived(said));
        }

        [Fact]
        public async Task DriverPhotoSkipsLeadingBytesThenComesFromCache() {
            var jpeg = new MemoryStream();
            new Bitmap(40, 30).Save(jpeg, ImageFormat.Jpeg);
            Directory.CreateDirectory(Path.Combine(_folder, "images"));
            // Three extra bytes precede the JPEG in the file served for id 7, so a 40x30 result
            // shows the repository found the image past them.
            File.WriteAllBytes(Path.Combine(_folder, "images", "7"), new byte[] {1, 2, 3}.Concat(jpeg.ToArray()).ToArray());
            var repo = new PhotoRepository(_server);
            var got = new TaskCompletionSource<Bitmap>();
            repo.EndLoadPhoto += (sender, photo) => got.TrySetResult(photo);
            Assert.Null(repo.LoadDriverPhoto(7));
            var bmp = await Arrived(got);
            Assert.Equal(new Size(40, 30), bmp.Size);
            Assert.Same(bmp, repo.LoadDriverPhoto(7));
        }
    }
}
