/*
 * Fetches, caches and uploads photos over HTTP, handing loaded images to callers through events.
 * PhotoRepository's two load methods return a Bitmap from an in-memory list when its Tag matches
 * the requested key; otherwise they return null at once and start a background load. That load
 * adds the result to the list and raises EndLoading or EndLoadPhoto. One path posts a JSON
 * PhotoDto to get.php and decodes the photo bytes from the reply; the other downloads raw bytes
 * from ImageService and trims them to the JPEG start marker. SavePhoto replaces the cached copy
 * first, then posts the encoded image to set.php and returns the reply text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Drawing;
using System.IO;

namespace PhotoStorage {

    public static class PhotoFolders {
        public static string Driver = "driver";
        public static string Truck = "truck";
        public static string PassportFace = "passportface";
        public static string PassportHose = "passporthose";
        public static string Inn = "inn";
        public static string Ogrn = "ogrn";
        public static string Snils = "snils";
        public static string Bank = "bank";
        public static string Diadoc = "diadoc";
        public static string Contract = "contract";
        public static string Proxy = "proxy";
        public static string ProxyUser = "proxyuser";
    }

    public class PhotoRepository {

        /// <summary>
        /// EndLoading and EndLoadPhoto fire after an await, so handlers run on the caller's
        /// synchronization context if one was captured, otherwise on a pool thread.
        /// </summary>
        public event NewPhoto EndLoading;
        /// <summary>
        /// Raised only when a save throws, with "Error: " and the exception message; a successful
        /// save does not raise it.
        /// </summary>
        public event SavedPhoto EndSave;
        public event EventHandler<Bitmap> EndLoadPhoto;

        public static string ImageService = "http://backend.photo-archive.example/v1/";

        private static readonly object _outputLock = new object();

        private readonly string _server;
        /// <summary>
        /// Entries are matched by their Tag string, and the first match wins. SavePhoto is the only
        /// code that removes an entry, and it swaps in a replacement.
        /// </summary>
        private readonly List<Bitmap> _cachedBitmaps;

        public PhotoRepository(string server) {
            _server = server;
            _cachedBitmaps = new List<Bitmap>();
        }

        /// <summary>
        /// The cache key is "photo" plus the id, so id 42 looks for Tag "photo42". A miss returns
        /// null and the image arrives later through EndLoadPhoto. Each miss before that load
        /// finishes starts another download.
        /// </summary>
        public Bitmap LoadDriverPhoto(int id) {
            try {
                var name = $"photo{id}";
                foreach (var bit in _cachedBitmaps.Where(x => string.Equals(name, (string)x.Tag))) {
                    return bit;
                }
                LoadFromQuaratra(id.ToString());
                return null;
            } catch {
                return null;
            }
        }

        /// <summary>
        /// Keyed by param.Name. A miss returns null and the image arrives later through EndLoading
        /// together with param.Target.
        /// </summary>
        public Bitmap LoadPhoto(PhotoParam param) {
            try {
                foreach (var bit in _cachedBitmaps.Where(x => string.Equals(param.Name, (string)x.Tag))) {
                    return bit;
                }
                LoadFromServer(param);
                return null;
            } catch {
                return null;
            }
        }

        private async void LoadFromServer(PhotoParam param) {
            var res = await Load(param);
            // Load never throws, because failures come back as a 10x10 bitmap. That placeholder is
            // cached under the name too, so later calls return it rather than retrying.
            res.Tag = param.Name;
            _cachedBitmaps.Add(res);
            EndLoading?.Invoke(res, param.Target);
        }

        private async void LoadFromQuaratra(string id) {
            var res = await Load(id);
            res.Tag = "photo"+id;
            _cachedBitmaps.Add(res);
            EndLoadPhoto?.Invoke(this, res);
        }

        private Task<Bitmap> Load(PhotoParam param) {
            return  Task.Run(()=>{
                try {
                    HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(_server+"get.php/");
                    httpWebRequest.ContentType = "application/json";
                    httpWebRequest.Method = "POST";

                    StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream());
                    // Newtonsoft.Json honours the DataMember names, so the body has keys id, date,
                    // dir and photo. The Date is written as yyyyMMdd, and photo is null here.
                    var photoDto = new PhotoDto {Name = param.Name, Date = param.Date.ToString("yyyyMMdd"), Type = param.Type};
                    streamWriter.Write(JsonConvert.SerializeObject(photoDto));
                    streamWriter.Flush();
                    streamWriter.Close();

                    string end;
                    using (var streamReader = new StreamReader(httpWebRequest.GetResponse().GetResponseStream())) {
                        end = streamReader.ReadToEnd();
                    }
                    // A reply containing "No such file" becomes a blank 10x10 bitmap. Otherwise
                    // the base64 "photo" value is deserialized to bytes and decoded.
                    return end.Contains("No such file")?
                            new Bitmap(10,10) : ByteArrayConverter(JsonConvert.DeserializeObject<LoadPhotoDto>(end).Photo);
                } catch  {
                    return new Bitmap(10, 10);
                }
            });
        }

        private static Task<Bitmap> Load(string id) {
            return Task.Run(() => {
                string url = $"{ImageService}imagesshow?file=" + id +
                             "&hash=YOUR_ACCESS_HASH";
                // The query string takes the id as given, with nothing escaped.
                using (WebClient wc = new WebClient()) {
                    try {
                        byte[] rawImage = wc.DownloadData(url);
                        int offset = 0;
                        for (int i = 0; i < 100; i++) {
                            // Finds the JPEG start-of-image marker (FF D8 FF) within the first 100
                            // bytes and drops anything before it. If no marker is found, offset
                            // stays 0 and the whole buffer is used. A response shorter than 102
                            // bytes that holds no marker throws here and yields the 10x10 placeholder.
                            if (rawImage[i] == 0xFF && rawImage[i + 1] == 0xD8 && rawImage[i + 2] == 0xFF) {
                                offset = i;
                                break;
                            }
                        }
                        // For example, a marker at index 3 in a 1000-byte response gives a
                        // 997-byte array copied from index 3.
                        byte[] newraw = new byte[rawImage.Length - offset];
                        Array.Copy(rawImage, offset, newraw, 0, newraw.Length);
                        using (var image = Image.FromStream(new MemoryStream(newraw))) {
                            // Loads run at the same time on pool threads, so the writes of this one
                            // file are taken in turn.
                            lock (_outputLock) {
                                // Every successful load overwrites output.jpg in the working
                                // directory.
                                image.Save("output.jpg", System.Drawing.Imaging.ImageFormat.Jpeg);
                            }
                            // A copy is returned because the Image is disposed when the using
                            // block ends.
                            return new Bitmap(image);
                        }
                    } catch  {
                        return new Bitmap(10, 10);
                    }
                }
            });
        }

        /// <summary>
        /// The default value of target only applies when a caller invokes the delegate directly.
        /// LoadFromServer always passes param.Target.
        /// </summary>
        public delegate void NewPhoto(Bitmap bmp, PhotoType target = PhotoType.Face);
        public delegate void SavedPhoto(string result);

        /// <summary>
        /// Only an image already cached under param.Name is replaced, keeping its Tag; with no such
        /// entry the cache is left unchanged. The cache is updated before the upload runs, even if
        /// the upload then fails.
        /// </summary>
        public Task<string> SavePhoto(Image photo, PhotoParam param) {
            foreach (var bit in _cachedBitmaps.Where(x => string.Equals(param.Name, (string)x.Tag))) {
                _cachedBitmaps.Remove(bit);
                _cachedBitmaps.Add(new Bitmap(photo) { Tag = bit.Tag });
                // Leaving the loop right after changing the list keeps the enumerator from
                // throwing on its next step.
                break;
            }

            return Task.Run(() => {
                try {
                    HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(_server+"set.php/");
                    httpWebRequest.ContentType = "application/json";
                    httpWebRequest.Method = "POST";

                    StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream());
                    var photoDto = new PhotoDto {
                        Name = param.Name,
                        Date = param.Date.ToString("yyyyMMdd"),
                        Type = param.Type,
                        Photo = ImageToByte(photo)
                    };
                    streamWriter.Write(JsonConvert.SerializeObject(photoDto));
                    streamWriter.Flush();
                    streamWriter.Close();

                    using (var streamReader = new StreamReader(httpWebRequest.GetResponse().GetResponseStream())) {
                        // The raw reply text is returned as-is; on any exception the result is the
                        // string "error".
                        return streamReader.ReadToEnd();
                    }
                } catch (Exception e) {
                    EndSave?.Invoke("Error: "+e.Message);
                    return "error";
                }
            });
        }

        /// <summary>
        /// Encodes the image as JPEG through a temporary file in the working directory. A null
        /// image becomes a 1x1 bitmap. The file name joins the current millisecond with a random
        /// number, and finally deletes the file even if the save or read throws.
        /// </summary>
        private static byte[] ImageToByte(Image img) {
            if (img == null) {
                img = new Bitmap(1,1);
            }
            var path = $"{DateTime.Now.Millisecond}{new Random().Next()}.jpg";
            try {
                // Saving a fresh Bitmap copy, not img itself, means the caller's image is never
                // written directly.
                using (var temp = new Bitmap(img)) {
                    temp.Save(path, System.Drawing.Imaging.ImageFormat.Jpeg);
                }
                return File.ReadAllBytes(path);
            } finally {
                File.Delete(path);
            }
        }

        private static Bitmap ByteArrayConverter(byte[] bt) {
            // A Bitmap made from a stream reads it for as long as it lives, so a copy is returned
            // before the stream is disposed.
            using (var ms = new MemoryStream(bt))
            using (var image = new Bitmap(ms)) {
                return new Bitmap(image);
            }
        }
    }

    /// <summary>
    /// Name is both the cache key and the id sent to the server, Type is sent as "dir", and Target
    /// is only passed on to EndLoading.
    /// </summary>
    public class PhotoParam {
        public string Name { get; set; }
        public string Type { get; set; }
        public DateTime Date { get; set; }
        public PhotoType Target { get; set; }
    }

    public enum PhotoType {
        Face,
        Licence,
        StsFace,
        StsBack
    }

    [DataContract]
    public class PhotoDto {
        [DataMember(Name = "id")]
        public string Name { get; set; }
        [DataMember(Name = "date")]
        public string Date { get; set; }
        [DataMember(Name = "dir")]
        public string Type { get; set; }
        [DataMember(Name = "photo")]
        public byte[] Photo { get; set; }
    }

    /// <summary>
    /// Only the "photo" field of the get.php reply is read; any other fields are ignored.
    /// </summary>
    [DataContract]
    public class LoadPhotoDto {
        [DataMember(Name = "photo")]
        public byte[] Photo { get; set; }
    }
}
