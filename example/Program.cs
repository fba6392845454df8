// Example: Example.exe <server address> <driver id> <picture file>
// Saves the picture as the driver's photo, loads it back and loads the driver photo from the
// image service, which the stand-in in stubs/ serves under <server address>v1/.
using System;
using System.Drawing;
using System.Threading;
using PhotoStorage;

namespace Example {

    public static class Program {

        public static void Main(string[] args) {
            var server = args[0];
            PhotoRepository.ImageService = server + "v1/";
            var param = new PhotoParam {Name = args[1], Type = PhotoFolders.Driver, Date = DateTime.Today, Target = PhotoType.Face};

            var saver = new PhotoRepository(server);
            saver.EndSave += text => Console.WriteLine($"EndSave: {text}");
            Console.WriteLine($"SavePhoto: {saver.SavePhoto(Image.FromFile(args[2]), param).Result}");

            var arrived = new AutoResetEvent(false);
            var loader = new PhotoRepository(server);
            loader.EndLoading += (bmp, target) => {
                Console.WriteLine($"EndLoading: {bmp.Width}x{bmp.Height}, {target}");
                arrived.Set();
            };
            loader.EndLoadPhoto += (sender, bmp) => {
                Console.WriteLine($"EndLoadPhoto: {bmp.Width}x{bmp.Height}");
                arrived.Set();
            };
            loader.LoadPhoto(param);
            arrived.WaitOne(10000);
            loader.LoadDriverPhoto(int.Parse(args[1]));
            if (!arrived.WaitOne(10000)) {
                Console.WriteLine("No driver photo came");
            }
        }
    }
}
